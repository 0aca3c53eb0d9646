/*
 * Maps a maintenance task row of MV_Wartungsaufgaben, with machine, title, status and the last and
 * next dates. It also holds the rule that decides whether a status counts as open, and
 * ApplyAnlageDefaults uses that rule to reset a closed status when a task is created.
 */
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_Wartungsaufgaben")]
    public class Wartungsaufgabe : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get; set; }

        [Column("letzte_durchfuehrung")]
        public DateTime? LetzteDurchfuehrung { get; set; }

        [Column("maschine_id")]
        public int MaschineId { get; set; }

        [Column("naechster_termin")]
        public DateTime? NaechsterTermin { get; set; }

        [Column("status")]
        public WartungStatus Status { get; set; }

        [Column("titel")]
        public string Titel { get; set; } = string.Empty;

        [Column("user_id")]
        public Guid User_Id { get; set; }

        /// <summary>Erledigt und abgebrochen sind abgeschlossen, alles andere offen.</summary>
        public static bool IstOffen(WartungStatus status)
            => status is not (WartungStatus.Erledigt or WartungStatus.Abgebrochen);

        /// <summary>Eine neu angelegte Aufgabe ohne letzte Durchführung beginnt offen, als geplant.</summary>
        public void ApplyAnlageDefaults()
        {
            // Only Erledigt or Abgebrochen is replaced by Geplant; any other status stays as it
            // was set.
            if (!IstOffen(Status))
                Status = WartungStatus.Geplant;
        }
    }
}
