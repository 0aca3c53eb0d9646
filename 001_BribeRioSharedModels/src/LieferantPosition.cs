/*
 * Describes a stored account entry tied to a supplier, such as a login name, a URL and an
 * encrypted password, mapped to the LieferantenPositionen table with PropertyChanged raised for UI
 * binding. The plain Password property is excluded from JSON, so only EncryptedPassword travels as
 * a column, and nothing in this class fills one from the other. IsShared drives the computed
 * StorageDisplayText, so its setter notifies both.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRio.SharedModels;

/// <summary>
/// Lieferanten-Position/Konto (z.B. Online-Account bei Lieferant)
/// </summary>
[Table("LieferantenPositionen")]
public class LieferantPosition : BaseModel, INotifyPropertyChanged
{
    /// <summary>
    /// Id and LieferantId are nullable, so an entry can exist before it has a database key or
    /// without a linked supplier id.
    /// </summary>
    private int? _id;
    private int _firmaId;
    private Guid _userId;
    private int? _lieferantId;
    private string _lieferantName = "";
    /// <summary>
    /// Defaults: Category starts as "Allgemein", and both timestamps take the local clock time at
    /// construction, not UTC.
    /// </summary>
    private string _category = "Allgemein";
    private string _name = "";
    private string _username = "";
    private string _url = "";
    private string _encryptedPassword = "";
    private string _notes = "";
    private bool _isShared;
    private DateTime _erstelltAm = DateTime.Now;
    private DateTime _geaendertAm = DateTime.Now;
    private string _erstelltVon = "";

    /// <summary>
    /// The plain password is held only in memory: JsonIgnore keeps it out of serialized rows.
    /// Unlike the other properties, it raises no change notification.
    /// </summary>
    [JsonIgnore]
    public string Password { get; set; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call OnPropertyChanged()
    /// with no argument; an explicit name is only needed for the derived StorageDisplayText.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    [PrimaryKey("Id", false)]
    public int? Id { get => _id; set { _id = value; OnPropertyChanged(); } }

    [Column("firma_id")]
    public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(); } }

    [Column("user_id")]
    public Guid UserId { get => _userId; set { _userId = value; OnPropertyChanged(); } }

    [Column("LieferantId")]
    public int? LieferantId { get => _lieferantId; set { _lieferantId = value; OnPropertyChanged(); } }

    [Column("LieferantName")]
    public string LieferantName { get => _lieferantName; set { _lieferantName = value; OnPropertyChanged(); } }

    [Column("Category")]
    public string Category { get => _category; set { _category = value; OnPropertyChanged(); } }

    [Column("Name")]
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }

    [Column("Username")]
    public string Username { get => _username; set { _username = value; OnPropertyChanged(); } }

    [Column("Url")]
    public string Url { get => _url; set { _url = value; OnPropertyChanged(); } }

    [Column("EncryptedPassword")]
    public string EncryptedPassword { get => _encryptedPassword; set { _encryptedPassword = value; OnPropertyChanged(); } }

    [Column("Notes")]
    public string Notes { get => _notes; set { _notes = value; OnPropertyChanged(); } }

    [Column("IsShared")]
    public bool IsShared
    {
        get => _isShared;
        set { _isShared = value; OnPropertyChanged(); OnPropertyChanged(nameof(StorageDisplayText)); }
    }

    [Column("ErstelltAm")]
    public DateTime ErstelltAm { get => _erstelltAm; set { _erstelltAm = value; OnPropertyChanged(); } }

    [Column("GeaendertAm")]
    public DateTime GeaendertAm { get => _geaendertAm; set { _geaendertAm = value; OnPropertyChanged(); } }

    [Column("ErstelltVon")]
    public string ErstelltVon { get => _erstelltVon; set { _erstelltVon = value; OnPropertyChanged(); } }

    /// <summary>
    /// Kept out of JSON. It has no setter of its own, so bound labels refresh only because the
    /// IsShared setter raises a notification for it.
    /// </summary>
    [JsonIgnore]
    public string StorageDisplayText => IsShared ? "Server (alle Benutzer)" : "Lokal (nur ich)";
}
