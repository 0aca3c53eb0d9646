
/*
 * Revenue figures: gross and net amounts, and a margin amount and percentage that are both
 * nullable.
 */
namespace BribeRio.SharedModels.Statistik
{
    public class UmsatzKennzahlenDto
    {
        public decimal Brutto { get; set; }

        public decimal? MargeNetto { get; set; }

        public decimal? MargeProzent { get; set; }

        public decimal Netto { get; set; }
    }
}
