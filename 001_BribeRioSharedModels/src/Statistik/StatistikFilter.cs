
/*
 * Filter criteria for statistics rows; StatistikEffektivHelper.PasstStatistikFilter applies them
 * and skips any null date or id and any blank text.
 */
namespace BribeRio.SharedModels.Statistik
{
    public class StatistikFilter
    {
        public Guid? BenutzerId { get; set; }

        public DateTime? BisDatum { get; set; }

        public string DokumentArt { get; set; } = string.Empty;

        /// <summary>
        /// This is always compared, unlike every other criterion; the second constructor sets it.
        /// </summary>
        public int FirmaId { get; set; }

        public string Kategorie { get; set; } = string.Empty;

        public int? KundeId { get; set; }

        public int? ProduktId { get; set; }

        public DateTime? VonDatum { get; set; }

        public StatistikFilter() { }

        public StatistikFilter(int firmaId) { FirmaId = firmaId; }
    }
}
