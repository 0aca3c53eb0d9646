/*
 * Holds the optional master-data columns of an eBay listing and turns the set ones into
 * column-label/value pairs. Spalten walks the ten properties in a fixed order and skips each one
 * that is null.
 */
using System.Collections.Generic;

namespace BribeRio.Database
{
    /// <summary>
    /// Stammdatenspalten eines eBay-Angebots. Ein <c>null</c>-Wert ist eine Spalte, die nicht belegt ist.
    /// </summary>
    public sealed record ProduktEbayStammdaten
    {
        public string CustomLabel { get; init; }
        public string Hersteller { get; init; }
        public string HerstellerNummer { get; init; }
        public string Ean { get; init; }
        public string Zustand { get; init; }
        public string Postalcode { get; init; }
        public string Location { get; init; }
        public string Country { get; init; }
        public string ViewItemUrl { get; init; }
        public string EbayProductid { get; init; }

        /// <summary>
        /// Die belegten Spalten als Spaltenbezeichnung/Wert-Paare.
        /// </summary>
        public IReadOnlyList<(string Spalte, string Wert)> Spalten()
        {
            var liste = new List<(string, string)>();
            void Hinzufuegen(string spalte, string wert)
            {
                // Only null is skipped, so an empty string counts as set and still yields a pair.
                if (wert != null)
                    liste.Add((spalte, wert));
            }

            Hinzufuegen("CustomLabel", CustomLabel);
            Hinzufuegen("Hersteller", Hersteller);
            Hinzufuegen("HerstellerNummer", HerstellerNummer);
            // The label here is "EAN", not the property's spelling "Ean".
            Hinzufuegen("EAN", Ean);
            Hinzufuegen("Zustand", Zustand);
            Hinzufuegen("Postalcode", Postalcode);
            Hinzufuegen("Location", Location);
            Hinzufuegen("Country", Country);
            Hinzufuegen("ViewItemUrl", ViewItemUrl);
            Hinzufuegen("EbayProductid", EbayProductid);
            // The pairs follow the order of the calls above; if every property is null, the list
            // is empty rather than null.
            return liste;
        }
    }
}
