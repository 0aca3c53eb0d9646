using BribeRio.SharedModels.Attributes;
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Lager.Reservierung
{
    /// <summary>
    /// Zuteilung einer Reservierung auf einen Lagerort. Eine Position kann auf mehrere Orte
    /// zugeteilt sein.
    /// </summary>
    [Table("auftrag_reservierung_zuteilungen")]
    public sealed class AuftragReservierungZuteilung : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        /// <summary>
        /// Several rows may share one reservation, one per allocated location.
        /// </summary>
        [Column("reservierung_id")]
        public int ReservierungId { get; set; }

        [Column("produkt_id")]
        public int ProduktId { get; set; }

        /// <summary>
        /// Not nullable, unlike the protocol's location: every allocation names a concrete
        /// location.
        /// </summary>
        [Column("lagerort_id")]
        public int LagerortId { get; set; }

        /// <summary>Zugeteilte Menge auf diesem Ort.</summary>
        [Column("menge")]
        [SqlDecimal(18, 3)]
        public decimal Menge { get; set; }

        /// <summary>
        /// Changes separately from the parent reservation's timestamp.
        /// </summary>
        [Column("geaendert_am_utc")]
        public DateTime GeaendertAmUtc { get; set; }
    }
}
