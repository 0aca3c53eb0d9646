using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Kalender
{
    [Table("Kalender_Termine")]
    public class KalenderTermin : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("beschreibung")]
        public string Beschreibung { get; set; } = string.Empty;

        [Column("dokument_id")]
        public int DokumentId { get; set; }

        [Column("ende_zeit")]
        public DateTime EndeZeit { get; set; }

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("farbe")]
        public string Farbe { get; set; } = string.Empty;

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("ganztaegig")]
        public bool Ganztaegig { get; set; }

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get; set; }

        [Column("geloescht")]
        public bool Geloescht { get; set; }

        [Column("ist_geburtstag")]
        public bool IstGeburtstag { get; set; }

        [Column("ist_privat")]
        public bool IstPrivat { get; set; }

        [Column("ist_serien_start")]
        public bool IstSerienStart { get; set; }

        [Column("kategorie_id")]
        public int? KategorieId { get; set; }

        [Column("kunde_id")]
        public int? KundeId { get; set; }

        [Column("ort")]
        public string? Ort { get; set; }

        [Column("prioritaet")]
        public string Prioritaet { get; set; } = string.Empty;

        [Column("referenz_id")]
        public int ReferenzId { get; set; }

        [Column("serie_ausnahme")]
        public bool SerieAusnahme { get; set; }

        [Column("serie_id")]
        public int? SerieId { get; set; }

        [Column("serie_original_start")]
        public DateTime? SerieOriginalStart { get; set; }

        [Column("start_zeit")]
        public DateTime StartZeit { get; set; }

        [Column("status")]
        public KalenderTerminStatus Status { get; set; }

        [Column("titel")]
        public string Titel { get; set; } = string.Empty;

        [Column("user_id")]
        public Guid User_Id { get; set; }
    }
}
