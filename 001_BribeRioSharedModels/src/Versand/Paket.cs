/*
 * Maps one row of the pakete table to an object whose column-backed setters store the value and
 * then call the base class's OnPropertyChanged with the property's name. Setters whose value feeds
 * a computed property also notify that property by name, because computed properties have no
 * backing field and raise nothing themselves. Members marked JsonIgnore stay out of the serialized
 * JSON and exist only in memory: the enum view of Status, the position list, the girth text and
 * the label and weight flags.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;

namespace BribeRio.SharedModels.Versand;

[Table("pakete")]
public class Paket : VersandBaseModel
{
    private int _id;
    /// <summary>
    /// With false as the second argument, the Postgrest attribute leaves id out of inserts, so the
    /// database must assign it.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

    private int _shipmentId;
    [Column("shipment_id")]
    public int ShipmentId { get => _shipmentId; set { _shipmentId = value; OnPropertyChanged(nameof(ShipmentId)); } }

    private int _paketNr;
    [Column("paket_nr")]
    public int PaketNr { get => _paketNr; set { _paketNr = value; OnPropertyChanged(nameof(PaketNr)); } }

    private int? _verpackungsvorlageId;
    [Column("verpackungsvorlage_id")]
    public int? VerpackungsvorlageId { get => _verpackungsvorlageId; set { _verpackungsvorlageId = value; OnPropertyChanged(nameof(VerpackungsvorlageId)); } }

    /// <summary>
    /// The GewichtKg setter also notifies GewichtFehlt, which is computed from this value.
    /// </summary>
    private decimal? _gewichtKg;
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

    private int _status;
    [Column("status")]
    public int Status
    {
        get => _status;
        // Also notifies PaketStatusEnum, which only casts this integer and has no field of its
        // own.
        set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(PaketStatusEnum)); }
    }

    [JsonIgnore]
    public PaketStatus PaketStatusEnum
    {
        // Any integer casts, even one with no named PaketStatus member. The setter writes through
        // Status, so both notifications fire.
        get => (PaketStatus)Status;
        set => Status = (int)value;
    }

    private bool _istRetourenlabel;
    [Column("ist_retourenlabel")]
    public bool IstRetourenlabel { get => _istRetourenlabel; set { _istRetourenlabel = value; OnPropertyChanged(nameof(IstRetourenlabel)); } }

    private string? _carrierReferenz;
    [Column("carrier_referenz")]
    public string? CarrierReferenz { get => _carrierReferenz; set { _carrierReferenz = value; OnPropertyChanged(nameof(CarrierReferenz)); } }

    /// <summary>
    /// Starts as an empty collection, so a new Paket never has null positions.
    /// </summary>
    private ObservableCollection<PaketPosition> _positionen = new();
    [JsonIgnore]
    public ObservableCollection<PaketPosition> Positionen { get => _positionen; set { _positionen = value; OnPropertyChanged(nameof(Positionen)); } }

    [JsonIgnore]
    public string GurtmassCm
    {
        get
        {
            // Returns a dash unless all three edges are known.
            if (!LaengeCm.HasValue || !BreiteCm.HasValue || !HoeheCm.HasValue) return "–";
            // Girth is length plus twice the sum of width and height. For example, edges of 60, 30
            // and 20 cm give 60 + 2 × 50 = 160.
            var gurt = LaengeCm.Value + 2 * (BreiteCm.Value + HoeheCm.Value);
            // N0 rounds to whole centimetres and uses the current culture's group separator, so
            // 1234.6 shows as "1,235 cm" under en-US.
            return $"{gurt:N0} cm";
        }
    }

    /// <summary>
    /// A cancelled label makes this false even while TrackingNummer is still filled.
    /// </summary>
    [JsonIgnore]
    public bool HatLabel => !string.IsNullOrEmpty(TrackingNummer) && !LabelStorniert;

    /// <summary>
    /// Null, zero and negative weights all count as missing.
    /// </summary>
    [JsonIgnore]
    public bool GewichtFehlt => !GewichtKg.HasValue || GewichtKg.Value <= 0;
}
