/*
 * Maps one row of the firma_backup_plan table onto a Supabase Postgrest BaseModel. Each property
 * is bound to a column by its attribute and holds no logic of its own. Most string columns start
 * as empty strings rather than null, and a new instance carries a default time and keep count
 * until values are set or loaded.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;

namespace BribeRio.SharedModels
{
    [Table("firma_backup_plan")]
    public class BackupPlanModel : BaseModel
    {
        [PrimaryKey("id")]
        public int Id { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// The time of day is kept as text rather than a TimeSpan, and the "18:00" default applies
        /// only to instances built in code.
        /// </summary>
        [Column("uhrzeit")]
        public string Uhrzeit { get; set; } = "18:00";

        [Column("wochentage")]
        public int Wochentage { get; set; }

        [Column("ziel_pfad")]
        public string ZielPfad { get; set; } = "";

        [Column("behalte_n")]
        public int BehalteN { get; set; } = 10;

        [Column("owner_user_id")]
        public Guid Owner_User_Id { get; set; }

        [Column("claimed_by")]
        public Guid Claimed_By { get; set; }

        [Column("claim_heartbeat_utc")]
        public DateTime? ClaimHeartbeatUtc { get; set; }

        [Column("done_slot")]
        public string DoneSlot { get; set; } = "";

        [Column("claimed_slot")]
        public string ClaimedSlot { get; set; } = "";

        [Column("claimed_benutzername")]
        public string ClaimedBenutzername { get; set; } = "";

        [Column("claimed_machine")]
        public string ClaimedMachine { get; set; } = "";

        [Column("progress_step")]
        public string ProgressStep { get; set; } = "";

        [Column("progress_percent")]
        public double ProgressPercent { get; set; }

        [Column("last_success_utc")]
        public DateTime? LastSuccessUtc { get; set; }

        [Column("last_result")]
        public string LastResult { get; set; } = "";
    }
}
