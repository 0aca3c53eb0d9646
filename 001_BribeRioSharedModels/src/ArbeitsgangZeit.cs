using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Ende is nullable and Start is not, so any duration must handle a missing end.
    /// </summary>
    [Table("MV_ArbeitsgangZeiten")]
    public class ArbeitsgangZeit : BaseModel
    {
        /// <summary>
        /// false keeps id out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("arbeitsgang_id")]
        public int ArbeitsgangId { get; set; }

        [Column("ende_zeit")]
        public DateTime? Ende { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("mitarbeiter_id")]
        public int MitarbeiterId { get; set; }

        [Column("phase")]
        public string Phase { get; set; } = string.Empty;

        [Column("reparatur_id")]
        public int ReparaturId { get; set; }

        [Column("start_zeit")]
        public DateTime Start { get; set; }
    }
}
