/*
 * Maps one row of the auftrag_reservierungen table to a Postgrest model. Each row holds a document
 * position's reserved product, its ordered and delivered quantities and whether the reservation is
 * active. The open quantity is computed in memory from BestelltMenge, GeliefertMenge and Aktiv. It
 * is excluded from JSON, so it is never sent as a column.
 */
using BribeRio.SharedModels.Attributes;
using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Lager.Reservierung
{
    /// <summary>
    /// Reservierung einer Auftrags-Position. Zeilenmodell auf Positionsebene; die
    /// Lagerort-Zuteilungen liegen in <see cref="AuftragReservierungZuteilung"/>.
    /// </summary>
    [Table("auftrag_reservierungen")]
    public sealed class AuftragReservierung : BaseModel
    {
        /// <summary>
        /// The false flag leaves the id out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        #region Referenz auf den Auftrag (Metadaten)
        /// <summary>
        /// Metadaten: Id des Belegs, falls bekannt.
        /// </summary>
        [Column("beleg_id")]
        public int? BelegId { get; set; }

        [Column("beleg_typ")]
        public string BelegTyp { get; set; } = "";

        [Column("beleg_nummer")]
        public string BelegNummer { get; set; } = "";

        [Column("position_index")]
        public int PositionIndex { get; set; }

        [Column("positions_schluessel")]
        public string PositionsSchluessel { get; set; } = "";
        #endregion

        [Column("produkt_id")]
        public int ProduktId { get; set; }

        /// <summary>Optionale Vorgabe eines bestimmten Lagerorts.</summary>
        [Column("lagerort_vorgabe_id")]
        public int? LagerortVorgabeId { get; set; }

        [Column("menge_beleg")]
        [SqlDecimal(18, 3)]
        public decimal MengeBeleg { get; set; }

        [Column("bestellt_menge")]
        [SqlDecimal(18, 3)]
        public decimal BestelltMenge { get; set; }

        /// <summary>
        /// On an active row with BestelltMenge 10 and GeliefertMenge 4, Offen is 6. Once delivery
        /// reaches or exceeds the ordered amount, Offen is 0 rather than negative.
        /// </summary>
        [Column("geliefert_menge")]
        [SqlDecimal(18, 3)]
        public decimal GeliefertMenge { get; set; }

        /// <summary>Offen = Bestellt − Geliefert, solange die Reservierung aktiv ist.</summary>
        [JsonIgnore]
        public decimal Offen => Aktiv && BestelltMenge > GeliefertMenge ? BestelltMenge - GeliefertMenge : 0m;

        /// <summary>
        /// This flag gates Offen: an inactive reservation reports no open quantity, whatever
        /// amounts are stored.
        /// </summary>
        [Column("aktiv")]
        public bool Aktiv { get; set; }

        [Column("inaktiv_grund")]
        public string InaktivGrund { get; set; } = "";

        /// <summary>Datum, das die Priorität der Reservierung bestimmt.</summary>
        [Column("prioritaet_datum")]
        public DateTime PrioritaetDatum { get; set; }

        [Column("erstellt_am_utc")]
        public DateTime ErstelltAmUtc { get; set; }

        [Column("geaendert_am_utc")]
        public DateTime GeaendertAmUtc { get; set; }
    }
}
