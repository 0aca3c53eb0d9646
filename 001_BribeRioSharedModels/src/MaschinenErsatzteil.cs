/*
 * Maps one row of the MV_Ersatzteile table to an object that UI bindings can observe. Every mapped
 * property follows one pattern: the getter returns a private backing field, and the setter writes
 * it and calls OnPropertyChanged only when the new value differs, so assigning an equal value
 * raises nothing. The Postgrest attributes tie each property to its column, and BaseModel supplies
 * the client-side model behaviour. String fields start as empty strings, and both timestamps start
 * at the local time the object is built.
 */
using System.ComponentModel;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

[Table("MV_Ersatzteile")]
public class MaschinenErsatzteil : BaseModel, INotifyPropertyChanged
{
    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged with the given property name. Because of the null-conditional call,
    /// nothing happens while no handler is attached.
    /// </summary>
    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// The false argument tells the Postgrest client not to send id on insert, so the key comes
    /// from the database.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }
    private int id;

    [Column("firma_id")]
    public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }
    private int firma_id;

    [Column("name")]
    public string Name { get => name; set { if (name != value) { name = value; OnPropertyChanged(nameof(Name)); } } }

    [Column("interne_nummer")]
    public string InterneNummer { get => interneNummer; set { if (interneNummer != value) { interneNummer = value; OnPropertyChanged(nameof(InterneNummer)); } } }

    [Column("hersteller_teilenummer")]
    public string HerstellerTeilenummer { get => herstellerTeilenummer; set { if (herstellerTeilenummer != value) { herstellerTeilenummer = value; OnPropertyChanged(nameof(HerstellerTeilenummer)); } } }

    /// <summary>
    /// Stock quantities here are double, so the setter's inequality check is an exact binary
    /// comparison. Assigning NaN always counts as a change, because NaN never equals itself.
    /// </summary>
    [Column("lagerbestand")]
    public double Lagerbestand { get => lagerbestand; set { if (lagerbestand != value) { lagerbestand = value; OnPropertyChanged(nameof(Lagerbestand)); } } }
    private double lagerbestand;

    [Column("lagerort")]
    public string Lagerort { get => lagerort; set { if (lagerort != value) { lagerort = value; OnPropertyChanged(nameof(Lagerort)); } } }

    [Column("mindestbestand")]
    public double Mindestbestand { get => mindestbestand; set { if (mindestbestand != value) { mindestbestand = value; OnPropertyChanged(nameof(Mindestbestand)); } } }
    private double mindestbestand;

    [Column("lieferant")]
    public string Lieferant { get => lieferant; set { if (lieferant != value) { lieferant = value; OnPropertyChanged(nameof(Lieferant)); } } }

    [Column("einkaufspreis")]
    public double Einkaufspreis { get => einkaufspreis; set { if (einkaufspreis != value) { einkaufspreis = value; OnPropertyChanged(nameof(Einkaufspreis)); } } }
    private double einkaufspreis;

    [Column("lieferzeit_tage")]
    public int LieferzeitTage { get => lieferzeitTage; set { if (lieferzeitTage != value) { lieferzeitTage = value; OnPropertyChanged(nameof(LieferzeitTage)); } } }
    private int lieferzeitTage;

    [Column("kritisch")]
    public bool Kritisch { get => kritisch; set { if (kritisch != value) { kritisch = value; OnPropertyChanged(nameof(Kritisch)); } } }
    private bool kritisch;

    [Column("bild_pfad")]
    public string BildPfad { get => bildPfad; set { if (bildPfad != value) { bildPfad = value; OnPropertyChanged(nameof(BildPfad)); } } }

    [Column("dokument_pfad")]
    public string DokumentPfad { get => dokumentPfad; set { if (dokumentPfad != value) { dokumentPfad = value; OnPropertyChanged(nameof(DokumentPfad)); } } }

    [Column("nachbestell_link")]
    public string NachbestellLink { get => nachbestellLink; set { if (nachbestellLink != value) { nachbestellLink = value; OnPropertyChanged(nameof(NachbestellLink)); } } }

    /// <summary>
    /// ErstelltAm and GeaendertAm default to DateTime.Now at construction, which is a local time
    /// with no offset. Nothing in this class updates GeaendertAm when other properties change.
    /// </summary>
    [Column("erstellt_am")]
    public DateTime ErstelltAm { get => erstelltAm; set { if (erstelltAm != value) { erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } } }
    private DateTime erstelltAm = DateTime.Now;

    [Column("geaendert_am")]
    public DateTime GeaendertAm { get => geaendertAm; set { if (geaendertAm != value) { geaendertAm = value; OnPropertyChanged(nameof(GeaendertAm)); } } }
    private DateTime geaendertAm = DateTime.Now;
    /// <summary>
    /// The string backing fields start as "", so a new instance never returns null. The setters
    /// themselves still accept null.
    /// </summary>
    private string name = "";
    private string interneNummer = "";
    private string herstellerTeilenummer = "";
    private string lagerort = "";
    private string lieferant = "";
    private string bildPfad = "";
    private string dokumentPfad = "";
    private string nachbestellLink = "";
}
