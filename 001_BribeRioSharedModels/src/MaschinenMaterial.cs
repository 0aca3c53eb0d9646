/*
 * Maps one row of MV_Materialien, describing a material with a per-maintenance quantity, stock
 * levels, supplier data and cost. Each property pairs a backing field with a setter that raises
 * PropertyChanged only when the value changes. Quantities and cost are decimal rather than double.
 * They also carry SqlDecimal attributes whose precision and scale arguments are set per property.
 */
using System.ComponentModel;
using BribeRio.SharedModels.Attributes;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

[Table("MV_Materialien")]
public class MaschinenMaterial : BaseModel, INotifyPropertyChanged
{
    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses a null-conditional invoke, so raising the event with no subscribers does nothing.
    /// </summary>
    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// The false argument keeps id out of inserts, so the database assigns the key.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }
    private int id;

    [Column("firma_id")]
    public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }
    private int firma_id;

    [Column("material_name")]
    public string MaterialName { get => materialName; set { if (materialName != value) { materialName = value; OnPropertyChanged(nameof(MaterialName)); } } }
    private string materialName = "";

    [Column("typ")]
    public string Typ { get => typ; set { if (typ != value) { typ = value; OnPropertyChanged(nameof(Typ)); } } }
    private string typ = "";

    [Column("hersteller")]
    public string Hersteller { get => hersteller; set { if (hersteller != value) { hersteller = value; OnPropertyChanged(nameof(Hersteller)); } } }
    private string hersteller = "";

    [Column("artikelnummer")]
    public string Artikelnummer { get => artikelnummer; set { if (artikelnummer != value) { artikelnummer = value; OnPropertyChanged(nameof(Artikelnummer)); } } }
    private string artikelnummer = "";

    /// <summary>
    /// MengeProWartung, Lagerbestand and Mindestbestand pass 18 and 3 to SqlDecimal, while Kosten
    /// passes 18 and 2. Decimal equality in the setter compares numerically, so setting 1.000m over
    /// 1.0m counts as equal and raises no event.
    /// </summary>
    [Column("menge_pro_wartung")]
    [SqlDecimal(18, 3)]
    public decimal MengeProWartung { get => mengeProWartung; set { if (mengeProWartung != value) { mengeProWartung = value; OnPropertyChanged(nameof(MengeProWartung)); } } }
    private decimal mengeProWartung;

    [Column("einheit")]
    public string Einheit { get => einheit; set { if (einheit != value) { einheit = value; OnPropertyChanged(nameof(Einheit)); } } }
    /// <summary>
    /// The unit defaults to the literal "Stck." rather than an empty string, so a new material
    /// shows that unit until another one is set.
    /// </summary>
    private string einheit = "Stck.";

    [Column("lagerbestand")]
    [SqlDecimal(18, 3)]
    public decimal Lagerbestand { get => lagerbestand; set { if (lagerbestand != value) { lagerbestand = value; OnPropertyChanged(nameof(Lagerbestand)); } } }
    private decimal lagerbestand;

    /// <summary>
    /// Lagerbestand and Mindestbestand both default to 0, so a fresh material's stock equals its
    /// minimum.
    /// </summary>
    [Column("mindestbestand")]
    [SqlDecimal(18, 3)]
    public decimal Mindestbestand { get => mindestbestand; set { if (mindestbestand != value) { mindestbestand = value; OnPropertyChanged(nameof(Mindestbestand)); } } }
    private decimal mindestbestand;

    [Column("lagerort")]
    public string Lagerort { get => lagerort; set { if (lagerort != value) { lagerort = value; OnPropertyChanged(nameof(Lagerort)); } } }
    private string lagerort = "";

    [Column("nachbestell_link")]
    public string NachbestellLink { get => nachbestellLink; set { if (nachbestellLink != value) { nachbestellLink = value; OnPropertyChanged(nameof(NachbestellLink)); } } }
    private string nachbestellLink = "";

    [Column("lieferant")]
    public string Lieferant { get => lieferant; set { if (lieferant != value) { lieferant = value; OnPropertyChanged(nameof(Lieferant)); } } }
    private string lieferant = "";

    [Column("kosten")]
    [SqlDecimal(18, 2)]
    public decimal Kosten { get => kosten; set { if (kosten != value) { kosten = value; OnPropertyChanged(nameof(Kosten)); } } }
    private decimal kosten;

    [Column("sicherheitsdatenblatt")]
    public string Sicherheitsdatenblatt { get => sicherheitsdatenblatt; set { if (sicherheitsdatenblatt != value) { sicherheitsdatenblatt = value; OnPropertyChanged(nameof(Sicherheitsdatenblatt)); } } }
    private string sicherheitsdatenblatt = "";

    /// <summary>
    /// Both timestamps take DateTime.Now at construction. No setter here touches GeaendertAm when
    /// other fields change.
    /// </summary>
    [Column("erstellt_am")]
    public DateTime ErstelltAm { get => erstelltAm; set { if (erstelltAm != value) { erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } } }
    private DateTime erstelltAm = DateTime.Now;

    [Column("geaendert_am")]
    public DateTime GeaendertAm { get => geaendertAm; set { if (geaendertAm != value) { geaendertAm = value; OnPropertyChanged(nameof(GeaendertAm)); } } }
    private DateTime geaendertAm = DateTime.Now;
}
