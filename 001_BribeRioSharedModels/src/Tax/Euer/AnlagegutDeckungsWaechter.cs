namespace BribeRio.SharedModels.Tax.Euer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using BribeRio.SharedModels.Buchhaltung;

    /// <summary>Warum die Deckung eines Anlagegutes nicht stimmt.</summary>
    public enum AnlagegutDeckungsGrund
    {
        /// <summary>Die Berichtigung entzieht mehr als den Kaufpreis.</summary>
        ZuVielNeutralisiert,

        /// <summary>Eine geänderte Anlage bliebe (teilweise) dauerhaft im Betriebsaufwand.</summary>
        ZuWenigNeutralisiert,
    }

    /// <summary>Ein Anlagegut, dessen Neutralisierung nicht zum Kaufbeleg passt.</summary>
    public sealed class AnlagegutDeckungsBefund
    {
        public int QuellBelegId { get; init; }
        public decimal Anschaffungskosten { get; init; }
        public decimal Neutralisiert { get; init; }
        public AnlagegutDeckungsGrund Grund { get; init; }
    }

    /// <summary>
    /// Prüft je Kaufbeleg, ob die im Zeitraum als Anschaffung neutralisierten Beträge zu den
    /// Anschaffungskosten der daraus angelegten Anlagegüter passen.
    /// </summary>
    public static class AnlagegutDeckungsWaechter
    {
        /// <summary>
        /// Befunde je Kaufbeleg: zu viel Neutralisierung ist immer ein Befund; zu wenig nur, wenn
        /// ein Anlagegut des Belegs im Prüfzeitraum beginnt.
        /// </summary>
        public static IReadOnlyList<AnlagegutDeckungsBefund> Pruefe(
            IEnumerable<AfaAnlagegut> gueter,
            IEnumerable<EuerTaxEvent> ereignisse,
            DateTime von, DateTime bis)
        {
            var befunde = new List<AnlagegutDeckungsBefund>();
            // Goods without a positive receipt id cannot be matched to a receipt and are ignored.
            var je = (gueter ?? Enumerable.Empty<AfaAnlagegut>())
                .Where(g => g != null && g.QuellBelegId > 0)
                .GroupBy(g => g.QuellBelegId).ToList();
            // Without goods nothing is compared, so neutralizations on receipts that have no good
            // are never reported.
            if (je.Count == 0) return befunde;

            var neutralisiert = NeutralisiertJeBeleg(ereignisse, von, bis);
            foreach (var gruppe in je)
            {
                // Example: goods of 800 and 400 from one receipt give 1200. A neutralized 1300 is
                // too much, and 1000 is too little.
                var kosten = gruppe.Sum(Deckungsbetrag);
                if (kosten <= 0m) continue;          // kein Kaufpreis aufzuklären
                decimal gedeckt;
                // A receipt with no neutralization in the period leaves gedeckt at 0.
                neutralisiert.TryGetValue(gruppe.Key, out gedeckt);
                // Too much is always reported. Too little is reported only when a good of the
                // receipt begins within the period, because events are counted only inside it.
                if (gedeckt > kosten)
                    befunde.Add(Befund(gruppe.Key, kosten, gedeckt, AnlagegutDeckungsGrund.ZuVielNeutralisiert));
                else if (gedeckt < kosten
                         && gruppe.Any(g => g.Beginn.Date >= von.Date && g.Beginn.Date <= bis.Date))
                    befunde.Add(Befund(gruppe.Key, kosten, gedeckt, AnlagegutDeckungsGrund.ZuWenigNeutralisiert));
            }
            return befunde;
        }

        /// <summary>
        /// Acquisition cost counts. When it is not positive, the assessment basis stands in.
        /// </summary>
        private static decimal Deckungsbetrag(AfaAnlagegut g)
            => g.Anschaffungskosten > 0m ? g.Anschaffungskosten : g.Bemessungsgrundlage;

        /// <summary>
        /// Im Zeitraum als Anschaffung neutralisierte Beträge, je Kaufbeleg (<c>QuelleId</c>) summiert.
        /// </summary>
        private static Dictionary<int, decimal> NeutralisiertJeBeleg(
            IEnumerable<EuerTaxEvent> ereignisse, DateTime von, DateTime bis)
        {
            var summen = new Dictionary<int, decimal>();
            foreach (var ereignis in ereignisse ?? Enumerable.Empty<EuerTaxEvent>())
            {
                // Only receipt events with a positive id and a tax cash-flow date inside the
                // period count, with both ends included.
                if (ereignis == null || ereignis.Quelle != EuerVorgangQuelle.Beleg || ereignis.QuelleId <= 0)
                    continue;
                if (!ereignis.TaxCashFlowDate.HasValue) continue;
                var datum = ereignis.TaxCashFlowDate.Value.Date;
                if (datum < von.Date || datum > bis.Date) continue;

                // Acquisition components are negative when they neutralize, so the sign is
                // flipped: −1200 counts as 1200, and a reversal lowers the sum.
                var betrag = -ereignis.Komponenten
                    .Where(k => k.Feld == EuerFieldKey.AssetAcquisition)
                    .Sum(k => k.Betrag);
                // A zero sum is skipped, so that receipt gets no entry from this event.
                if (betrag == 0m) continue;
                summen[ereignis.QuelleId] = summen.TryGetValue(ereignis.QuelleId, out var bisher)
                    ? bisher + betrag
                    : betrag;
            }
            return summen;
        }

        private static AnlagegutDeckungsBefund Befund(int belegId, decimal kosten, decimal gedeckt, AnlagegutDeckungsGrund grund)
            => new AnlagegutDeckungsBefund { QuellBelegId = belegId, Anschaffungskosten = kosten, Neutralisiert = gedeckt, Grund = grund };
    }
}
