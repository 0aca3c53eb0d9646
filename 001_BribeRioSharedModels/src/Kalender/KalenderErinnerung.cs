using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kalender
{
    [Table("Kalender_Erinnerungen")]
    public class KalenderErinnerung : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("AusgeloestAm")]
        public DateTime? AusgeloestAm { get; set; }

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("Methode")]
        public int Methode { get; set; }

        [Column("MinutenVorher")]
        public int MinutenVorher { get; set; }

        [Column("SnoozeBis")]
        public DateTime? SnoozeBis { get; set; }

        [Column("TerminId")]
        public int TerminId { get; set; }

        [Column("User_Id")]
        public Guid User_Id { get; set; }
    }
}
