using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_ReparaturLaufkarten")]
    public class ReparaturLaufkarte : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("Jahr")]
        public int Jahr { get; set; }

        [Column("LaufkartenNr")]
        public string LaufkartenNr { get; set; } = string.Empty;

        [Column("LfdNr")]
        public int LfdNr { get; set; }

        [Column("ReparaturId")]
        public int ReparaturId { get; set; }
    }
}
