using System;

namespace BribeRio.SharedModels.Statistik
{
    #region Enums

    /// <summary>
    /// Hinweis-Marker eines Artikels im Produkt-Radar — kombinierbar als Bitmaske:
    /// Trend, Neu, Einzelauftrag, Marge, Bestand.
    /// </summary>
    [Flags]
    public enum ProduktRadarHinweis
    {
        Keine = 0,
        /// <summary>
        /// Each marker is its own bit, so the type allows opposite markers at once, such as both
        /// trend bits, or UnterMindestbestand together with Ueberbestand.
        /// </summary>
        TrendSteigend = 1 << 0,
        TrendFallend = 1 << 1,
        Neu = 1 << 2,
        Einzelauftrag = 1 << 3,
        MargeNegativ = 1 << 4,
        MargeKritisch = 1 << 5,
        OhneEk = 1 << 6,
        Totbestand = 1 << 7,
        UnterMindestbestand = 1 << 8,
        Ueberbestand = 1 << 9,
        /// <summary>
        /// OhneLager is the highest bit, 1024, and all eleven markers together give 2047.
        /// </summary>
        OhneLager = 1 << 10
    }

    /// <summary>
    /// Die vom Radar vergebene Artikelkategorie — genau eine pro Artikel.
    /// </summary>
    public enum ProduktRadarKategorie
    {
        /// <summary>Unauffällig, keine Kategorie vergeben.</summary>
        Normal = 0,

        /// <summary>Bestseller.</summary>
        TopSeller = 1,

        /// <summary>Ladenhüter.</summary>
        Ladenhueter = 2,

        /// <summary>Wird bald ausverkauft.</summary>
        BaldAusverkauft = 3,

        /// <summary>Nachbestellen.</summary>
        Nachbestellen = 4,

        /// <summary>Ausverkauft.</summary>
        Ausverkauft = 5
    }

    #endregion
}
