/*
 * Maps one row of the MV_Reparaturen table for the Supabase Postgrest client: a repair or service
 * order with its type, status, customer, machine, responsible staff, run card, billing and
 * deletion stamp. Most text columns default to an empty string, so a new object holds empty text
 * rather than null for them, while the nullable ones stay null. Callers judge whether an order is
 * closed with the static IstAbgeschlossenStatus, and whether it is deleted with IstGeloescht,
 * which is derived and kept out of the JSON.
 */
using BribeRio.SharedModels.Enums;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("MV_Reparaturen")]
    public class Reparatur : BaseModel
    {
        /// <summary>
        /// The false argument keeps Id out of inserts, so the key is only read back and used to
        /// address the row.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("abgerechnet_am")]
        public DateTime AbgerechnetAm { get; set; }

        [Column("abschlussdatum")]
        public DateTime? Abschlussdatum { get; set; }

        [Column("abschluss_ergebnis")]
        public string AbschlussErgebnis { get; set; } = string.Empty;

        [Column("abschluss_grund")]
        public string AbschlussGrund { get; set; } = string.Empty;

        /// <summary>
        /// AuftragTyp and Status are enum columns, so the stored values must convert to
        /// ServiceAuftragTyp and ReparaturStatus members.
        /// </summary>
        [Column("auftrag_typ")]
        public ServiceAuftragTyp AuftragTyp { get; set; }

        [Column("ausschuss_menge")]
        public decimal AusschussMenge { get; set; }

        [Column("begleitkarte_gedruckt_am")]
        public DateTime? BegleitkarteGedrucktAm { get; set; }

        [Column("bericht_qr_token")]
        public string BerichtQrToken { get; set; } = string.Empty;

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("fehlerbeschreibung")]
        public string? Fehlerbeschreibung { get; set; }

        [Column("firma_id")]
        public int Firma_Id { get; set; }

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get; set; }

        [Column("gemeldet_am")]
        public DateTime? GemeldetAm { get; set; }

        [Column("gemeldet_von")]
        public string GemeldetVon { get; set; } = string.Empty;

        [Column("gesamt_menge")]
        public decimal GesamtMenge { get; set; }

        [Column("haupt_mitarbeiter_id")]
        public int? HauptMitarbeiterId { get; set; }

        /// <summary>
        /// Billing is described by IstAbgerechnet together with AbgerechnetAm, RechnungNummer and
        /// RechnungDokumentId, and each of these is set on its own.
        /// </summary>
        [Column("ist_abgerechnet")]
        public bool IstAbgerechnet { get; set; }

        /// <summary>Gelöscht ist eine Reparatur, sobald ihr Löschstempel (geloescht_am) gesetzt ist.</summary>
        [JsonIgnore]
        public bool IstGeloescht => GeloeschtAm != null;

        [Column("kunde_id")]
        public int? KundeId { get; set; }

        [Column("kunde_name")]
        public string? KundeName { get; set; }

        /// <summary>
        /// Deactivating the run card is a flag plus an optional time and actor, separate from the
        /// print count and creation time.
        /// </summary>
        [Column("laufkarte_deaktiviert")]
        public bool LaufkarteDeaktiviert { get; set; }

        [Column("laufkarte_deaktiviert_am")]
        public DateTime? LaufkarteDeaktiviertAm { get; set; }

        [Column("laufkarte_deaktiviert_von")]
        public string? LaufkarteDeaktiviertVon { get; set; }

        [Column("laufkarte_druck_anzahl")]
        public int LaufkarteDruckAnzahl { get; set; }

        [Column("laufkarte_erstellt_am")]
        public DateTime? LaufkarteErstelltAm { get; set; }

        [Column("laufkarten_nr")]
        public string LaufkartenNr { get; set; } = string.Empty;

        [Column("maschine_id")]
        public int MaschineId { get; set; }

        [Column("ordner")]
        public string Ordner { get; set; } = string.Empty;

        [Column("rechnung_dokument_id")]
        public int? RechnungDokumentId { get; set; }

        [Column("rechnung_nummer")]
        public string RechnungNummer { get; set; } = string.Empty;

        [Column("standort_intern")]
        public string? StandortIntern { get; set; }

        [Column("status")]
        public ReparaturStatus Status { get; set; }

        [Column("tatsaechliche_endzeit")]
        public DateTime? TatsaechlicheEndzeit { get; set; }

        [Column("termin_techniker_id")]
        public int TerminTechnikerId { get; set; }

        [Column("termin_techniker_name")]
        public string TerminTechnikerName { get; set; } = string.Empty;

        [Column("user_id")]
        public Guid User_Id { get; set; }

        [Column("zustaendiger_id")]
        public int? ZustaendigerId { get; set; }

        [Column("zustaendiger_name")]
        public string ZustaendigerName { get; set; } = string.Empty;

        /// <summary>
        /// Only GeloeschtAm decides IstGeloescht; GeloeschtVon plays no part in that check.
        /// </summary>
        [Column("geloescht_am")]
        public DateTime? GeloeschtAm { get; set; }

        [Column("geloescht_von")]
        public string? GeloeschtVon { get; set; }

        [Column("quelle_dokument_id")]
        public int? QuelleDokumentId { get; set; }

        /// <summary>
        /// Takes a status rather than an instance, so it works on a status value alone. Exactly
        /// five statuses count as closed: Erledigt, Geschlossen, Abgeschlossen, Abgerechnet and
        /// Storniert. Every other ReparaturStatus gives false, so a cancelled order (Storniert)
        /// also counts as closed.
        /// </summary>
        public static bool IstAbgeschlossenStatus(ReparaturStatus status)
            => status is ReparaturStatus.Erledigt or ReparaturStatus.Geschlossen or ReparaturStatus.Abgeschlossen
                or ReparaturStatus.Abgerechnet or ReparaturStatus.Storniert;
    }
}
