/*
 * Maps the sync progress of one folder of a mail account in table EmailSyncState: the last sync
 * time and UID, a revision, counts, and the UidValidity that the stored UIDs belong to.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.Collections.Generic;

namespace BribeRio.SharedModels
{
    [Table("EmailSyncState")]
    public class EmailSyncStateModel : BaseModel
    {
        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("folder_path")]
        public string? FolderPath { get; set; }

        [Column("konto_id")]
        public int KontoId { get; set; }

        [Column("last_synced_at")]
        public DateTime LastSyncedAt { get; set; }

        [Column("last_uid")]
        public string LastUid { get; set; } = string.Empty;

        [Column("revision")]
        public long Revision { get; set; }

        /// <summary>
        /// Not a column: JsonIgnore keeps it out of stored rows. It maps a UID to its seen flag in
        /// memory and stays null until assigned.
        /// </summary>
        [JsonIgnore]
        public IReadOnlyDictionary<long, bool>? SeenSnapshot { get; set; }

        [Column("snapshot_through_uid")]
        public string SnapshotThroughUid { get; set; } = string.Empty;

        [Column("synced_count")]
        public string SyncedCount { get; set; } = string.Empty;

        [Column("uidvalidity")]
        public long UidValidity { get; set; }

        [Column("user_id")]
        public Guid User_Id { get; set; }
    }
}
