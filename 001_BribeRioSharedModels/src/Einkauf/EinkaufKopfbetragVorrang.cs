using System;

namespace BribeRio.SharedModels.Einkauf
{
    /// <summary>
    /// Ob der Gesamtbetrag vom Kopf oder die Summe der Positionen gilt.
    /// </summary>
    public static class EinkaufKopfbetragVorrang
    {
        /// <summary>
        /// Weicht ein Kopfbetrag über die Toleranz von der Summe der Positionen ab, gilt er als
        /// Pauschalbetrag; sonst bleibt die Summe der Positionen.
        /// </summary>
        public static EinkaufSummen Waehle(EinkaufSummen positionsSummen, decimal kopfBrutto, decimal mwstSatz) =>
            kopfBrutto > 0 && Math.Abs(kopfBrutto - positionsSummen.Brutto) > Toleranz
                ? EinkaufSummenRechner.AusPauschalbetrag(kopfBrutto, mwstSatz)
                : positionsSummen;

        /// <summary>Ob der Kopfbetrag über die Toleranz von der Summe der Positionen abweicht – für die Anzeige.</summary>
        public static bool WeichtAb(EinkaufSummen positionsSummen, decimal kopfBrutto) =>
            kopfBrutto > 0 && Math.Abs(kopfBrutto - positionsSummen.Brutto) > Toleranz;

        /// <summary>Die Abweichung, die noch als Rundung gilt.</summary>
        public const decimal Toleranz = 0.02m;
    }
}
