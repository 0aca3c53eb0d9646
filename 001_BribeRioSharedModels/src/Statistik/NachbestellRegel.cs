using System;

namespace BribeRio.SharedModels.Statistik
{
    /// <summary>
    /// Reine Berechnung von Nachbestellmenge und Ziel-Lagerstand — ohne Datenbank,
    /// ohne Datum, ohne Anzeige.
    /// </summary>
    public static class NachbestellRegel
    {
        /// <summary>
        /// Wie viel nachzubestellen ist: das Größere aus der Lücke bis zum Ziel-Lagerstand
        /// und der aufgerundeten <paramref name="empfehlungAusVerkauf"/>, jeweils abzüglich
        /// der schon offenen Menge. Ergibt beides nichts und liegt der Bestand unter dem
        /// Mindestbestand, wird bis zum Mindestbestand nachbestellt.
        /// </summary>
        public static int Menge(int verfuegbar, int offen, int mindest, int optimal, decimal empfehlungAusVerkauf)
        {
            // A negative open quantity counts as zero, so it cannot raise the order.
            offen = Math.Max(0, offen);
            int bisZiel = Math.Max(0, optimal - verfuegbar - offen);
            int ausVerkauf = Math.Max(0, (int)Math.Ceiling(empfehlungAusVerkauf) - offen);
            int menge = Math.Max(bisZiel, ausVerkauf);
            // Example: verfuegbar 3, offen 2, mindest 10, optimal 0, recommendation 0. bisZiel and
            // ausVerkauf are 0 and bisMindest is 5, so 5 is ordered.
            int bisMindest = mindest - verfuegbar - offen;
            if (menge <= 0 && mindest > 0 && bisMindest > 0)
                menge = bisMindest;
            return menge;
        }

        /// <summary>
        /// Ziel-Lagerstand: das gespeicherte Maximal; ist keines gesetzt, der
        /// aufgerundete Monatsverkauf, mindestens aber der Mindestbestand.
        /// </summary>
        public static int Zielbestand(int mindest, int maximal, decimal verkaufProMonat)
        {
            // A maximal of zero or less means none is set. Example: mindest 4 with monthly sales
            // of 2.3 gives 4; with 6.1 it gives 7.
            if (maximal <= 0)
                return Math.Max(mindest, (int)Math.Ceiling(verkaufProMonat));
            return maximal;
        }
    }
}
