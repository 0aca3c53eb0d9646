/*
 * Maps a sync lock of table EmailSyncLock: which owner holds the lock for a mail account of a
 * firma, and until when it stays valid.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EmailSyncLock")]
    public class EmailSyncLockModel : BaseModel
    {
        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("gueltig_bis")]
        public DateTime GueltigBis { get; set; }

        [Column("konto_id")]
        public int KontoId { get; set; }

        [Column("owner")]
        public string Owner { get; set; } = string.Empty;
    }
}
