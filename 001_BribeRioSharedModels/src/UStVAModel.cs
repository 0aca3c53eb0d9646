
/*
 * Holds one VAT return in memory: year, period, time frame, status and the amount for each form
 * code. UStVASupabaseModel.FromModel and ToModel copy it to and from the table row field by field.
 */
namespace BribeRio.SharedModels
{
    public class UStVAModel
    {
        public int Id { get; set; }

        public DateTime ErstelltAm { get; set; }

        public int FirmaId { get; set; }

        public string? FormularStandJson { get; set; }

        public int Jahr { get; set; }

        public decimal Kz35_StpflichtigeUmsaetze0 { get; set; }

        public decimal Kz41_InnergemeinschaftlicheLieferungen { get; set; }

        public decimal Kz43_Ausfuhrlieferungen { get; set; }

        public decimal Kz66_VorsteuerRechnungen { get; set; }

        public decimal Kz67_VorsteuerEinfuhr { get; set; }

        public decimal Kz81_StpflichtigeUmsaetze19 { get; set; }

        public decimal Kz83_UStAus19 { get; set; }

        /// <summary>
        /// Shares the code 83 with Kz83_UStAus19, but the two map to separate columns,
        /// kz83_zahllast and kz83_ust.
        /// </summary>
        public decimal Kz83_ZahlbareUSt { get; set; }

        public decimal Kz84_UStAus7 { get; set; }

        public decimal Kz86_StpflichtigeUmsaetze7 { get; set; }

        /// <summary>
        /// FromModel and ToModel do not copy this value, so after ToModel it holds the empty
        /// default.
        /// </summary>
        public string NichtSteuerbareUmsaetzeLeistungsortAusland { get; set; } = string.Empty;

        public int Periode { get; set; }

        public int SpeicherVersion { get; set; }

        public UStVAStatus Status { get; set; }

        public Guid UserId { get; set; }

        public UStVAZeitraum Zeitraum { get; set; }
    }
}
