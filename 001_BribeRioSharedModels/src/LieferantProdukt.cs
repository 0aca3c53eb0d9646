/*
 * Links one supplier to one product it can deliver as a row of LieferantProdukte and carries the
 * purchase terms for that pair. LieferantId and ProduktId are plain integer keys. The readable
 * ProduktName and LieferantName sit beside them as JSON-ignored display fields that something
 * outside this class must fill. Every setter raises PropertyChanged with the property's name,
 * whether or not the value changed.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;

namespace BribeRio.SharedModels;

/// <summary>
/// Zuordnung: welcher Lieferant kann welches Produkt liefern.
/// </summary>
[Table("LieferantProdukte")]
public class LieferantProdukt : BaseModel, INotifyPropertyChanged
{
    /// <summary>
    /// The keys default to 0. Because Id is flagged as not inserted (PrimaryKey second argument
    /// false), the database assigns it on insert.
    /// </summary>
    private int _id;
    private int _firmaId;
    private int _lieferantId;
    private int _produktId;
    private string _lieferantenArtikelNr = "";
    private string _herstellerArtikelNr = "";
    /// <summary>
    /// Money amounts use decimal, so prices such as 12.34 stay exact with no binary rounding. The
    /// currency defaults to "EUR" and is a free string that nothing here checks.
    /// </summary>
    private decimal _ekPreisNetto;
    private string _waehrung = "EUR";
    /// <summary>
    /// This is a decimal rather than an int, so fractional minimum quantities such as 2.5 fit.
    /// </summary>
    private decimal _mindestabnahme;
    private string _verpackungseinheit = "";
    private int _lieferzeitTage;
    private bool _istStandardLieferant;
    private decimal _letzterEkPreis;
    /// <summary>
    /// Nullable, so a pairing that was never ordered has no date rather than DateTime.MinValue.
    /// </summary>
    private DateTime? _letzteBestellungAm;
    private string _notiz = "";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Public, so code outside the class can raise notifications; it takes an explicit name, which
    /// every setter passes with nameof.
    /// </summary>
    public void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    [PrimaryKey("Id", false)]
    public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }
    [Column("firma_id")]
    public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }
    [Column("LieferantId")]
    public int LieferantId { get => _lieferantId; set { _lieferantId = value; OnPropertyChanged(nameof(LieferantId)); } }
    [Column("ProduktId")]
    public int ProduktId { get => _produktId; set { _produktId = value; OnPropertyChanged(nameof(ProduktId)); } }
    [Column("LieferantenArtikelNr")]
    public string LieferantenArtikelNr { get => _lieferantenArtikelNr; set { _lieferantenArtikelNr = value; OnPropertyChanged(nameof(LieferantenArtikelNr)); } }
    [Column("HerstellerArtikelNr")]
    public string HerstellerArtikelNr { get => _herstellerArtikelNr; set { _herstellerArtikelNr = value; OnPropertyChanged(nameof(HerstellerArtikelNr)); } }
    [Column("EkPreisNetto")]
    public decimal EkPreisNetto { get => _ekPreisNetto; set { _ekPreisNetto = value; OnPropertyChanged(nameof(EkPreisNetto)); } }
    [Column("Waehrung")]
    public string Waehrung { get => _waehrung; set { _waehrung = value; OnPropertyChanged(nameof(Waehrung)); } }
    [Column("Mindestabnahme")]
    public decimal Mindestabnahme { get => _mindestabnahme; set { _mindestabnahme = value; OnPropertyChanged(nameof(Mindestabnahme)); } }
    [Column("Verpackungseinheit")]
    public string Verpackungseinheit { get => _verpackungseinheit; set { _verpackungseinheit = value; OnPropertyChanged(nameof(Verpackungseinheit)); } }
    [Column("LieferzeitTage")]
    public int LieferzeitTage { get => _lieferzeitTage; set { _lieferzeitTage = value; OnPropertyChanged(nameof(LieferzeitTage)); } }
    [Column("IstStandardLieferant")]
    public bool IstStandardLieferant { get => _istStandardLieferant; set { _istStandardLieferant = value; OnPropertyChanged(nameof(IstStandardLieferant)); } }
    [Column("LetzterEkPreis")]
    public decimal LetzterEkPreis { get => _letzterEkPreis; set { _letzterEkPreis = value; OnPropertyChanged(nameof(LetzterEkPreis)); } }
    [Column("LetzteBestellungAm")]
    public DateTime? LetzteBestellungAm { get => _letzteBestellungAm; set { _letzteBestellungAm = value; OnPropertyChanged(nameof(LetzteBestellungAm)); } }
    [Column("Notiz")]
    public string Notiz { get => _notiz; set { _notiz = value; OnPropertyChanged(nameof(Notiz)); } }

    // Display-Felder (nicht in der DB, aber für UI)
    private string _produktName = "";
    /// <summary>
    /// Display-only state: JsonIgnore below keeps these out of serialized rows. They never reach
    /// the table and keep their empty defaults when a row is loaded.
    /// </summary>
    private string _lieferantName = "";

    [JsonIgnore]
    public string ProduktName { get => _produktName; set { _produktName = value; OnPropertyChanged(nameof(ProduktName)); } }
    [JsonIgnore]
    public string LieferantName { get => _lieferantName; set { _lieferantName = value; OnPropertyChanged(nameof(LieferantName)); } }
}
