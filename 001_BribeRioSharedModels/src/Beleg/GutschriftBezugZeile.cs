using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Beleg
{
    [Table("eingangbuch_gutschrift_bezuege")]
    public class GutschriftBezugZeile : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        /// <summary>
        /// Nullable, so sums over these rows must choose how to treat null.
        /// </summary>
        [Column("betrag")]
        public decimal? Betrag { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("erstellt_von")]
        public Guid? ErstelltVon { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("gutschrift_id")]
        public int GutschriftId { get; set; }

        [Column("quelle")]
        public string Quelle { get; set; } = string.Empty;

        /// <summary>
        /// Nullable while Rechnungsnr defaults to empty, so a row may carry only the number.
        /// </summary>
        [Column("rechnung_id")]
        public int? RechnungId { get; set; }

        [Column("rechnungsnr")]
        public string Rechnungsnr { get; set; } = string.Empty;
    }
}
