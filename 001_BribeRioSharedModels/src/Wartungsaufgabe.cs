using BribeRio.SharedModels.Enums;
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
        public DateTime? LetzteDurchfuehrung { get; set; }

        [Column("MaschineId")]
        public int MaschineId { get; set; }

        [Column("NaechsterTermin")]
        public DateTime? NaechsterTermin { get; set; }

        [Column("Status")]
        public WartungStatus Status { get; set; }

        [Column("Titel")]
        public string Titel { get; set; } = string.Empty;

        [Column("User_Id")]
        public Guid User_Id { get; set; }

        /// <summary>Erledigt und abgebrochen sind abgeschlossen, alles andere offen.</summary>
        public static bool IstOffen(WartungStatus status)
            => status is not (WartungStatus.Erledigt or WartungStatus.Abgebrochen);

        /// <summary>Eine neu angelegte Aufgabe ohne letzte Durchführung beginnt offen, als geplant.</summary>
        public void ApplyAnlageDefaults()
        {
            if (!IstOffen(Status))
                Status = WartungStatus.Geplant;
        }
    }
}
