/*
 * Row of reklamation_dokumente linking a complaint to a document by id, with the role that
 * document plays. The database assigns Id on insert, and ErstelltAmUtc defaults to the UTC time
 * the object is built.
 */
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Reklamationen
{
    [Table("reklamation_dokumente")]
    public class ReklamationDokument : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("reklamation_id")]
        public int ReklamationId { get; set; }

        [Column("dokument_id")]
        public int DokumentId { get; set; }

        [Column("rolle")]
        public ReklamationDokumentRolle Rolle { get; set; }

        [Column("erstellt_am_utc")]
        public DateTime ErstelltAmUtc { get; set; } = DateTime.UtcNow;
    }
}
