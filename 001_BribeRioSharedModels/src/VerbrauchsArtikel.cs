/*
 * Maps a row of the "verbrauchsartikel" table to a bindable object. Each setter stores the value
 * and raises PropertyChanged with its own property name, even when the value is unchanged. New
 * instances start with unit "Stk.", active, counted for consumption and inventory, and empty
 * strings rather than null. The stock thresholds held here are read by VerbrauchsBestand to work
 * out shortfall and reorder quantity.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

[Table("verbrauchsartikel")]
public class VerbrauchsArtikel : BaseModel, INotifyPropertyChanged
{
    private int _id;
    /// <summary>
    /// The false flag on PrimaryKey keeps Id out of inserts, so the database assigns it.
    /// </summary>
    [PrimaryKey("id", false)] public int Id { get => _id; set { _id = value; OnPropertyChanged(); } }

    private int _firmaId;
    [Column("firma_id")] public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(); } }

    private string _name = "";
    [Column("name")] public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }

    private string _artikelNummer = "";
    [Column("artikel_nummer")] public string ArtikelNummer { get => _artikelNummer; set { _artikelNummer = value; OnPropertyChanged(); } }

    private string _kategorie = "";
    [Column("kategorie")] public string Kategorie { get => _kategorie; set { _kategorie = value; OnPropertyChanged(); } }

    private string _einheit = "Stk.";
    [Column("einheit")] public string Einheit { get => _einheit; set { _einheit = value; OnPropertyChanged(); } }

    private string _barcode = "";
    [Column("barcode")] public string Barcode { get => _barcode; set { _barcode = value; OnPropertyChanged(); } }

    private string _qrCode = "";
    [Column("qr_code")] public string QRCode { get => _qrCode; set { _qrCode = value; OnPropertyChanged(); } }

    private bool _aktiv = true;
    [Column("aktiv")] public bool Aktiv { get => _aktiv; set { _aktiv = value; OnPropertyChanged(); } }

    private string _notizen = "";
    [Column("notizen")] public string Notizen { get => _notizen; set { _notizen = value; OnPropertyChanged(); } }

    private int? _standardLieferantId;
    /// <summary>
    /// Nullable, so an article may have no default supplier; StandardLieferantName is its own
    /// column and this class does not keep it in step with the id.
    /// </summary>
    [Column("standard_lieferant_id")] public int? StandardLieferantId { get => _standardLieferantId; set { _standardLieferantId = value; OnPropertyChanged(); } }

    private string _standardLieferantName = "";
    [Column("standard_lieferant_name")] public string StandardLieferantName { get => _standardLieferantName; set { _standardLieferantName = value; OnPropertyChanged(); } }

    private int _mindestbestand;
    /// <summary>
    /// A value of 0 or less means no minimum to VerbrauchsBestand: IstUnterMindestbestand is then
    /// false and Fehlmenge is 0.
    /// </summary>
    [Column("mindestbestand")] public int Mindestbestand { get => _mindestbestand; set { _mindestbestand = value; OnPropertyChanged(); } }

    private int _optimalbestand;
    /// <summary>
    /// VerbrauchsBestand.NachbestellMenge uses this as its reorder target and falls back to
    /// Mindestbestand when it is 0 or less.
    /// </summary>
    [Column("optimalbestand")] public int Optimalbestand { get => _optimalbestand; set { _optimalbestand = value; OnPropertyChanged(); } }

    private int _maximalbestand;
    [Column("maximalbestand")] public int Maximalbestand { get => _maximalbestand; set { _maximalbestand = value; OnPropertyChanged(); } }

    private bool _verbrauchsrelevant = true;
    [Column("verbrauchsrelevant")] public bool Verbrauchsrelevant { get => _verbrauchsrelevant; set { _verbrauchsrelevant = value; OnPropertyChanged(); } }

    private bool _inventurrelevant = true;
    [Column("inventurrelevant")] public bool Inventurrelevant { get => _inventurrelevant; set { _inventurrelevant = value; OnPropertyChanged(); } }

    private decimal _letzterEinkaufspreis;
    [Column("letzter_einkaufspreis")] public decimal LetzterEinkaufspreis { get => _letzterEinkaufspreis; set { _letzterEinkaufspreis = value; OnPropertyChanged(); } }

    private string _bildUrl = "";
    [Column("bild_url")] public string BildUrl { get => _bildUrl; set { _bildUrl = value; OnPropertyChanged(); } }

    private Guid? _userId;
    [Column("user_id")] public Guid? UserId { get => _userId; set { _userId = value; OnPropertyChanged(); } }

    private DateTime _erstelldatum;
    /// <summary>
    /// Non-nullable, so a new instance holds DateTime.MinValue here and in Aenderungsdatum until
    /// they are set.
    /// </summary>
    [Column("erstelldatum")] public DateTime Erstelldatum { get => _erstelldatum; set { _erstelldatum = value; OnPropertyChanged(); } }

    private DateTime _aenderungsdatum;
    [Column("aenderungsdatum")] public DateTime Aenderungsdatum { get => _aenderungsdatum; set { _aenderungsdatum = value; OnPropertyChanged(); } }



    /// <summary>
    /// VerbrauchsBestand re-raises its derived values only when its Artikel reference is replaced,
    /// not when a threshold on this object changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
