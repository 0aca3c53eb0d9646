using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Positionen;

/// <summary>
/// Bestimmt die Art einer gespeicherten Position: <b>Leerzeile</b>, <b>Versand</b>,
/// <b>Dienstleistung</b>, <b>Frei</b> oder <b>Produkt</b>.
///
/// Geprueft wird in dieser Reihenfolge: Zeilentyp Leerzeile, Zeilentyp Versand, Artikeltyp
/// Dienstleistung. Trifft nichts davon zu, ist eine Position mit
/// <see cref="DokumentPositionSnapshot.ProduktID"/> ein Produkt, sonst frei.
/// Ohne Position gilt sie als Produkt.
/// </summary>
public static class PositionsArtRegel
{
    public static PositionsArt Bestimme(DokumentPositionSnapshot? position)
    {
        if (position is null)
        {
            return PositionsArt.Produkt;
        }

        // The order decides: Leerzeile beats everything, and a Versand line with ArtikelTyp
        // "Dienstleistung" stays Versand.
        if (IstZeilentyp(position.Zeilentyp, Zeilentyp.Leerzeile))
        {
            return PositionsArt.Leerzeile;
        }

        if (IstZeilentyp(position.Zeilentyp, Zeilentyp.Versand))
        {
            return PositionsArt.Versand;
        }

        // Trimmed and case-insensitive. A null ArtikelTyp never matches.
        if (string.Equals(position.ArtikelTyp?.Trim(), "Dienstleistung", StringComparison.OrdinalIgnoreCase))
        {
            return PositionsArt.Dienstleistung;
        }

        // Only an ID above 0 makes a product. A missing, zero or negative ID gives Frei.
        return position.ProduktID > 0
            ? PositionsArt.Produkt
            : PositionsArt.Frei;
    }

    /// <summary>
    /// Der Lokalisierungsschluessel fuer die Art. Die Oberflaechen uebersetzen den Schluessel
    /// selbst, denn die aktive Sprache kennt Shared bewusst nicht.
    /// </summary>
    public static string BeschriftungFuer(PositionsArt art) => art switch
    {
        PositionsArt.Dienstleistung => "InvoicePreview.PositionKind.Service",
        PositionsArt.Frei => "InvoicePreview.PositionKind.Free",
        PositionsArt.Versand => "InvoicePreview.PositionKind.Shipping",
        PositionsArt.Leerzeile => "InvoicePreview.PositionKind.Blank",
        _ => "InvoicePreview.PositionKind.Product"
    };

    /// <summary>
    /// Compares against the enum member's name, so renaming a Zeilentyp member changes which stored
    /// values match.
    /// </summary>
    internal static bool IstZeilentyp(string? wert, Zeilentyp erwartet)
        => string.Equals(wert?.Trim(), erwartet.ToString(), StringComparison.OrdinalIgnoreCase);
}
