using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("lagerbestaende")]
    public class Lagerbestand : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("auftrags_reserviert_menge")]
        public decimal AuftragsReserviertMenge { get; set; }

        [Column("bestand_menge")]
        public int BestandMenge { get; set; }

        [Column("bestellt_menge")]
        public int? BestelltMenge { get; set; }

        [Column("effektiver_meldebestand")]
        public string EffektiverMeldebestand { get; set; } = string.Empty;

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("ist_kritisch")]
        public bool IstKritisch { get; set; }

        [JsonIgnore]
        public LagerOrt? Lagerort { get; set; }

        [Column("lagerort_grid_name")]
        public string LagerortGridName { get; set; } = string.Empty;

        [Column("lagerort_grid_regal_platz_zeile")]
        public string LagerortGridRegalPlatzZeile { get; set; } = string.Empty;

        [Column("lagerort_id")]
        public int LagerOrtId { get; set; }

        [Column("letztes_update")]
        public DateTime Letztes_Update { get; set; }

        [Column("maximalbestand")]
        public int? Maximalbestand { get; set; }

        [Column("meldebestand")]
        public int? Meldebestand { get; set; }

        [Column("mindestbestand")]
        public int? Mindestbestand { get; set; }

        [Column("nachbestell_menge")]
        public decimal NachbestellMenge { get; set; }

        [Column("offener_wareneingang")]
        public int? OffenerWareneingang { get; set; }

        [JsonIgnore]
        public Produkt? Produkt { get; set; }

        [Column("produkt_id")]
        public int ProduktId { get; set; }

        [Column("reserviert_gesamt_menge")]
        public decimal ReserviertGesamtMenge { get; set; }

        [Column("reserviert_menge")]
        public int ReserviertMenge { get; set; }

        [Column("status_text")]
        public string StatusText { get; set; } = string.Empty;

        [Column("unter_mindestbestand")]
        public bool UnterMindestbestand { get; set; }

        [Column("user_id")]
        public Guid User_Id { get; set; }

        [Column("verfuegbar")]
        public int Verfuegbar { get; set; }
    }
}
