/*
 * Maps a row of kontierung_semantik_mapping. It links an optional semantic category per firma to
 * an optional expense category id and an optional EurKonto id. It also carries a default
 * Kostenstelle and Steuerschluessel, an active flag and a sort order.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kontierung
{
    [Table("kontierung_semantik_mapping")]
    public class KontierungsSemantikMapping : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("aktiv")]
        public bool Aktiv { get; set; }

        /// <summary>
        /// Both link ids are nullable, so a mapping may point to either one, to both or to neither.
        /// </summary>
        [Column("ausgaben_kategorie_id")]
        public int? AusgabenKategorieId { get; set; }

        [Column("eur_konto_id")]
        public int? EurKontoId { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("semantische_kategorie")]
        public string? SemantischeKategorie { get; set; }

        [Column("sort_order")]
        public int SortOrder { get; set; }

        [Column("standard_kostenstelle")]
        public string StandardKostenstelle { get; set; } = string.Empty;

        [Column("standard_steuerschluessel")]
        public string StandardSteuerschluessel { get; set; } = string.Empty;
    }
}
