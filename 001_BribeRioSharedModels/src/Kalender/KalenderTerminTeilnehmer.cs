using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kalender
{
    [Table("Kalender_Termin_Teilnehmer")]
    public class KalenderTerminTeilnehmer : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("Status")]
        public string Status { get; set; } = string.Empty;

        [Column("TerminId")]
        public int TerminId { get; set; }

        [Column("User_Id")]
        public Guid User_Id { get; set; }
    }
}
