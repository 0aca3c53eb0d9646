/*
 * Maps one row of MV_Historie: a log entry tied to a machine through MaschineId and to a company
 * through Firma_Id. Its properties use the same compare-then-notify setters as the other models,
 * so only real changes raise PropertyChanged.
 */
using System.ComponentModel;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

[Table("MV_Historie")]
public class MaschinenHistorie : BaseModel, INotifyPropertyChanged
{
    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// With false as the second argument, the key is left out of inserts and is assigned by the
    /// database.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }
    private int id;

    [Column("firma_id")]
    public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }
    private int firma_id;

    [Column("maschine_id")]
    public int MaschineId { get => maschineId; set { if (maschineId != value) { maschineId = value; OnPropertyChanged(nameof(MaschineId)); } } }
    private int maschineId;

    [Column("aktion")]
    public MaschinenHistorieAktion Aktion { get => aktion; set { if (aktion != value) { aktion = value; OnPropertyChanged(nameof(Aktion)); } } }
    private MaschinenHistorieAktion aktion;

    [Column("beschreibung")]
    public string Beschreibung { get => beschreibung; set { if (beschreibung != value) { beschreibung = value; OnPropertyChanged(nameof(Beschreibung)); } } }
    private string beschreibung = "";

    [Column("benutzer_name")]
    public string BenutzerName { get => benutzerName; set { if (benutzerName != value) { benutzerName = value; OnPropertyChanged(nameof(BenutzerName)); } } }
    private string benutzerName = "";

    /// <summary>
    /// Nullable, so an entry can carry BenutzerName text while having no user id.
    /// </summary>
    [Column("benutzer_id")]
    public Guid? BenutzerId { get => benutzerId; set { if (benutzerId != value) { benutzerId = value; OnPropertyChanged(nameof(BenutzerId)); } } }
    private Guid? benutzerId;

    /// <summary>
    /// VorherWert and NachherWert are plain strings that start empty, whatever kind of value they
    /// describe.
    /// </summary>
    [Column("vorher_wert")]
    public string VorherWert { get => vorherWert; set { if (vorherWert != value) { vorherWert = value; OnPropertyChanged(nameof(VorherWert)); } } }
    private string vorherWert = "";

    [Column("nachher_wert")]
    public string NachherWert { get => nachherWert; set { if (nachherWert != value) { nachherWert = value; OnPropertyChanged(nameof(NachherWert)); } } }
    private string nachherWert = "";

    /// <summary>
    /// Unlike the other string setters, this one turns null into an empty string. The comparison
    /// runs before that conversion, so assigning null to an already empty key still raises
    /// PropertyChanged.
    /// </summary>
    [Column("erstellungs_schluessel")]
    public string ErstellungsSchluessel { get => erstellungsSchluessel; set { if (erstellungsSchluessel != value) { erstellungsSchluessel = value ?? ""; OnPropertyChanged(nameof(ErstellungsSchluessel)); } } }
    private string erstellungsSchluessel = "";

    /// <summary>
    /// Defaults to the local time at construction, so an entry built without setting it is stamped
    /// with the moment the object was created on the client.
    /// </summary>
    [Column("zeitpunkt")]
    public DateTime Zeitpunkt { get => zeitpunkt; set { if (zeitpunkt != value) { zeitpunkt = value; OnPropertyChanged(nameof(Zeitpunkt)); } } }
    private DateTime zeitpunkt = DateTime.Now;
}
