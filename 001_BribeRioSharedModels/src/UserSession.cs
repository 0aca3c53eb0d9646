/*
 * Maps a row of User_Sessions: a user and a company, with device, computer, app and OS data plus
 * the start and last-seen times. Only OsVersion starts as an empty string; the other text columns
 * may be null.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("User_Sessions")]
    public class UserSession : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("app_version")]
        public string? AppVersion { get; set; }

        [Column("computer_name")]
        public string? ComputerName { get; set; }

        [Column("device_id")]
        public string? DeviceId { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("last_seen_at")]
        public DateTime LastSeenAt { get; set; }

        [Column("os_version")]
        public string OsVersion { get; set; } = string.Empty;

        [Column("started_at")]
        public DateTime StartedAt { get; set; }

        [Column("user_id")]
        public Guid User_Id { get; set; }
    }
}
