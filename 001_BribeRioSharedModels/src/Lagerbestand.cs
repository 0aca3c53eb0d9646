/*
 * Maps a row of lagerbestaende: the stock of one product at one storage location. From those
 * columns it derives available stock, total reservation, the effective reorder level, the critical
 * state, a status text and a reorder quantity. Verfuegbar feeds UnterMindestbestand, IstKritisch,
 * StatusText and NachbestellMenge, so changing it changes all four.
 */
using BribeRio.SharedModels.Statistik;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// The get-only members are computed on read from the columns and never stored.
    /// </summary>
    [Table("lagerbestaende")]
    public class Lagerbestand : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        /// <summary>
        /// Order reservations are decimal, unlike the int ReserviertMenge; ReserviertGesamtMenge
        /// rounds them up.
        /// </summary>
        [Column("auftrags_reserviert_menge")]
        public decimal AuftragsReserviertMenge { get; set; }

        [Column("bestand_menge")]
        public int BestandMenge { get; set; }

        [Column("bestellt_menge")]
        public int? BestelltMenge { get; set; }

        /// <summary>
        /// Passes this whole row to ProduktRadarZusammenfuehrung.EffektivMindest, which decides the
        /// level; UnterMindestbestand and NachbestellMenge depend on it.
        /// </summary>
        [JsonIgnore]
        public int EffektiverMeldebestand => ProduktRadarZusammenfuehrung.EffektivMindest(this);

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [JsonIgnore]
        public bool IstKritisch => UnterMindestbestand;

        /// <summary>
        /// Lagerort and Produkt are navigation objects left out of JSON; they stay null until
        /// assigned.
        /// </summary>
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

        /// <summary>
        /// Maximalbestand is the target; without one, the effective level is ordered up to.
        /// </summary>
        [JsonIgnore]
        public decimal NachbestellMenge =>
            NachbestellRegel.Menge(Verfuegbar, OffenerWareneingang ?? 0, EffektiverMeldebestand, Maximalbestand ?? 0, 0m);

        [Column("offener_wareneingang")]
        public int? OffenerWareneingang { get; set; }

        [JsonIgnore]
        public Produkt? Produkt { get; set; }

        [Column("produkt_id")]
        public int ProduktId { get; set; }

        /// <summary>
        /// Fractional order reservations round up: ReserviertMenge 3 with AuftragsReserviertMenge
        /// 1.2 gives 3 + 2 = 5. Verfuegbar subtracts only ReserviertMenge, not this total.
        /// </summary>
        [JsonIgnore]
        public decimal ReserviertGesamtMenge => ReserviertMenge + Math.Ceiling(AuftragsReserviertMenge);

        [Column("reserviert_menge")]
        public int ReserviertMenge { get; set; }

        /// <summary>
        /// "Not available" is tested first: stock 5 with 5 reserved gives NICHT VERFÜGBAR even when
        /// the row is also below its level.
        /// </summary>
        [JsonIgnore]
        public string StatusText => Verfuegbar <= 0 ? "NICHT VERFÜGBAR" : IstKritisch ? "KRITISCH" : "OK";

        /// <summary>
        /// A level of 0 or less never counts as under minimum; with level 10, Verfuegbar 9 gives
        /// true and Verfuegbar 10 gives false.
        /// </summary>
        [JsonIgnore]
        public bool UnterMindestbestand => EffektiverMeldebestand > 0 && Verfuegbar < EffektiverMeldebestand;

        [Column("user_id")]
        public Guid User_Id { get; set; }

        /// <summary>
        /// Goes negative when reservations exceed stock, e.g. 2 - 5 = -3.
        /// </summary>
        [JsonIgnore]
        public int Verfuegbar => BestandMenge - ReserviertMenge;
    }
}
