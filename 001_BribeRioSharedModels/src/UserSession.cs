using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("User_Sessions")]
    public class UserSession : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("AppVersion")]
        public string? AppVersion { get; set; }

        [Column("ComputerName")]
        public string? ComputerName { get; set; }

        [Column("DeviceId")]
        public string? DeviceId { get; set; }

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("LastSeenAt")]
        public DateTime LastSeenAt { get; set; }

        [Column("OsVersion")]
        public string OsVersion { get; set; } = string.Empty;

        [Column("StartedAt")]
        public DateTime StartedAt { get; set; }

        [Column("User_Id")]
        public Guid User_Id { get; set; }
    }
}
