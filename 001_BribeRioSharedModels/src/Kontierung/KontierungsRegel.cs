/*
 * Maps a row of kontierung_regel: a named, prioritized and switchable rule per firma and user. Its
 * conditions are kept as a JSON string, and its targets are a Sachkonto, a Kostenstelle, a
 * Steuerschluessel and a semantic category. Nothing in this class parses the conditions or applies
 * the priority.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kontierung
{
    [Table("kontierung_regel")]
    public class KontierungsRegel : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("aktiv")]
        public bool Aktiv { get; set; }

        /// <summary>
        /// Raw JSON text, and null is allowed; no code here reads or validates it.
        /// </summary>
        [Column("bedingungen_json")]
        public string? BedingungenJson { get; set; }

        [Column("created_at")]
        public DateTime CreatedAt { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("name")]
        public string Name { get; set; } = string.Empty;

        [Column("prioritaet")]
        public int Prioritaet { get; set; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; set; }

        [Column("user_id")]
        public Guid UserId { get; set; }

        /// <summary>
        /// The four target strings default to empty rather than null, so an unset target reads as
        /// "".
        /// </summary>
        [Column("ziel_kostenstelle1")]
        public string ZielKostenstelle1 { get; set; } = string.Empty;

        [Column("ziel_sachkonto")]
        public string ZielSachkonto { get; set; } = string.Empty;

        [Column("ziel_semantische_kategorie")]
        public string ZielSemantischeKategorie { get; set; } = string.Empty;

        [Column("ziel_steuerschluessel")]
        public string ZielSteuerschluessel { get; set; } = string.Empty;
    }
}
