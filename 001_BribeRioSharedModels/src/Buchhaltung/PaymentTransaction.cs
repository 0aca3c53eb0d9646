/*
 * Row mapping for the table "zahlungsvorgaenge" through Postgrest attributes. Each row is one
 * money movement with dates, an unsigned amount, a direction, a source, links to reversals and a
 * status. The defaults make an unset new row an incoming, manual EUR payment with status Erfasst.
 */
using System;
using Newtonsoft.Json;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Bewegungsposten der Tabelle "zahlungsvorgaenge".
    /// </summary>
    [Table("zahlungsvorgaenge")]
    public class PaymentTransaction : BaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("user_id")]
        public Guid? UserId { get; set; }

        /// <summary>
        /// Nullable, so a movement can exist without a booking date.
        /// </summary>
        [Column("buchungsdatum")]
        public DateTime? Buchungsdatum { get; set; }

        [Column("wertstellungsdatum")]
        public DateTime? Wertstellungsdatum { get; set; }

        /// <summary>Unsigniert, die Richtung steht in <see cref="Richtung"/>.</summary>
        [Column("betrag")]
        public decimal Betrag { get; set; }

        /// <summary>
        /// Defaults to "EUR".
        /// </summary>
        [Column("waehrung")]
        public string Waehrung { get; set; } = "EUR";

        [Column("geldkonto_id")]
        public int? GeldkontoId { get; set; }

        /// <summary>
        /// Defaults to Eingang, so a row created without a direction counts as incoming.
        /// </summary>
        [Column("richtung")]
        public PaymentDirection Richtung { get; set; } = PaymentDirection.Eingang;

        [Column("verwendungszweck")]
        public string Verwendungszweck { get; set; }

        [Column("externe_transaktions_id")]
        public string ExterneTransaktionsId { get; set; }

        /// <summary>
        /// Defaults to Manuell.
        /// </summary>
        [Column("quelle")]
        public PaymentSource Quelle { get; set; } = PaymentSource.Manuell;

        // ------- Stornopaar / Umwandlung -------
        [Column("storniert_transaktion_id")]
        public int? StorniertTransaktionId { get; set; }

        [Column("alt_zahlung_id")]
        public int? AltZahlungId { get; set; }

        [Column("status")]
        public PaymentTransactionStatus Status { get; set; } = PaymentTransactionStatus.Erfasst;

        /// <summary>
        /// Defaults to Bestaetigt.
        /// </summary>
        [Column("datums_guete")]
        public DatumsGuete DatumsGuete { get; set; } = DatumsGuete.Bestaetigt;

        /// <summary>Technisches Anlagedatum.</summary>
        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }
    }
}
