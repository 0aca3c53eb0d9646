namespace BribeRio.SharedModels.Ebay
{
    /// <summary>
    /// Rohdaten eines Angebots, aus denen eine Identität abgeleitet wird. Jede Angabe ist
    /// optional.
    /// </summary>
    public sealed class EbayIdentitaetsRohdaten
    {
        /// <summary>ePID des Produktkatalogs.</summary>
        public string Epid { get; set; }

        /// <summary>EAN/GTIN aus den Produktdaten.</summary>
        public string Gtin { get; set; }

        /// <summary>Marke bzw. Hersteller.</summary>
        public string Marke { get; set; }

        /// <summary>Modellnummer des Herstellers (siehe <see cref="EbayIdentitaetsQuelle.MarkeMpn"/>).</summary>
        public string Mpn { get; set; }

        /// <summary>
        /// Die angegebene Artikelnummer.
        /// </summary>
        public string ArtikelNummer { get; set; }

        /// <summary>
        /// Modellangabe (siehe <see cref="EbayIdentitaet.Bestimme"/>).
        /// </summary>
        public string Modell { get; set; }
    }
}
