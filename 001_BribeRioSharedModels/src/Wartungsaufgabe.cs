using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_Wartungsaufgaben")]
    public class Wartungsaufgabe : BaseModel
    {
        [PrimaryKey("Id", false)]
        public int Id { get; set; }

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get; set; }

        [Column("Firma_Id")]
        public int Firma_Id { get; set; }

        [Column("GeaendertAm")]
        public DateTime GeaendertAm { get; set; }

        [Column("LetzteDurchfuehrung")]
        public string? LetzteDurchfuehrung { get; set; }

        [Column("NaechsterTermin")]
        public string? NaechsterTermin { get; set; }

        [Column("Status")]
        public string Status { get; set; } = string.Empty;

        [Column("Titel")]
        public string Titel { get; set; } = string.Empty;

        [Column("User_Id")]
        public Guid User_Id { get; set; }
    }
}
