/*
 * Maps one row of the shipments table to a Supabase Postgrest model. It covers the recipient's
 * address and contact fields, and references to carrier, shipping service, sender profile, storage
 * place and eBay order. It also holds cash-on-delivery, ident-check and insurance values, costs,
 * weight and status. Each property is bound to its column by the string in its Column attribute,
 * so renaming a property is harmless but changing a column string changes what is read and
 * written. The class only holds data and has no methods.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand
{
    [Table("shipments")]
    public class Shipment : BaseModel
    {
        /// <summary>
        /// The false flag keeps the id out of insert payloads, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("ablageort")]
        public string Ablageort { get; set; } = string.Empty;

        /// <summary>
        /// Reference ids in this model are non-nullable ints, so an unset reference reads as 0, not
        /// null.
        /// </summary>
        [Column("absender_profil_id")]
        public int AbsenderProfilId { get; set; }

        [Column("bemerkung_intern")]
        public string BemerkungIntern { get; set; } = string.Empty;

        [Column("bemerkung_lager")]
        public string BemerkungLager { get; set; } = string.Empty;

        [Column("carrier_id")]
        public int CarrierId { get; set; }

        /// <summary>
        /// Carrier options are kept as raw JSON text; the model neither parses nor checks it.
        /// </summary>
        [Column("dhl_optionen_json")]
        public string DhlOptionenJson { get; set; } = string.Empty;

        /// <summary>
        /// Non-nullable, so a shipment without an eBay order still carries a number, 0 unless set.
        /// </summary>
        [Column("ebay_order_id")]
        public int EbayOrderId { get; set; }

        [Column("empfaenger_adresszusatz1")]
        public string EmpfaengerAdresszusatz1 { get; set; } = string.Empty;

        [Column("empfaenger_adresszusatz2")]
        public string EmpfaengerAdresszusatz2 { get; set; } = string.Empty;

        [Column("empfaenger_bundesland")]
        public string EmpfaengerBundesland { get; set; } = string.Empty;

        [Column("empfaenger_dispatching_info")]
        public string EmpfaengerDispatchingInfo { get; set; } = string.Empty;

        [Column("empfaenger_email")]
        public string EmpfaengerEmail { get; set; } = string.Empty;

        [Column("empfaenger_filial_nr")]
        public string EmpfaengerFilialNr { get; set; } = string.Empty;

        [Column("empfaenger_firma")]
        public string EmpfaengerFirma { get; set; } = string.Empty;

        [Column("empfaenger_land_code")]
        public string EmpfaengerLandCode { get; set; } = string.Empty;

        [Column("empfaenger_name")]
        public string EmpfaengerName { get; set; } = string.Empty;

        [Column("empfaenger_name3")]
        public string EmpfaengerName3 { get; set; } = string.Empty;

        [Column("empfaenger_ort")]
        public string EmpfaengerOrt { get; set; } = string.Empty;

        [Column("empfaenger_packstation_nr")]
        public string EmpfaengerPackstationNr { get; set; } = string.Empty;

        [Column("empfaenger_plz")]
        public string EmpfaengerPlz { get; set; } = string.Empty;

        [Column("empfaenger_postnummer")]
        public string EmpfaengerPostnummer { get; set; } = string.Empty;

        [Column("empfaenger_strasse")]
        public string EmpfaengerStrasse { get; set; } = string.Empty;

        [Column("empfaenger_telefon")]
        public string EmpfaengerTelefon { get; set; } = string.Empty;

        [Column("empfaenger_typ_code")]
        public string EmpfaengerTypCode { get; set; } = string.Empty;

        /// <summary>
        /// Non-nullable timestamps hold DateTime.MinValue when not assigned before a write.
        /// </summary>
        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("erstellt_von")]
        public string ErstelltVon { get; set; } = string.Empty;

        [Column("firma_id")]
        public int FirmaId { get; set; }

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get; set; }

        /// <summary>
        /// Total weight in kilograms; nothing in this class relates it to the weights of the
        /// positions.
        /// </summary>
        [Column("gesamtgewicht_kg")]
        public decimal GesamtgewichtKg { get; set; }

        /// <summary>
        /// The ident-check name, birth date and minimum age are separate columns, and the model
        /// does not require them when this flag is true.
        /// </summary>
        [Column("ident_check_aktiv")]
        public bool IdentCheckAktiv { get; set; }

        /// <summary>
        /// Nullable, so a missing birth date is stored as null instead of a default date.
        /// </summary>
        [Column("ident_check_geburtsdatum")]
        public DateTime? IdentCheckGeburtsdatum { get; set; }

        [Column("ident_check_mindestalter")]
        public int IdentCheckMindestalter { get; set; }

        [Column("ident_check_nachname")]
        public string IdentCheckNachname { get; set; } = string.Empty;

        [Column("ident_check_vorname")]
        public string IdentCheckVorname { get; set; } = string.Empty;

        [Column("ist_blindversand")]
        public bool IstBlindversand { get; set; }

        [Column("ist_express")]
        public bool IstExpress { get; set; }

        [Column("kostenstelle")]
        public string Kostenstelle { get; set; } = string.Empty;

        [Column("lagerort_id")]
        public int LagerortId { get; set; }

        /// <summary>
        /// Cash-on-delivery amount; like every decimal here it is 0 when not set.
        /// </summary>
        [Column("nachnahme_betrag")]
        public decimal NachnahmeBetrag { get; set; }

        [Column("nachnahme_verwendungszweck1")]
        public string NachnahmeVerwendungszweck1 { get; set; } = string.Empty;

        [Column("nachnahme_verwendungszweck2")]
        public string NachnahmeVerwendungszweck2 { get; set; } = string.Empty;

        [Column("referenz_bestell_nr")]
        public string ReferenzBestellNr { get; set; } = string.Empty;

        [Column("referenz_dokument_nr")]
        public string ReferenzDokumentNr { get; set; } = string.Empty;

        [Column("referenz_kunden_nr")]
        public string ReferenzKundenNr { get; set; } = string.Empty;

        /// <summary>
        /// Kept as a plain string column; the model only carries it and never compares or updates
        /// it.
        /// </summary>
        [Column("row_version")]
        public string RowVersion { get; set; } = string.Empty;

        [Column("shipment_nr")]
        public string ShipmentNr { get; set; } = string.Empty;

        /// <summary>
        /// The numeric status and its text are separate columns; this class does not keep them in
        /// step.
        /// </summary>
        [Column("status")]
        public int Status { get; set; }

        [Column("status_text")]
        public string StatusText { get; set; } = string.Empty;

        [Column("user_id")]
        public Guid UserId { get; set; }

        /// <summary>
        /// Actual and target shipping costs are stored side by side; no difference is computed
        /// here.
        /// </summary>
        [Column("versandkosten_ist")]
        public decimal VersandkostenIst { get; set; }

        [Column("versandkosten_soll")]
        public decimal VersandkostenSoll { get; set; }

        [Column("versand_service_id")]
        public int VersandServiceId { get; set; }

        /// <summary>
        /// Nullable: stays null until a dispatch time is stored.
        /// </summary>
        [Column("versendet_am")]
        public DateTime? VersendetAm { get; set; }

        [Column("wunschnachbar")]
        public string Wunschnachbar { get; set; } = string.Empty;

        /// <summary>
        /// Amount and currency are separate columns, and the currency is a free string with no
        /// check.
        /// </summary>
        [Column("zusatzversicherung_betrag")]
        public decimal ZusatzversicherungBetrag { get; set; }

        [Column("zusatzversicherung_waehrung")]
        public string ZusatzversicherungWaehrung { get; set; } = string.Empty;
    }
}
