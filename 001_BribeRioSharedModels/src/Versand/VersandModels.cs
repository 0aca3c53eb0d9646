/*
 * Maps shipping records to Supabase Postgrest tables: pickup orders, discount tiers, return
 * shipments and their line items. Declares JSON-only rule conditions, plus the request and result
 * objects for creating a return label. Table classes carry Table, Column and PrimaryKey attributes
 * that tell the Postgrest client which table and column each property maps to. RetourShipment
 * keeps each value in a private field and calls OnPropertyChanged in every setter, so bound views
 * see changes. Its int Status column is also exposed as the RetourStatus enum. The other table
 * classes use plain auto-properties with no notification.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BribeRio.SharedModels.Versand
{
    /// <summary>
    /// One row per pickup order; the pickup address is stored flat in four text columns rather than
    /// as a nested object.
    /// </summary>
    [Table("pickup_auftraege")]
    public class PickupAuftrag : VersandBaseModel
    {
        /// <summary>
        /// The false argument is the Postgrest shouldInsert flag, so Id is left out of inserted
        /// rows and its value comes from the database.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("firma_id")] public int FirmaId { get; set; }

        [Column("carrier_id")]
        public int CarrierId { get; set; }

        [Column("shipment_id")]
        public int? ShipmentId { get; set; }

        [Column("abholort_name")]
        public string AbholortName { get; set; }

        [Column("abholort_str")]
        public string AbholortStr { get; set; }

        [Column("abholort_plz")]
        public string AbholortPlz { get; set; }

        [Column("abholort_ort")]
        public string AbholortOrt { get; set; }

        [Column("abholdatum")]
        public DateTime Abholdatum { get; set; }

        /// <summary>
        /// Weight in whole grams and nullable, so an order saved without a weight keeps null rather
        /// than 0.
        /// </summary>
        [Column("gesamtgewicht_g")]
        public int? GesamtgewichtG { get; set; }

        [Column("kommentar")]
        public string Kommentar { get; set; }

        [Column("ansprechpartner")]
        public string Ansprechpartner { get; set; }

        [Column("telefon")]
        public string Telefon { get; set; }

        [Column("email")]
        public string Email { get; set; }

        /// <summary>
        /// Starts as an empty string, not null, so a new order carries an empty reference until one
        /// is set.
        /// </summary>
        [Column("pickup_referenz")]
        public string PickupReferenz { get; set; } = "";

        /// <summary>
        /// New instances start with the text "Accepted"; the column is free text and no check here
        /// limits it to known values.
        /// </summary>
        [Column("status")]
        public string Status { get; set; } = "Accepted";

        [Column("erstellt_am")]
        public DateTime ErstelltAm { get; set; }

        [Column("geaendert_am")]
        public DateTime? GeaendertAm { get; set; }

        /// <summary>
        /// Defaults to one parcel, so an order built without a count is saved with 1.
        /// </summary>
        [Column("anzahl_pakete")]
        public int AnzahlPakete { get; set; } = 1;
    }

    /// <summary>
    /// Derives from BaseModel directly instead of VersandBaseModel, so it has none of the members
    /// that base class adds.
    /// </summary>
    [Table("rabatt_staffeln")]
    public class RabattStaffelEntity : BaseModel
    {
        [Column("firma_id")] public int FirmaId { get; set; }

        /// <summary>
        /// Each new instance gets a fresh random Guid when constructed; a row loaded from the table
        /// replaces it with the stored id.
        /// </summary>
        [PrimaryKey("id", false)]
        public Guid Id { get; set; } = Guid.NewGuid();

        [Column("name")] public string Name { get; set; } = "";

        [Column("einheit")] public string Einheit { get; set; } = "";

        /// <summary>
        /// The tiers are kept as JSON text; the default "[]" is an empty array, so a new entry
        /// holds valid JSON with no tiers.
        /// </summary>
        [Column("stufen_json")]
        public string StufenJson { get; set; } = "[]";

        /// <summary>
        /// New discount tiers start active.
        /// </summary>
        [Column("ist_aktiv")]
        public bool IstAktiv { get; set; } = true;
        [Column("erstelldatum")]
        public DateTime? Erstelldatum { get; set; }

        [Column("aenderungsdatum")]
        public DateTime? Aenderungsdatum { get; set; }
    }
    /// <summary>
    /// Has no Table attribute, so it is only serialized as JSON; every property except the two
    /// strings is nullable, so a key left out of the JSON stays null.
    /// </summary>
    public class RegelBedingung
    {
        /// <summary>
        /// JsonPropertyName comes from System.Text.Json and sets the camelCase key, e.g. "kundeId"
        /// for KundeId; Newtonsoft does not read this attribute.
        /// </summary>
        [JsonPropertyName("kundeId")] public int? KundeId { get; set; }
        [JsonPropertyName("landCode")] public string LandCode { get; set; }
        [JsonPropertyName("nurEu")] public bool? NurEu { get; set; }
        [JsonPropertyName("nurDrittland")] public bool? NurDrittland { get; set; }
        [JsonPropertyName("minGewichtKg")] public decimal? MinGewichtKg { get; set; }
        [JsonPropertyName("maxGewichtKg")] public decimal? MaxGewichtKg { get; set; }
        [JsonPropertyName("minBestellwert")] public decimal? MinBestellwert { get; set; }
        [JsonPropertyName("maxBestellwert")] public decimal? MaxBestellwert { get; set; }
        [JsonPropertyName("nurExpress")] public bool? NurExpress { get; set; }
        [JsonPropertyName("nurNachnahme")] public bool? NurNachnahme { get; set; }
        [JsonPropertyName("dokumentTyp")] public string DokumentTyp { get; set; }
        [JsonPropertyName("maxLaengeCm")] public decimal? MaxLaengeCm { get; set; }
    }

    /// <summary>
    /// Each setter stores its backing field first and then raises OnPropertyChanged, so listeners
    /// read the new value.
    /// </summary>
    [Table("retour_shipments")]
    public class RetourShipment : VersandBaseModel
    {
        private int _id;
        [PrimaryKey("id", false)]
        public int Id
        {
            get => _id;
            set { _id = value; OnPropertyChanged(); }
        }

        private int _firmaId;
        [Column("firma_id")] public int FirmaId
        {
            get => _firmaId;
            set { _firmaId = value; OnPropertyChanged(); }
        }

        private int? _originalShipmentId;
        [Column("original_shipment_id")]
        public int? OriginalShipmentId
        {
            get => _originalShipmentId;
            set { _originalShipmentId = value; OnPropertyChanged(); }
        }

        private string _retourNr = "";
        [Column("retour_nr")] public string RetourNr
        {
            get => _retourNr;
            set { _retourNr = value; OnPropertyChanged(); }
        }

        private int _status;
        [Column("status")]
        public int Status
        {
            get => _status;
            // Raises a second notification for RetourStatusEnum because that property has no field
            // of its own and is computed from Status.
            set { _status = value; OnPropertyChanged(); OnPropertyChanged(nameof(RetourStatusEnum)); }
        }

        /// <summary>Typisierter Zugriff auf Status — kein Cast mehr nötig, INotifyPropertyChanged greift.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public RetourStatus RetourStatusEnum
        {
            // A plain cast, so a stored number with no matching enum member still converts without
            // error. Setting the enum goes through the Status setter and raises both
            // notifications. The attribute is fully qualified because both imported JSON
            // namespaces define JsonIgnore, and it keeps Newtonsoft from writing this value beside
            // the Status column.
            get => (RetourStatus)Status;
            set => Status = (int)value;
        }

        private string _empfaengerName = "";
        [Column("empfaenger_name")] public string EmpfaengerName
        {
            get => _empfaengerName;
            set { _empfaengerName = value; OnPropertyChanged(); }
        }

        private string _empfaengerStrasse = "";
        [Column("empfaenger_strasse")] public string EmpfaengerStrasse
        {
            get => _empfaengerStrasse;
            set { _empfaengerStrasse = value; OnPropertyChanged(); }
        }

        private string _empfaengerPlz = "";
        [Column("empfaenger_plz")] public string EmpfaengerPlz
        {
            get => _empfaengerPlz;
            set { _empfaengerPlz = value; OnPropertyChanged(); }
        }

        private string _empfaengerOrt = "";
        [Column("empfaenger_ort")] public string EmpfaengerOrt
        {
            get => _empfaengerOrt;
            set { _empfaengerOrt = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// New returns default to the country code "DE" until another code is set.
        /// </summary>
        private string _empfaengerLandCode = "DE";
        [Column("empfaenger_land_code")] public string EmpfaengerLandCode
        {
            get => _empfaengerLandCode;
            set { _empfaengerLandCode = value; OnPropertyChanged(); }
        }

        private string _trackingNummer;
        [Column("tracking_nummer")]
        public string TrackingNummer
        {
            get => _trackingNummer;
            set { _trackingNummer = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The label can be kept as raw PDF bytes in the row, as a path in LabelPdfPfad, or both;
        /// both start as null.
        /// </summary>
        private byte[] _labelPdfBytes;
        [Column("label_pdf_bytes")] public byte[] LabelPdfBytes
        {
            get => _labelPdfBytes;
            set { _labelPdfBytes = value; OnPropertyChanged(); }
        }

        private string _labelPdfPfad;
        [Column("label_pdf_pfad")]
        public string LabelPdfPfad
        {
            get => _labelPdfPfad;
            set { _labelPdfPfad = value; OnPropertyChanged(); }
        }

        private string _retourGrund;
        [Column("retour_grund")]
        public string RetourGrund
        {
            get => _retourGrund;
            set { _retourGrund = value; OnPropertyChanged(); }
        }

        private int? _carrierId;
        [Column("carrier_id")] public int? CarrierId
        {
            get => _carrierId;
            set { _carrierId = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Set to the current UTC time when the object is constructed; a row read from the table
        /// overwrites it with the stored value.
        /// </summary>
        private System.DateTime _erstelltAm = System.DateTime.UtcNow;
        [Column("erstellt_am")] public System.DateTime ErstelltAm
        {
            get => _erstelltAm;
            set { _erstelltAm = value; OnPropertyChanged(); }
        }

        private System.DateTime? _eingegangenAm;
        [Column("eingegangen_am")] public System.DateTime? EingegangenAm
        {
            get => _eingegangenAm;
            set { _eingegangenAm = value; OnPropertyChanged(); }
        }
    }

    /// <summary>
    /// One item line of a return, tied to its shipment by RetourShipmentId.
    /// </summary>
    [Table("retour_positionen")]
    public class RetourPosition : VersandBaseModel
    {
        [PrimaryKey("id", false)]
        public int Id { get; set; }

        [Column("retour_shipment_id")] public int RetourShipmentId { get; set; }
        [Column("produkt_id")] public int? ProduktId { get; set; }

        /// <summary>
        /// Quantity defaults to one.
        /// </summary>
        [Column("menge")] public int Menge { get; set; } = 1;

        [Column("bezeichnung")] public string Bezeichnung { get; set; } = "";
        /// <summary>
        /// Net unit price as decimal, so money amounts are exact with no binary rounding.
        /// </summary>
        [Column("einzelpreis_netto")] public decimal EinzelpreisNetto { get; set; }
    }

    /// <summary>
    /// Request data for creating a return label; it has no table mapping.
    /// </summary>
    public class RetourLabelRequest
    {
        public string ReferenzNr { get; set; }
        public AbsenderProfil RetourAbsender { get; set; } = new AbsenderProfil();   // der frühere EMPFÄNGER der Hinsendung
        public ShipmentEmpfaenger Kunde { get; set; } = new ShipmentEmpfaenger();    // der frühere ABSENDER der Hinsendung
        public string ServiceCode { get; set; } = "";
        /// <summary>
        /// Weight in kilograms, defaulting to 0.5 when no weight is given.
        /// </summary>
        public decimal GewichtKg { get; set; } = 0.5m;
        /// <summary>
        /// The address objects and carrier config are created with the request, so they are never
        /// null unless a caller sets them to null.
        /// </summary>
        public Carrier CarrierKonfig { get; set; } = new Carrier();
    }

    /// <summary>
    /// Outcome of a label request: Erfolg starts false and FehlerMeldung null until a caller fills
    /// them.
    /// </summary>
    public class RetourLabelResult
    {
        public bool Erfolg { get; set; }
        public string FehlerMeldung { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null, so a failed result can be checked with
        /// LabelPdf.Length == 0.
        /// </summary>
        public byte[] LabelPdf { get; set; } = Array.Empty<byte>();
        /// <summary>Portal-Trackingnummer.</summary>
        public string TrackingNummer { get; set; }
        public string CarrierReferenz { get; set; }
    }
}
