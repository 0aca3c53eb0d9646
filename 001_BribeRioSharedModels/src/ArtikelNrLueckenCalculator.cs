/*
 * Finds the free numbers between 1 and the highest numeric article number. Only inputs that
 * TryParseNumericArtikelNr accepts are used; they are deduplicated and sorted. Every gap before
 * the first number and between neighbouring numbers is then counted and summed, but only the first
 * maxBereiche gaps are kept as ranges. Numbers above the highest one are never reported.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Berechnet fehlende (abgegebene/nie vergebene) Artikelnummern-Lücken zwischen 1 und der
    /// höchsten bestehenden rein numerischen Artikelnummer (ListNr).
    /// </summary>
    public static class ArtikelNrLueckenCalculator
    {
        /// <summary>Untergrenze der Nummernliste.</summary>
        public const long Untergrenze = 1L;

        /// <param name="existingArtikelNrn">Bereits vergebene Artikelnummern (alpha + numerisch gemeinsam).</param>
        /// <param name="maxBereiche">Höchstzahl zurückgegebener, einzelner Bereiche. Bei mehr fehlenden
        /// Bereichen wird die Anzahl weiterhin verlässlich in <see cref="ArtikelNrLueckenErgebnis.BereicheGesamt"/>
        /// bzw. <see cref="ArtikelNrLueckenErgebnis.FreieNummernGesamt"/> berichtet.</param>
        public static ArtikelNrLueckenErgebnis ComputeFreieBereiche(
            IEnumerable<string> existingArtikelNrn,
            int maxBereiche = 100)
        {
            // A negative limit acts as zero: gaps are still counted and summed, but no range is
            // listed.
            if (maxBereiche < 0) maxBereiche = 0;

            List<long> vergeben = SammleNumerischeAufsteigend(existingArtikelNrn);
            if (vergeben.Count == 0)
            {
                // With no numeric numbers, the result has no ranges, zero counts, and
                // HoechsteVergebene left null.
                return new ArtikelNrLueckenErgebnis();
            }

            var lueckenReihenfolge = new List<ArtikelNrLuecke>();
            int zaehler = 0;
            long gesamt = 0L;

            void NimmAuf(long von, long bis)
            {
                // Neighbouring numbers such as 4 and 5 produce von 5 and bis 4. That is no gap, so
                // it is neither counted nor listed.
                if (von > bis) return;
                zaehler++;
                gesamt += bis - von + 1L;
                if (lueckenReihenfolge.Count < maxBereiche)
                {
                    lueckenReihenfolge.Add(new ArtikelNrLuecke(von, bis));
                }
            }

            // For example, {3, 4, 7} gives 1..2 here, nothing between 3 and 4, and 5..6 in the
            // loop. The result is BereicheGesamt 2, FreieNummernGesamt 4 and HoechsteVergebene 7.
            NimmAuf(Untergrenze, vergeben[0] - 1L);
            for (int i = 1; i < vergeben.Count; i++)
            {
                NimmAuf(vergeben[i - 1] + 1L, vergeben[i] - 1L);
            }

            return new ArtikelNrLueckenErgebnis
            {
                Bereiche = lueckenReihenfolge,
                BereicheGesamt = zaehler,
                FreieNummernGesamt = gesamt,
                HoechsteVergebene = vergeben[^1],
            };
        }

        private static List<long> SammleNumerischeAufsteigend(IEnumerable<string>? existingArtikelNrn)
        {
            // The set drops duplicates. Strings that fail to parse, and a null sequence, simply
            // contribute nothing.
            var eindeutig = new HashSet<long>();
            if (existingArtikelNrn != null)
            {
                foreach (string s in existingArtikelNrn)
                {
                    if (NextArtikelNrCalculator.TryParseNumericArtikelNr(s, out long zahl))
                    {
                        eindeutig.Add(zahl);
                    }
                }
            }

            var liste = new List<long>(eindeutig);
            liste.Sort();
            return liste;
        }
    }
}
