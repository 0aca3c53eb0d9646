/*
 * Maps one row of the auftrag_reservierung_protokoll table: one logged event on a reservation,
 * with its product, optional storage location, quantity, document references, cause and user.
 * ReservierungId ties each entry to an AuftragReservierung row. The event is stored as a short and
 * read through the typed EreignisArt view, which is excluded from JSON.
 */
using BribeRio.SharedModels.Attributes;
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Lager.Reservierung
{
    /// <summary>
    /// Protokoll einer Reservierung: Historie jeder Änderung.
    /// </summary>
    [Table("auftrag_reservierung_protokoll")]
    public sealed class AuftragReservierungProtokoll : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("reservierung_id")]
        public int ReservierungId { get; set; }

        [Column("produkt_id")]
        public int ProduktId { get; set; }

        /// <summary>
        /// Nullable, so an entry can record an event that concerns no single location.
        /// </summary>
        [Column("lagerort_id")]
        public int? LagerortId { get; set; }

        /// <summary>
        /// This is the raw stored code. EreignisArt casts it without a range check, so a code with
        /// no matching ReservierungsEreignis member comes back as an unnamed enum value.
        /// </summary>
        [Column("ereignis")]
        public short Ereignis { get; set; }

        [Column("menge")]
        [SqlDecimal(18, 3)]
        public decimal Menge { get; set; }

        [Column("beleg_typ")]
        public string BelegTyp { get; set; } = "";

        [Column("beleg_nummer")]
        public string BelegNummer { get; set; } = "";

        [Column("positions_schluessel")]
        public string PositionsSchluessel { get; set; } = "";

        [Column("ursache")]
        public string Ursache { get; set; } = "";

        [Column("detail")]
        public string Detail { get; set; } = "";

        [Column("bezug_typ")]
        public string BezugTyp { get; set; } = "";

        [Column("bezug_nummer")]
        public string BezugNummer { get; set; } = "";

        [Column("vorgang_id")]
        public Guid? VorgangId { get; set; }

        [Column("benutzer_id")]
        public Guid? BenutzerId { get; set; }

        [Column("benutzer_name")]
        public string BenutzerName { get; set; } = "";

        [Column("zeitpunkt_utc")]
        public DateTime ZeitpunktUtc { get; set; }

        /// <summary>Typisierte Sicht auf <see cref="Ereignis"/>.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public ReservierungsEreignis EreignisArt => (ReservierungsEreignis)Ereignis;
    }
}
