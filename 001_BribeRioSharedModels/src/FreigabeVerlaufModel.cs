/*
 * Maps one row of eingangbuch_FreigabeVerlauf for the Supabase Postgrest client. Each row records
 * an approval action, the status before and after it, who acted and when. Every column property
 * writes through SetProperty, so PropertyChanged fires only on a real change. AktionText is
 * rebuilt from Aktion on each read, is kept out of JSON, and raises no change event of its own.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

/// <summary>
/// Eintrag im Freigabe-Verlauf eines Eingangsbuch-Eintrags (eingangbuch_FreigabeVerlauf).
/// Hält die Aktion sowie den Status vorher und nachher.
/// </summary>
[Table("eingangbuch_FreigabeVerlauf")]
public class FreigabeVerlaufModel : BaseModel, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills propName with the calling property's name, so setting Kommentar
    /// raises "Kommentar". Returns true only when the value was stored and announced.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value,
        [CallerMemberName] string? propName = null)
    {
        // The static object.Equals treats two nulls as equal and compares strings by value, so
        // assigning the same text or null again raises nothing.
        if (Equals(field, value)) return false;
        field = value;
        // Raised after the assignment, so handlers that read the property already see the new
        // value.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        return true;
    }

    private long _id;
    /// <summary>
    /// With shouldInsert false, Postgrest leaves id out of inserts and the database supplies it.
    /// </summary>
    [PrimaryKey("id", false)]
    public long Id { get => _id; set => SetProperty(ref _id, value); }

    private int _firmaId;
    [Column("firma_id")]
    public int FirmaId { get => _firmaId; set => SetProperty(ref _firmaId, value); }

    private int _eingangbuchId;
    [Column("eingangbuch_id")]
    public int EingangbuchId { get => _eingangbuchId; set => SetProperty(ref _eingangbuchId, value); }

    private FreigabeVerlaufAktion _aktion;
    [Column("aktion")]
    public FreigabeVerlaufAktion Aktion { get => _aktion; set => SetProperty(ref _aktion, value); }

    /// <summary>
    /// VonStatus and NachStatus together describe the transition, and nothing here ties them to
    /// Aktion.
    /// </summary>
    private FreigabeStatus _vonStatus;
    [Column("von_status")]
    public FreigabeStatus VonStatus { get => _vonStatus; set => SetProperty(ref _vonStatus, value); }

    private FreigabeStatus _nachStatus;
    [Column("nach_status")]
    public FreigabeStatus NachStatus { get => _nachStatus; set => SetProperty(ref _nachStatus, value); }

    private Guid _userId;
    [Column("user_id")]
    public Guid UserId { get => _userId; set => SetProperty(ref _userId, value); }

    /// <summary>
    /// Starts as an empty string, so the name is never null before it is loaded.
    /// </summary>
    private string _userName = "";
    [Column("user_name")]
    public string UserName { get => _userName; set => SetProperty(ref _userName, value); }

    private string? _kommentar;
    [Column("kommentar")]
    public string? Kommentar { get => _kommentar; set => SetProperty(ref _kommentar, value); }

    /// <summary>
    /// Takes the UTC time when the object is built, and a value read from the column replaces it.
    /// </summary>
    private DateTime _erstelltAm = DateTime.UtcNow;
    [Column("erstellt_am")]
    public DateTime ErstelltAm { get => _erstelltAm; set => SetProperty(ref _erstelltAm, value); }

    /// <summary>Anzeige-Text der Aktion (lokal, nicht in DB).</summary>
    [JsonIgnore]
    public string AktionText => Aktion switch
    {
        FreigabeVerlaufAktion.Eingereicht      => "Eingereicht",
        FreigabeVerlaufAktion.Geprueft         => "Sachlich geprüft",
        FreigabeVerlaufAktion.Rueckfrage       => "Rückfrage",
        FreigabeVerlaufAktion.ErneutEingereicht => "Erneut eingereicht",
        FreigabeVerlaufAktion.Freigegeben      => "Freigegeben",
        FreigabeVerlaufAktion.Abgelehnt        => "Abgelehnt",
        FreigabeVerlaufAktion.ZurZahlungGeplant => "Zur Zahlung geplant",
        _                                      => Aktion.ToString()
    };
}
