
/*
 * Holds key figures for the payment overview. They are counts of incoming, outgoing, paid and open
 * entries, sums overall, for today and for the month, and the latest payment date, which stays
 * null when unset.
 */
namespace BribeRio.SharedModels
{
    public class ZahlungseingangUebersichtKpi
    {
        public int AnzahlAusgang { get; set; }

        public int AnzahlBelege { get; set; }

        public int AnzahlBezahlt { get; set; }

        public int AnzahlEingang { get; set; }

        public int AnzahlGesamt { get; set; }

        public int AnzahlOffen { get; set; }

        public DateTime? LetzteZahlung { get; set; }

        public decimal SummeAusgang { get; set; }

        public decimal SummeEingang { get; set; }

        public decimal SummeGesamt { get; set; }

        public decimal SummeHeute { get; set; }

        public decimal SummeHeuteAusgang { get; set; }

        public decimal SummeMonat { get; set; }

        public decimal SummeOffen { get; set; }
    }
}
