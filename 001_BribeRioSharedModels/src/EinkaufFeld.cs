/*
 * Defines the stored definition of a custom order field, an editor row for entering its value, and
 * the stored value for each order. EinkaufFeld rows hold a name, a type code, a sort position and
 * a required flag for each firm. EinkaufFeldEingabe copies the field's id, name, type and required
 * flag into init-only properties and collects the typed text in Wert. EinkaufFeldWert stores that
 * text against a BestellungId and a FeldId. All three raise PropertyChanged so bindings refresh,
 * and the two table classes map to Supabase Postgrest tables through their attributes.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

/// <summary>
/// Individuelles Freifeld für Bestellungen (EINKAUF).
/// </summary>
[Table("EinkaufFelder")]
public class EinkaufFeld : BaseModel, INotifyPropertyChanged
{
    private int _id;
    private int _firmaId;
    private string _feldname = "";
    private int _feldtyp;               // 0=Text, 1=Zahl, 2=Datum, 3=Ja/Nein
    private int _reihenfolge;
    private bool _istPflicht;
    /// <summary>
    /// Set to the local clock time when the object is constructed, not when it is saved.
    /// </summary>
    private DateTime _erstelltAm = DateTime.Now;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// The false argument keeps Id out of insert payloads, so the database assigns it.
    /// </summary>
    [PrimaryKey("Id", false)]
    public int Id { get => _id; set { if (_id != value) { _id = value; OnPropertyChanged(nameof(Id)); } } }

    [Column("firma_id")]
    public int FirmaId { get => _firmaId; set { if (_firmaId != value) { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } } }

    [Column("Feldname")]
    public string Feldname { get => _feldname; set { if (_feldname != value) { _feldname = value; OnPropertyChanged(nameof(Feldname)); } } }

    [Column("Feldtyp")]
    public int Feldtyp
    {
        get => _feldtyp;
        set
        {
            if (_feldtyp != value)
            {
                _feldtyp = value;
                OnPropertyChanged(nameof(Feldtyp));
                // FeldtypAnzeige is derived from Feldtyp, so its change must be announced here as
                // well, or bound labels keep showing the old type name.
                OnPropertyChanged(nameof(FeldtypAnzeige));
            }
        }
    }

    [Column("Reihenfolge")]
    public int Reihenfolge { get => _reihenfolge; set { if (_reihenfolge != value) { _reihenfolge = value; OnPropertyChanged(nameof(Reihenfolge)); } } }

    [Column("IstPflicht")]
    public bool IstPflicht { get => _istPflicht; set { if (_istPflicht != value) { _istPflicht = value; OnPropertyChanged(nameof(IstPflicht)); } } }

    [Column("ErstelltAm")]
    public DateTime ErstelltAm { get => _erstelltAm; set { if (_erstelltAm != value) { _erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } } }

    /// <summary>
    /// Kept out of Newtonsoft serialization so the label is not sent as a column; any code outside
    /// 0 to 3 is shown as Text.
    /// </summary>
    [JsonIgnore]
    public string FeldtypAnzeige => Feldtyp switch
    {
        0 => "Text",
        1 => "Zahl",
        2 => "Datum",
        3 => "Ja/Nein",
        _ => "Text",
    };

    /// <summary>
    /// Raises PropertyChanged for the displayed properties without changing any value, which makes
    /// bindings re-read them; Id, FirmaId and ErstelltAm are not included.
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

/// <summary>Eingabezeile im Einkaufs-Editor für ein Freifeld.</summary>
public sealed class EinkaufFeldEingabe : INotifyPropertyChanged
{
    private string _wert = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public int FeldId { get; init; }
    public string Feldname { get; init; } = "";
    public int Feldtyp { get; init; }
    public bool IstPflicht { get; init; }

    public string Wert
    {
        get => _wert;
        // A null assignment is stored as an empty string, so Wert is never null.
        set { if (_wert != value) { _wert = value ?? ""; OnPropertyChanged(nameof(Wert)); } }
    }

    /// <summary>
    /// A required field gets a trailing asterisk, e.g. Feldname Menge with IstPflicht true shows
    /// "Menge *".
    /// </summary>
    public string Anzeigename => IstPflicht ? $"{Feldname} *" : Feldname;
    /// <summary>
    /// Unlike FeldtypAnzeige, type 0 and unknown codes give an empty placeholder rather than Text.
    /// </summary>
    public string Platzhalter => Feldtyp switch
    {
        1 => "Zahl",
        2 => "Datum",
        3 => "Ja / Nein",
        _ => "",
    };
}

/// <summary>
/// Persistierter Freifeld-Wert je Bestellung.
/// </summary>
[Table("EinkaufFeldWerte")]
public class EinkaufFeldWert : BaseModel, INotifyPropertyChanged
{
    private int _id;
    private int _firmaId;
    private int _bestellungId;
    private int _feldId;
    private string _wert = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    [PrimaryKey("Id", false)]
    public int Id { get => _id; set { if (_id != value) { _id = value; OnPropertyChanged(nameof(Id)); } } }

    [Column("firma_id")]
    public int FirmaId { get => _firmaId; set { if (_firmaId != value) { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } } }

    [Column("BestellungId")]
    public int BestellungId { get => _bestellungId; set { if (_bestellungId != value) { _bestellungId = value; OnPropertyChanged(nameof(BestellungId)); } } }

    [Column("FeldId")]
    public int FeldId { get => _feldId; set { if (_feldId != value) { _feldId = value; OnPropertyChanged(nameof(FeldId)); } } }

    /// <summary>
    /// The value is stored as text whatever the field's Feldtyp is, and null becomes an empty
    /// string.
    /// </summary>
    [Column("Wert")]
    public string Wert { get => _wert; set { if (_wert != value) { _wert = value ?? ""; OnPropertyChanged(nameof(Wert)); } } }
}
