using System;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Entity für retour_shipments — Retoure durchläuft den gleichen Erstell-Prozess
/// wie ein Shipment und bekommt ebenfalls ein Versand-Etikett (Carrier-Connector
/// des Lagerkunden, z.B. DHL-Label für DPD-Lagerkunden).
/// Verweist optional auf das Original-Shipment (z.B. wenn unterwegs per
/// Connector-Storno nichts mehr abgeholt wird, Kunde rein physisch zurückschickt).
/// </summary>
[Table("retour_shipments")]
public class RetourShipment : VersandBaseModel
{
    /// <summary>
    /// Backing fields exist so every setter can raise OnPropertyChanged; setters raise it even when
    /// the new value equals the old one.
    /// </summary>
    private int _id;
    private int _firmaId;
    /// <summary>
    /// Nullable because a return may exist without any original shipment.
    /// </summary>
    private int? _originalShipmentId;
    private string _retourNr = "";
    private int _status;
    private string _empfaengerName = "";
    private string _empfaengerStrasse = "";
    private string _empfaengerPlz = "";
    private string _empfaengerOrt = "";
    /// <summary>
    /// Recipient country defaults to "DE" when nothing else is set.
    /// </summary>
    private string _empfaengerLandCode = "DE";
    private string? _trackingNummer;
    private byte[]? _labelPdfBytes;
    private string? _labelPdfPfad;
    private string? _retourGrund;
    private int? _carrierId;
    /// <summary>
    /// A new object starts with the current UTC time, so ErstelltAmLokal shows it converted to the
    /// user's local time at once.
    /// </summary>
    private DateTime _erstelltAm = DateTime.UtcNow;
    private DateTime? _eingegangenAm;
    private byte[]? _qrCodePng;
    private string? _qrLink;
    private DateTime? _qrGueltigBis;
    private string? _labelZpl;
    private string? _internationaleSendungsnummer;

    [PrimaryKey("id", false)]
    public int Id
    {
        get => _id;
        set { _id = value; OnPropertyChanged(nameof(Id)); }
    }

    /// <summary>Firma, die den Retouren-Vorgang anlegt</summary>
    [Column("firma_id")]
    public int FirmaId
    {
        get => _firmaId;
        set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); }
    }

    /// <summary>Optional: Bezug zur Original-Sendung (Nachverfolgung, Storno-Notiz)</summary>
    [Column("original_shipment_id")]
    public int? OriginalShipmentId
    {
        get => _originalShipmentId;
        set { _originalShipmentId = value; OnPropertyChanged(nameof(OriginalShipmentId)); }
    }

    /// <summary>Anzeige-Nummer innerhalb der Firma</summary>
    [Column("retour_nr")]
    public string RetourNr
    {
        get => _retourNr;
        set { _retourNr = value; OnPropertyChanged(nameof(RetourNr)); }
    }

    /// <summary>Roher Status-Wert – siehe RetourStatus-Enum</summary>
    [Column("status")]
    public int Status
    {
        get => _status;
        // RetourStatusEnum has no field of its own and reads Status, so its change is raised here
        // too; bindings to either property see the update.
        set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(RetourStatusEnum)); }
    }

    /// <summary>
    /// Excluded from Newtonsoft serialisation, so only the integer Status is written as a column.
    /// </summary>
    [JsonIgnore]
    public RetourStatus RetourStatusEnum
    {
        // The cast does not check the value: an int with no matching RetourStatus member yields an
        // undefined enum value, not an exception.
        get => (RetourStatus)Status;
        set => Status = (int)value;
    }

    [Column("empfaenger_name")]
    public string EmpfaengerName
    {
        get => _empfaengerName;
        set { _empfaengerName = value; OnPropertyChanged(nameof(EmpfaengerName)); }
    }

    [Column("empfaenger_strasse")]
    public string EmpfaengerStrasse
    {
        get => _empfaengerStrasse;
        set { _empfaengerStrasse = value; OnPropertyChanged(nameof(EmpfaengerStrasse)); }
    }

    [Column("empfaenger_plz")]
    public string EmpfaengerPlz
    {
        get => _empfaengerPlz;
        set { _empfaengerPlz = value; OnPropertyChanged(nameof(EmpfaengerPlz)); }
    }

    [Column("empfaenger_ort")]
    public string EmpfaengerOrt
    {
        get => _empfaengerOrt;
        set { _empfaengerOrt = value; OnPropertyChanged(nameof(EmpfaengerOrt)); }
    }

    [Column("empfaenger_land_code")]
    public string EmpfaengerLandCode
    {
        get => _empfaengerLandCode;
        set { _empfaengerLandCode = value; OnPropertyChanged(nameof(EmpfaengerLandCode)); }
    }

    /// <summary>
    /// Tracking-Nummer vom Carrier-Connector (z.B. DHL-Label-Tracking-Nr).
    /// Null solange das Label noch nicht erstellt ist.
    /// </summary>
    [Column("tracking_nummer")]
    public string? TrackingNummer
    {
        get => _trackingNummer;
        set { _trackingNummer = value; OnPropertyChanged(nameof(TrackingNummer)); }
    }

    /// <summary>Carrier-Label direkt in der Datenbank (PDF bytes)</summary>
    [Column("label_pdf_bytes")]
    public byte[]? LabelPdfBytes
    {
        // LabelPdfBytes and LabelPdfPfad are independent; both may be set or both null, and this
        // model does not choose between them.
        get => _labelPdfBytes;
        set { _labelPdfBytes = value; OnPropertyChanged(nameof(LabelPdfBytes)); }
    }

    /// <summary>Alternativ: Pfad zum lokal gespeicherten Label-PDF</summary>
    [Column("label_pdf_pfad")]
    public string? LabelPdfPfad
    {
        get => _labelPdfPfad;
        set { _labelPdfPfad = value; OnPropertyChanged(nameof(LabelPdfPfad)); }
    }

    [Column("retour_grund")]
    public string? RetourGrund
    {
        get => _retourGrund;
        set { _retourGrund = value; OnPropertyChanged(nameof(RetourGrund)); }
    }

    /// <summary>Carrier (z.B. DHL) wenn ein Carrier-Label erstellt wurde</summary>
    [Column("carrier_id")]
    public int? CarrierId
    {
        get => _carrierId;
        set { _carrierId = value; OnPropertyChanged(nameof(CarrierId)); }
    }

    [Column("erstellt_am")]
    public DateTime ErstelltAm
    {
        get => _erstelltAm;
        // ErstelltAmLokal is computed and raises nothing itself, so its change is raised here.
        // Lokal treats Unspecified and Utc alike: a value read as 12:00 Unspecified is taken as
        // 12:00 UTC and shown as 14:00 in a UTC+2 zone; a Local value is returned unchanged, so it
        // is never shifted twice.
        set { _erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); OnPropertyChanged(nameof(ErstelltAmLokal)); }
    }

    /// <summary>Wann das Retouren-Paket (oder Teile) wieder angekommen ist</summary>
    [Column("eingegangen_am")]
    public DateTime? EingegangenAm
    {
        get => _eingegangenAm;
        // Same for EingegangenAmLokal, which stays null while EingegangenAm is null.
        set { _eingegangenAm = value; OnPropertyChanged(nameof(EingegangenAm)); OnPropertyChanged(nameof(EingegangenAmLokal)); }
    }

    /// <summary>
    /// <see cref="ErstelltAm"/> in der Ortszeit des Anwenders angezeigt
    /// (siehe <see cref="Lokal"/>).
    /// </summary>
    [JsonIgnore]
    public DateTime ErstelltAmLokal => Lokal(ErstelltAm);

    /// <summary>
    /// <see cref="EingegangenAm"/> in der Ortszeit des Anwenders angezeigt –
    /// oder <c>null</c>, wenn die Retoure noch nicht eingegangen ist.
    /// </summary>
    [JsonIgnore]
    public DateTime? EingegangenAmLokal =>
        EingegangenAm is { } wert ? Lokal(wert) : null;

    /// <summary>
    /// Liest einen Zeitstempel in Ortszeit.
    /// Ein als <see cref="DateTimeKind.Utc"/> oder
    /// <see cref="DateTimeKind.Unspecified"/> gelesener Wert wird als UTC
    /// behandelt (Supabase liefert PostgreSQL-<c>timestamp</c>-Werte dem
    /// .NET-Client nicht mit Zeitzonenmarkierung aus); ein bereits
    /// markierter lokaler Wert bleibt, wie er ist.
    /// </summary>
    private static DateTime Lokal(DateTime wert) =>
        wert.Kind == DateTimeKind.Local
            ? wert
            : DateTime.SpecifyKind(wert, DateTimeKind.Utc).ToLocalTime();

    /// <summary>
    /// PNG-Bytes des rueckscanbaren Retouren-QR-Codes (aus dem
    /// Carrier-Etikettenrohling ausgekoppelt: DHL liefert ihn allein fuer
    /// den Return-Kanal der Ruecksendung, nicht im Hinweg-Etikett).
    /// Null solange der Upload die Spalte noch nicht kennt.
    /// </summary>
    [Column("qr_code_png", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public byte[]? QrCodePng
    {
        // Marked ignoreOnInsert and ignoreOnUpdate, so setting this property never writes the
        // column through this model; it only receives values when rows are read. QrLink,
        // QrGueltigBis, LabelZpl and InternationaleSendungsnummer behave the same way.
        get => _qrCodePng;
        set { _qrCodePng = value; OnPropertyChanged(nameof(QrCodePng)); }
    }

    /// <summary>
    /// Retouren-Link hinter dem QR-Code — Rohrahmen fuer den QR-Druck alter
    /// Auftraege. Null, solange noch nicht bekannt.
    /// </summary>
    [Column("qr_link", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public string? QrLink
    {
        get => _qrLink;
        set { _qrLink = value; OnPropertyChanged(nameof(QrLink)); }
    }

    /// <summary>
    /// Gueltig-bis des Retouren-QR-Codes: DHL startet die Codegenerierung
    /// erst am Tag nach dem Auftragsdatum, der erste Scan ist zudem an das
    /// Ablieferungslimit gebunden. Null, solange noch nicht bekannt.
    /// </summary>
    [Column("qr_gueltig_bis", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public DateTime? QrGueltigBis
    {
        get => _qrGueltigBis;
        set { _qrGueltigBis = value; OnPropertyChanged(nameof(QrGueltigBis)); }
    }

    /// <summary>
    /// ZPL-Rohling des DHL-Labels als Text — erlaubt den späteren Re-Druck
    /// ohne Carrier-Abruf, ausschließlich auf ZPL-fähigen Druckern
    /// (Label-Management). UPS liefert kein ZPL; feste Spalte,
    /// befüllt bei Bedarf.
    /// </summary>
    [Column("label_zpl", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public string? LabelZpl
    {
        get => _labelZpl;
        set { _labelZpl = value; OnPropertyChanged(nameof(LabelZpl)); }
    }

    /// <summary>
    /// Globaler Carrier-Schlüssel (DHL: INT-PIECE-ID), getrennt von der
    /// langen Inlands-Sendungsnummer (<see cref="TrackingNummer"/>).
    /// </summary>
    [Column("internationale_sendungsnummer", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public string? InternationaleSendungsnummer
    {
        get => _internationaleSendungsnummer;
        set { _internationaleSendungsnummer = value; OnPropertyChanged(nameof(InternationaleSendungsnummer)); }
    }
}
