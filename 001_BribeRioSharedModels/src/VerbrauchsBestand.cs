/*
 * Holds the stock of one article at one storage location and derives availability figures from it
 * and the attached VerbrauchsArtikel. Bestand minus InVerwendung gives Verfuegbar, which feeds
 * shortfall, reorder quantity, range in days and a status text. The derived values are computed on
 * each read, so each stored setter raises PropertyChanged for the derived names that depend on it.
 * Artikel, Lagerort and Verbrauch30Tage are not columns and must be filled by the caller; without
 * an Artikel every threshold counts as 0.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;
using BribeRio.SharedModels;

namespace BribeRio.SharedModels;

[Table("verbrauchsbestaende")]
public class VerbrauchsBestand : BaseModel, INotifyPropertyChanged
{
    private int _id;
    [PrimaryKey("id", false)] public int Id { get => _id; set { _id = value; OnPropertyChanged(); } }

    private int _firmaId;
    [Column("firma_id")] public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(); } }

    private int _verbrauchsArtikelId;
    [Column("verbrauchsartikel_id")] public int VerbrauchsArtikelId { get => _verbrauchsArtikelId; set { _verbrauchsArtikelId = value; OnPropertyChanged(); } }

    private int _lagerortId;
    [Column("lagerort_id")] public int LagerortId { get => _lagerortId; set { _lagerortId = value; OnPropertyChanged(); } }

    private int _bestand;
    /// <summary>
    /// Besides its own name, raises every value derived from Verfuegbar, plus ReichweiteTage.
    /// </summary>
    [Column("bestand")] public int Bestand { get => _bestand; set { _bestand = value; OnPropertyChanged(); OnPropertyChanged(nameof(Verfuegbar)); OnPropertyChanged(nameof(IstUnterMindestbestand)); OnPropertyChanged(nameof(Fehlmenge)); OnPropertyChanged(nameof(IstKritisch)); OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(NachbestellMenge)); OnPropertyChanged(nameof(ReichweiteTage)); } }

    private int _inVerwendung;
    [Column("in_verwendung")] public int InVerwendung { get => _inVerwendung; set { _inVerwendung = value; OnPropertyChanged(); OnPropertyChanged(nameof(Verfuegbar)); OnPropertyChanged(nameof(IstUnterMindestbestand)); OnPropertyChanged(nameof(Fehlmenge)); OnPropertyChanged(nameof(IstKritisch)); OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(NachbestellMenge)); } }

    private int _offenerWareneingang;
    /// <summary>
    /// Only NachbestellMenge reads the open goods receipt, so only that name is raised.
    /// </summary>
    [Column("offener_wareneingang")] public int OffenerWareneingang { get => _offenerWareneingang; set { _offenerWareneingang = value; OnPropertyChanged(); OnPropertyChanged(nameof(NachbestellMenge)); } }

    private DateTime _letztesUpdate;
    [Column("letztes_update")] public DateTime LetztesUpdate { get => _letztesUpdate; set { _letztesUpdate = value; OnPropertyChanged(); } }

    private Guid? _userId;
    [Column("user_id")] public Guid? UserId { get => _userId; set { _userId = value; OnPropertyChanged(); } }

    private VerbrauchsArtikel? _artikel;
    /// <summary>
    /// JsonIgnore keeps the attached article out of serialization; replacing it refreshes every
    /// threshold-based value.
    /// </summary>
    [JsonIgnore] public VerbrauchsArtikel? Artikel { get => _artikel; set { _artikel = value; OnPropertyChanged(); OnPropertyChanged(nameof(IstUnterMindestbestand)); OnPropertyChanged(nameof(Fehlmenge)); OnPropertyChanged(nameof(IstKritisch)); OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(NachbestellMenge)); OnPropertyChanged(nameof(ReichweiteTage)); } }

    private LagerOrt? _lagerort;
    [JsonIgnore] public LagerOrt? Lagerort { get => _lagerort; set { _lagerort = value; OnPropertyChanged(); } }

    /// <summary>
    /// Can go negative: a Bestand of 3 with 5 in use gives -2.
    /// </summary>
    [JsonIgnore]
    public int Verfuegbar => Bestand - InVerwendung;

    /// <summary>
    /// With Mindestbestand 10, Bestand 12 and InVerwendung 5, Verfuegbar is 7, which is below 10,
    /// so the result is true; a minimum of 0 always gives false.
    /// </summary>
    [JsonIgnore]
    public bool IstUnterMindestbestand => (Artikel?.Mindestbestand ?? 0) > 0 && Verfuegbar < (Artikel?.Mindestbestand ?? 0);

    [JsonIgnore]
    public int Fehlmenge
    {
        get
        {
            int min = Artikel?.Mindestbestand ?? 0;
            if (min <= 0) return 0;
            // In the same example the shortfall is 10 - 7 = 3; Math.Max gives 0 once Verfuegbar
            // reaches the minimum.
            return Math.Max(0, min - Verfuegbar);
        }
    }

    [JsonIgnore]
    public bool IstKritisch => IstUnterMindestbestand;

    [JsonIgnore]
    public int NachbestellMenge
    {
        get
        {
            int ziel = Artikel?.Optimalbestand ?? 0;
            if (ziel <= 0) ziel = Artikel?.Mindestbestand ?? 0;
            if (ziel <= 0) return 0;
            // With Optimalbestand 20, Verfuegbar 7 and 5 open in goods receipt, the result is 20 -
            // 7 - 5 = 8; a negative open receipt counts as 0.
            return Math.Max(0, ziel - Verfuegbar - Math.Max(0, OffenerWareneingang));
        }
    }

    [JsonIgnore]
    public int Verbrauch30Tage { get; set; }

    [JsonIgnore]
    public double ReichweiteTage
    {
        get
        {
            // -1 marks that no consumption is known. With Verfuegbar 7 and 14 used in 30 days, the
            // result is 7 / 14 * 30 = 15.0 days.
            if (Verbrauch30Tage <= 0) return -1;
            return Math.Round((double)Verfuegbar / Verbrauch30Tage * 30.0, 1);
        }
    }

    [JsonIgnore]
    public string StatusText
    {
        get
        {
            // Checked first, so stock of zero or less shows "NICHT VERFÜGBAR" even when it is also
            // under the minimum.
            if (Verfuegbar <= 0) return "NICHT VERFÜGBAR";
            if (IstKritisch) return "KRITISCH";
            return "OK";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
