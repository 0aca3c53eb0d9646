/*
 * Maps MV_ObjektFelder rows. Each row defines a custom field with a name, a numeric type code, a
 * sort position and a required flag, and may be bound to a category. FeldtypAnzeige turns the type
 * code into a label. The Feldtyp setter raises change events for both properties, so bound labels
 * follow the code.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

[Table("MV_ObjektFelder")]
public class ObjektFeld : BaseModel, INotifyPropertyChanged
{
    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    [PrimaryKey("id", false)]
    public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }
    private int id;

    [Column("firma_id")]
    public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }
    private int firma_id;

    /// <summary>
    /// Nullable, so a field may belong to no category.
    /// </summary>
    [Column("kategorie_id")]
    public int? KategorieId { get => kategorie_id; set { if (kategorie_id != value) { kategorie_id = value; OnPropertyChanged(nameof(KategorieId)); } } }
    private int? kategorie_id;

    [Column("feldname")]
    public string Feldname { get => feldname; set { if (feldname != value) { feldname = value; OnPropertyChanged(nameof(Feldname)); } } }
    private string feldname = "";

    [Column("feldtyp")]
    public int Feldtyp { get => feldtyp; set { if (feldtyp != value) { feldtyp = value; OnPropertyChanged(nameof(Feldtyp)); OnPropertyChanged(nameof(FeldtypAnzeige)); } } }
    private int feldtyp;

    [Column("reihenfolge")]
    public int Reihenfolge { get => reihenfolge; set { if (reihenfolge != value) { reihenfolge = value; OnPropertyChanged(nameof(Reihenfolge)); } } }
    private int reihenfolge;

    [Column("ist_pflicht")]
    public bool IstPflicht { get => istPflicht; set { if (istPflicht != value) { istPflicht = value; OnPropertyChanged(nameof(IstPflicht)); } } }
    private bool istPflicht;

    [Column("erstellt_am")]
    public DateTime ErstelltAm { get => erstelltAm; set { if (erstelltAm != value) { erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } } }
    private DateTime erstelltAm = DateTime.Now;
    /// <summary>
    /// Codes 0 to 4 map to fixed labels, and any other code falls back to "Text", so Feldtyp 0 and
    /// Feldtyp 9 both show "Text". The label has no Column attribute, and JsonIgnore keeps it out
    /// of serialization.
    /// </summary>
    [JsonIgnore]
    public string FeldtypAnzeige => Feldtyp switch
    {
        0 => "Text",
        1 => "Zahl",
        2 => "Datum",
        3 => "Ja/Nein",
        4 => "Auswahl",
        _ => "Text"
    };

    /// <summary>
    /// Raises change events for the five display properties without altering any value. This lets
    /// bindings re-read them even when no setter ran.
    /// </summary>
    public void NotifyAnzeigeChanged()
    {
        OnPropertyChanged(nameof(Feldname));
        OnPropertyChanged(nameof(Feldtyp));
        OnPropertyChanged(nameof(FeldtypAnzeige));
        OnPropertyChanged(nameof(IstPflicht));
        OnPropertyChanged(nameof(Reihenfolge));
    }
}
