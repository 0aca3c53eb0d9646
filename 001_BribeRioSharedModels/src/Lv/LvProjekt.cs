/*
 * Maps one row of the lv_projekte table to an object that raises PropertyChanged from every column
 * setter. StatusBezeichnung turns the integer Status into a German label, and the Status setter
 * announces both names so a bound label follows the number. New instances default to EUR, MwstSatz
 * 19.00, active, and creation and change times taken in UTC at construction.
 */
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Attributes;
using System.ComponentModel;

namespace BribeRio.SharedModels.Lv;

[Table("lv_projekte")]
public class LvProjekt : BaseModel, INotifyPropertyChanged
{
    private int _id;
    private int _firmaId;
    private Guid _erstelltVon;
    private string _titel = "";
    private string? _beschreibung;
    private string? _projektnummer;
    private string? _ort;
    private string? _bauherr;
    private string? _planer;
    /// <summary>
    /// Plain int rather than an enum; only 0 to 5 have a label in StatusBezeichnung.
    /// </summary>
    private int _status;
    private string _waehrung = "EUR";
    private decimal _mwstSatz = 19.00m;
    private string? _gewerk;
    private string? _notizen;
    private DateTime _erstelltAm = DateTime.UtcNow;
    private DateTime _geaendertAm = DateTime.UtcNow;
    /// <summary>
    /// Starts true, so a newly created project counts as active until it is set otherwise.
    /// </summary>
    private bool _istAktiv = true;

    /// <summary>
    /// Declared with new like on the other models; each setter raises it with its property's name.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Key column id; with false as the second argument it is left out of inserts.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

    [Column("firma_id")]
    public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

    [Column("erstellt_von")]
    public Guid ErstelltVon { get => _erstelltVon; set { _erstelltVon = value; OnPropertyChanged(nameof(ErstelltVon)); } }

    [Column("titel")]
    public string Titel { get => _titel; set { _titel = value; OnPropertyChanged(nameof(Titel)); } }

    [Column("beschreibung")]
    public string? Beschreibung { get => _beschreibung; set { _beschreibung = value; OnPropertyChanged(nameof(Beschreibung)); } }

    [Column("projektnummer")]
    public string? Projektnummer { get => _projektnummer; set { _projektnummer = value; OnPropertyChanged(nameof(Projektnummer)); } }

    [Column("ort")]
    public string? Ort { get => _ort; set { _ort = value; OnPropertyChanged(nameof(Ort)); } }

    [Column("bauherr")]
    public string? Bauherr { get => _bauherr; set { _bauherr = value; OnPropertyChanged(nameof(Bauherr)); } }

    [Column("planer")]
    public string? Planer { get => _planer; set { _planer = value; OnPropertyChanged(nameof(Planer)); } }

    /// <summary>
    /// StatusBezeichnung has no setter of its own, so it is announced here whenever Status changes.
    /// </summary>
    [Column("status")]
    public int Status { get => _status; set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(StatusBezeichnung)); } }

    [Column("waehrung")]
    public string Waehrung { get => _waehrung; set { _waehrung = value; OnPropertyChanged(nameof(Waehrung)); } }

    [Column("mwst_satz")]
    public decimal MwstSatz { get => _mwstSatz; set { _mwstSatz = value; OnPropertyChanged(nameof(MwstSatz)); } }

    [Column("gewerk")]
    public string? Gewerk { get => _gewerk; set { _gewerk = value; OnPropertyChanged(nameof(Gewerk)); } }

    [Column("notizen")]
    public string? Notizen { get => _notizen; set { _notizen = value; OnPropertyChanged(nameof(Notizen)); } }

    [Column("erstellt_am")]
    public DateTime ErstelltAm { get => _erstelltAm; set { _erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } }

    [Column("geaendert_am")]
    public DateTime GeaendertAm { get => _geaendertAm; set { _geaendertAm = value; OnPropertyChanged(nameof(GeaendertAm)); } }

    [Column("ist_aktiv")]
    public bool IstAktiv { get => _istAktiv; set { _istAktiv = value; OnPropertyChanged(nameof(IstAktiv)); } }

    /// <summary>
    /// Excluded from JSON, so it is never sent as a column. Status 3 gives "Vergeben", and any
    /// value outside 0 to 5, such as 7 or -1, gives "Unbekannt".
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public string StatusBezeichnung => Status switch
    {
        0 => "Entwurf",
        1 => "Aktiv",
        2 => "Ausgeschrieben",
        3 => "Vergeben",
        4 => "Abgeschlossen",
        5 => "Archiviert",
        _ => "Unbekannt"
    };
}
