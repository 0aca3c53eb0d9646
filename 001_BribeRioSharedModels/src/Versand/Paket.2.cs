/*
 * Maps one row of the `pakete` table through the Supabase Postgrest attributes. Every persisted
 * property keeps its value in a private field, and its setter calls OnPropertyChanged so bound
 * views refresh. Status is stored as a plain int, with PaketStatusEnum as a typed view over it.
 * Properties marked JsonIgnore are not serialized: the positions collection and the values derived
 * on read (girth text, label presence, missing-weight flag).
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using System;
using System.Collections.ObjectModel;
using Supabase.Postgrest.Attributes;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Ein Paket einer Lieferung. Eine Lieferung kann mehrere Pakete haben.
/// Jedes Paket hat eigenes Label und eigene Sendungsnummer.
/// 
/// Gespeichert wird in der Tabelle `pakete`.
/// </summary>
[Table("pakete")]
public class Paket : VersandBaseModel
{
    /// <summary>
    /// The false argument in PrimaryKey keeps Id out of inserts, so the database assigns it.
    /// </summary>
    private int _id;
    [PrimaryKey("id", false)]
    public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

    private int _shipmentId;
    [Column("shipment_id")]
    public int ShipmentId { get => _shipmentId; set { _shipmentId = value; OnPropertyChanged(nameof(ShipmentId)); } }

    private int _paketNr;
    /// <summary>Laufende Paketnummer innerhalb der Lieferung.</summary>
    [Column("paket_nr")]
    public int PaketNr { get => _paketNr; set { _paketNr = value; OnPropertyChanged(nameof(PaketNr)); } }

    private int? _verpackungsvorlageId;
    [Column("verpackungsvorlage_id")]
    public int? VerpackungsvorlageId { get => _verpackungsvorlageId; set { _verpackungsvorlageId = value; OnPropertyChanged(nameof(VerpackungsvorlageId)); } }

    private decimal? _gewichtKg;
    /// <summary>
    /// The setter also raises GewichtFehlt because that flag is computed from this value. Without
    /// it, a bound view would keep showing a stale missing-weight state.
    /// </summary>
    [Column("gewicht_kg")]
    public decimal? GewichtKg { get => _gewichtKg; set { _gewichtKg = value; OnPropertyChanged(nameof(GewichtKg)); OnPropertyChanged(nameof(GewichtFehlt)); } }

    private decimal? _laengeCm;
    [Column("laenge_cm")]
    public decimal? LaengeCm { get => _laengeCm; set { _laengeCm = value; OnPropertyChanged(nameof(LaengeCm)); } }

    private decimal? _breiteCm;
    [Column("breite_cm")]
    public decimal? BreiteCm { get => _breiteCm; set { _breiteCm = value; OnPropertyChanged(nameof(BreiteCm)); } }

    private decimal? _hoeheCm;
    [Column("hoehe_cm")]
    public decimal? HoeheCm { get => _hoeheCm; set { _hoeheCm = value; OnPropertyChanged(nameof(HoeheCm)); } }

    private string? _trackingNummer;
    [Column("tracking_nummer")]
    public string? TrackingNummer { get => _trackingNummer; set { _trackingNummer = value; OnPropertyChanged(nameof(TrackingNummer)); } }

    private string? _trackingUrl;
    [Column("tracking_url")]
    public string? TrackingUrl { get => _trackingUrl; set { _trackingUrl = value; OnPropertyChanged(nameof(TrackingUrl)); } }

    private string? _labelPdfPfad;
    [Column("label_pdf_pfad")]
    public string? LabelPdfPfad { get => _labelPdfPfad; set { _labelPdfPfad = value; OnPropertyChanged(nameof(LabelPdfPfad)); } }

    private DateTime? _labelErstelltAm;
    [Column("label_erstellt_am")]
    public DateTime? LabelErstelltAm { get => _labelErstelltAm; set { _labelErstelltAm = value; OnPropertyChanged(nameof(LabelErstelltAm)); } }

    private bool _labelStorniert;
    [Column("label_storniert")]
    public bool LabelStorniert { get => _labelStorniert; set { _labelStorniert = value; OnPropertyChanged(nameof(LabelStorniert)); } }

    private DateTime? _labelStorniertAm;
    [Column("label_storniert_am")]
    public DateTime? LabelStorniertAm { get => _labelStorniertAm; set { _labelStorniertAm = value; OnPropertyChanged(nameof(LabelStorniertAm)); } }

    private string? _labelStorniertGrund;
    [Column("label_storniert_grund")]
    public string? LabelStorniertGrund { get => _labelStorniertGrund; set { _labelStorniertGrund = value; OnPropertyChanged(nameof(LabelStorniertGrund)); } }

    /// <summary>
    /// The setter also announces PaketStatusEnum, since that property reads this field.
    /// </summary>
    private int _status;
    /// <summary>Wert des Enums <see cref="PaketStatus"/>.</summary>
    [Column("status")]
    public int Status { get => _status; set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(PaketStatusEnum)); } }

    /// <summary>
    /// A plain cast in both directions with no range check, so an int with no matching PaketStatus
    /// member comes back unchanged as an undefined enum value. Setting the enum goes through
    /// Status, so both notifications fire.
    /// </summary>
    [JsonIgnore]
    public PaketStatus PaketStatusEnum { get => (PaketStatus)Status; set => Status = (int)value; }

    private bool _istRetourenlabel;
    [Column("ist_retourenlabel")]
    public bool IstRetourenlabel { get => _istRetourenlabel; set { _istRetourenlabel = value; OnPropertyChanged(nameof(IstRetourenlabel)); } }

    private string? _carrierReferenz;
    [Column("carrier_referenz")]
    public string? CarrierReferenz { get => _carrierReferenz; set { _carrierReferenz = value; OnPropertyChanged(nameof(CarrierReferenz)); } }

    /// <summary>
    /// Starts as an empty collection, so a freshly created Paket never returns null here.
    /// </summary>
    private ObservableCollection<PaketPosition> _positionen = new();
    [JsonIgnore]
    public ObservableCollection<PaketPosition> Positionen { get => _positionen; set { _positionen = value; OnPropertyChanged(nameof(Positionen)); } }

    /// <summary>Gurtmaß des Pakets.</summary>
    [JsonIgnore]
    public string GurtmassCm
    {
        get
        {
            // If any one of the three dimensions is missing, the result is the dash placeholder,
            // not a partial figure.
            if (!LaengeCm.HasValue || !BreiteCm.HasValue || !HoeheCm.HasValue) return "–";
            // Girth is length plus twice the sum of width and height. For example, 60, 30 and 20
            // cm give 60 + 2 × 50 = 160.
            var gurt = LaengeCm.Value + 2 * (BreiteCm.Value + HoeheCm.Value);
            // N0 formats with no decimal places in the current culture, so 160.4 is shown as "160
            // cm".
            return $"{gurt:N0} cm";
        }
    }

    /// <summary>
    /// A label counts only if there is a non-empty tracking number and the label is not cancelled.
    /// A cancelled label that still has its tracking number yields false.
    /// </summary>
    [JsonIgnore]
    public bool HatLabel => !string.IsNullOrEmpty(TrackingNummer) && !LabelStorniert;

    /// <summary>
    /// True for a null weight and also for zero or negative values, so an entered 0 still counts as
    /// missing.
    /// </summary>
    [JsonIgnore]
    public bool GewichtFehlt => !GewichtKg.HasValue || GewichtKg.Value <= 0;
}
