/*
 * Sorts a preview position into one of five kinds and maps each kind to a label key. The kind
 * comes from the row-type text first, then the article type, then the product id.
 */
using System;

namespace BribeRio.SharedModels.Positionen
{
    /// <summary>Art einer Beleg-Position im Vorschau-Dialog.</summary>
    public enum PositionsArt
    {
        Produkt, Dienstleistung, Frei, Versand, Leerzeile
    }

    public static class PositionsArtRegel
    {
        public static PositionsArt Bestimme(DokumentPositionSnapshot? position)
        {
            // The checks run in this order, so a blank or shipping row is classified that way even
            // if it also names a service or a product id. A null position counts as a product.
            if (position == null) return PositionsArt.Produkt;
            if (IstZeilentyp(position.Zeilentyp, Enums.Zeilentyp.Leerzeile)) return PositionsArt.Leerzeile;
            if (IstZeilentyp(position.Zeilentyp, Enums.Zeilentyp.Versand)) return PositionsArt.Versand;
            if (string.Equals(position.ArtikelTyp?.Trim(), "Dienstleistung", StringComparison.OrdinalIgnoreCase))
                return PositionsArt.Dienstleistung;
            // Anything that passed the checks above without a positive product id is a free
            // position.
            return position.ProduktID > 0 ? PositionsArt.Produkt : PositionsArt.Frei;
        }

        public static string BeschriftungFuer(PositionsArt art) => art switch
        {
            PositionsArt.Dienstleistung => "InvoicePreview.PositionKind.Service",
            PositionsArt.Frei => "InvoicePreview.PositionKind.Free",
            PositionsArt.Versand => "InvoicePreview.PositionKind.Shipping",
            PositionsArt.Leerzeile => "InvoicePreview.PositionKind.Blank",
            _ => "InvoicePreview.PositionKind.Product"
        };

        /// <summary>
        /// Matches the trimmed text against the enum member's name, ignoring case; a null text
        /// never matches.
        /// </summary>
        private static bool IstZeilentyp(string? wert, Enums.Zeilentyp erwartet)
            => string.Equals(wert?.Trim(), erwartet.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}
