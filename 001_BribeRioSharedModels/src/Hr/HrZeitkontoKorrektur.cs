/*
 * Maps a correction to a staff member's time account in table HR_ZeitkontoKorrekturen, with its
 * key date Stichtag and creation time, for one firma.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Hr
{
    [Table("HR_ZeitkontoKorrekturen")]
    public class HrZeitkontoKorrektur : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("mitarbeiter_id")]
        public int MitarbeiterId { get; set; }

        [Column("stichtag")]
        public DateTime Stichtag { get; set; }
    }
}
