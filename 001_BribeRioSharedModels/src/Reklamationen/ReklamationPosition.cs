/*
 * Row of reklamation_positionen, one line item of a complaint, optionally traced to a source
 * document position, product, goods-in position or purchase position. It tracks quantities through
 * the steps delivered, complained, received, checked, accepted, rejected and corrected. It also
 * derives what remains open at several of these steps, each remainder clamped at zero. Derived
 * values are marked JsonIgnore and are not written back to the table.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Attributes;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Reklamationen
{
    [Table("reklamation_positionen")]
    public class ReklamationPosition : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("reklamation_id")]
        public int ReklamationId { get; set; }

        [Column("positions_nr")]
        public int PositionsNr { get; set; }

        [Column("quelle_dokument_id")]
        public int? QuelleDokumentId { get; set; }

        [Column("quelle_dokument_position_id")]
        public string? QuelleDokumentPositionId { get; set; }

        [Column("produkt_id")]
        public int? ProduktId { get; set; }

        [Column("eingangsposition_id")]
        public int? EingangspositionId { get; set; }

        [Column("einkauf_position_id")]
        public int? EinkaufPositionId { get; set; }

        [Column("bezeichnung")]
        public string Bezeichnung { get; set; } = "";

        [Column("gelieferte_menge")]
        [SqlDecimal(18, 3)]
        public decimal GelieferteMenge { get; set; }

        [Column("reklamierte_menge")]
        [SqlDecimal(18, 3)]
        public decimal ReklamierteMenge { get; set; }

        [Column("bereits_reklamierte_menge")]
        [SqlDecimal(18, 3)]
        public decimal BereitsReklamierteMenge { get; set; }

        [Column("eingegangene_menge")]
        [SqlDecimal(18, 3)]
        public decimal EingegangeneMenge { get; set; }

        [Column("gepruefte_menge")]
        [SqlDecimal(18, 3)]
        public decimal GepruefteMenge { get; set; }

        [Column("anerkannte_menge")]
        [SqlDecimal(18, 3)]
        public decimal AnerkannteMenge { get; set; }

        [Column("abgelehnte_menge")]
        [SqlDecimal(18, 3)]
        public decimal AbgelehnteMenge { get; set; }

        [Column("korrigierte_menge")]
        [SqlDecimal(18, 3)]
        public decimal KorrigierteMenge { get; set; }

        [Column("positions_entscheidung")]
        public ReklamationEntscheidung? PositionsEntscheidung { get; set; }

        /// <summary>
        /// A position counts as decided as soon as any decision is set, no matter how much quantity
        /// has been accepted or rejected.
        /// </summary>
        [JsonIgnore]
        public bool IstEntschieden => PositionsEntscheidung != null;

        [Column("mangel_text")]
        public string MangelText { get; set; } = "";

        [Column("seriennummer")]
        public string Seriennummer { get; set; } = "";

        [Column("charge")]
        public string Charge { get; set; } = "";

        [Column("erstellt_am_utc")]
        public DateTime ErstelltAmUtc { get; set; } = DateTime.UtcNow;

        [Column("geaendert_am_utc")]
        public DateTime GeaendertAmUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Sum of accepted and rejected quantities, with no clamping.
        /// </summary>
        [JsonIgnore]
        public decimal EntschiedeneMenge => AnerkannteMenge + AbgelehnteMenge;

        /// <summary>
        /// Checked quantity not yet accepted or rejected, never negative. With checked 5, accepted
        /// 2 and rejected 1, the result is 2; if decisions exceed the checked amount, the result is
        /// 0.
        /// </summary>
        [JsonIgnore]
        public decimal NochNichtEntschiedeneMenge => Math.Max(0m, GepruefteMenge - EntschiedeneMenge);

        /// <summary>
        /// Delivered quantity minus earlier and current complaints, floored at 0. With delivered
        /// 10, already complained 4 and now complained 3, the result is 3; over-complaining yields
        /// 0 rather than a negative value.
        /// </summary>
        [JsonIgnore]
        public decimal NochReklamierbareMenge => Math.Max(0m, GelieferteMenge - BereitsReklamierteMenge - ReklamierteMenge);

        /// <summary>
        /// Accepted quantity still awaiting correction, floored at 0: accepted 3 and corrected 1
        /// leaves 2.
        /// </summary>
        [JsonIgnore]
        public decimal NochZuKorrigierendeMenge => Math.Max(0m, AnerkannteMenge - KorrigierteMenge);
    }
}
