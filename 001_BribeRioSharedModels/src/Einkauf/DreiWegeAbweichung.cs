using System;

namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Abweichungen zwischen Bestellung, Lieferschein und Rechnung. Als Bitsumme; der Rest ist deckungsgleich.
    /// </summary>
    [Flags]
    public enum DreiWegeAbweichung
    {
        /// <summary>
        /// Keine must stay 0, because a combined value of 0 means all three documents match.
        /// </summary>
        Keine = 0,
        /// <summary>
        /// Each member is its own bit, so deviations combine with "|"; for example Untermenge |
        /// NichtBerechnet is 9.
        /// </summary>
        Untermenge = 1 << 0,
        Uebermenge = 1 << 1,
        NichtAngekommen = 1 << 2,
        NichtBerechnet = 1 << 3,
        MehrBerechnet = 1 << 4,
        WenigerBerechnet = 1 << 5,
        /// <summary>
        /// Test single bits with HasFlag or "&amp;", not with "==", because several bits can be set
        /// at once.
        /// </summary>
        NichtBestellt = 1 << 6
    }
}
