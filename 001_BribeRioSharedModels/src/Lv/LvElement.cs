/*
 * Maps one row of the lv_elemente table to an object that tells bound views about every property
 * change. Each column property stores into its backing field and raises PropertyChanged with its
 * own name. Some setters also raise the names of values derived from them. Setting Menge or
 * Einheitspreis recomputes Gesamtbetrag. ElementTyp alone decides the two read-only kind flags,
 * which are left out of JSON so they are not written back as columns.
 */
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Attributes;
using System.ComponentModel;

namespace BribeRio.SharedModels.Lv;

[Table("lv_elemente")]
public class LvElement : BaseModel, INotifyPropertyChanged
{
    private int _id;
    private int _firmaId;
    private int _lvProjektId;
    private int? _parentId;
    private LvElementTyp _elementTyp;
    /// <summary>
    /// Oz and Kurztext start as empty strings rather than null, unlike the optional text columns.
    /// </summary>
    private string _oz = "";
    private string _kurztext = "";
    private string? _langtext;
    private decimal? _menge;
    private string? _mengeneinheit;
    private decimal? _einheitspreis;
    private decimal? _gesamtbetrag;
    private LvPosStatus _posStatus;
    private int _sortOrder;
    private bool _istAktiv = true;
    private string? _farbe;
    private string? _notizen;
    private int? _produktId;
    private int? _dienstleistungId;
    private DateTime _erstelltAm = DateTime.UtcNow;
    private DateTime _geaendertAm = DateTime.UtcNow;
    private Guid _erstelltVon;

    /// <summary>
    /// Declared with new, so it hides any inherited member of that name; every setter below raises
    /// it, and handlers attached through LvElement or INotifyPropertyChanged receive it.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// The false argument keeps Id out of inserts, leaving its value to the database.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

    [Column("firma_id")]
    public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

    [Column("lv_projekt_id")]
    public int LvProjektId { get => _lvProjektId; set { _lvProjektId = value; OnPropertyChanged(nameof(LvProjektId)); } }

    [Column("parent_id")]
    public int? ParentId { get => _parentId; set { _parentId = value; OnPropertyChanged(nameof(ParentId)); } }

    [Column("element_typ")]
    public LvElementTyp ElementTyp
    {
        get => _elementTyp;
        // Both kind flags are computed from ElementTyp, so they are announced here too; without
        // this a bound view would keep showing the old kind.
        set { _elementTyp = value; OnPropertyChanged(nameof(ElementTyp)); OnPropertyChanged(nameof(IstStrukturElement)); OnPropertyChanged(nameof(IstPosition)); }
    }

    [Column("oz")]
    public string Oz { get => _oz; set { _oz = value; OnPropertyChanged(nameof(Oz)); } }

    [Column("kurztext")]
    public string Kurztext { get => _kurztext; set { _kurztext = value; OnPropertyChanged(nameof(Kurztext)); } }

    [Column("langtext")]
    public string? Langtext { get => _langtext; set { _langtext = value; OnPropertyChanged(nameof(Langtext)); } }

    [Column("menge")]
    public decimal? Menge
    {
        get => _menge;
        // Recalculation runs after the Menge notification, so listeners see Menge change before
        // Gesamtbetrag.
        set { _menge = value; OnPropertyChanged(nameof(Menge)); RecalcGesamtbetrag(); }
    }

    [Column("mengeneinheit")]
    public string? Mengeneinheit { get => _mengeneinheit; set { _mengeneinheit = value; OnPropertyChanged(nameof(Mengeneinheit)); } }

    [Column("einheitspreis")]
    public decimal? Einheitspreis
    {
        get => _einheitspreis;
        set { _einheitspreis = value; OnPropertyChanged(nameof(Einheitspreis)); RecalcGesamtbetrag(); }
    }

    /// <summary>
    /// A value set directly here is overwritten by the next change to Menge or Einheitspreis once
    /// both hold values.
    /// </summary>
    [Column("gesamtbetrag")]
    public decimal? Gesamtbetrag { get => _gesamtbetrag; set { _gesamtbetrag = value; OnPropertyChanged(nameof(Gesamtbetrag)); } }

    [Column("pos_status")]
    public LvPosStatus PosStatus { get => _posStatus; set { _posStatus = value; OnPropertyChanged(nameof(PosStatus)); } }

    [Column("sort_order")]
    public int SortOrder { get => _sortOrder; set { _sortOrder = value; OnPropertyChanged(nameof(SortOrder)); } }

    [Column("ist_aktiv")]
    public bool IstAktiv { get => _istAktiv; set { _istAktiv = value; OnPropertyChanged(nameof(IstAktiv)); } }

    [Column("farbe")]
    public string? Farbe { get => _farbe; set { _farbe = value; OnPropertyChanged(nameof(Farbe)); } }

    [Column("notizen")]
    public string? Notizen { get => _notizen; set { _notizen = value; OnPropertyChanged(nameof(Notizen)); } }

    [Column("produkt_id")]
    public int? ProduktId { get => _produktId; set { _produktId = value; OnPropertyChanged(nameof(ProduktId)); } }

    [Column("dienstleistung_id")]
    public int? DienstleistungId { get => _dienstleistungId; set { _dienstleistungId = value; OnPropertyChanged(nameof(DienstleistungId)); } }

    [Column("erstellt_am")]
    public DateTime ErstelltAm { get => _erstelltAm; set { _erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } }

    [Column("geaendert_am")]
    public DateTime GeaendertAm { get => _geaendertAm; set { _geaendertAm = value; OnPropertyChanged(nameof(GeaendertAm)); } }

    [Column("erstellt_von")]
    public Guid ErstelltVon { get => _erstelltVon; set { _erstelltVon = value; OnPropertyChanged(nameof(ErstelltVon)); } }

    /// <summary>
    /// Values ordered before LvElementTyp.Position in the enum count as structure elements, and
    /// Position and everything after it count as positions, so exactly one of the two flags is true
    /// for any value.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IstStrukturElement => ElementTyp < LvElementTyp.Position;
    [Newtonsoft.Json.JsonIgnore]
    public bool IstPosition => ElementTyp >= LvElementTyp.Position;

    /// <summary>
    /// Writes the field rather than going through the Gesamtbetrag setter, then raises the
    /// notification itself. If either input is null, the old total stays but the notification still
    /// fires.
    /// </summary>
    private void RecalcGesamtbetrag()
    {
        // Math.Round without a mode rounds midpoints to even. For example, Menge 2.5 and
        // Einheitspreis 1.01 give 2.525, which is stored as 2.52.
        if (_menge.HasValue && _einheitspreis.HasValue)
            _gesamtbetrag = Math.Round(_menge.Value * _einheitspreis.Value, 2);
        OnPropertyChanged(nameof(Gesamtbetrag));
    }
}
