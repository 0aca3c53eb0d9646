/*
 * Holds one contact person of a supplier as a row of the LieferantKontakte table, mapped to
 * columns through the Postgrest attributes and raising change notifications for UI binding. Every
 * setter stores the value and raises PropertyChanged even when the value is unchanged. The two
 * name setters also notify FullName, so bound displays of the combined name refresh.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System.ComponentModel;

namespace BribeRio.SharedModels;

/// <summary>
/// Kontakt von einem Lieferanten (Ansprechpartner).
/// </summary>
[Table("LieferantKontakte")]
public class LieferantKontakt : BaseModel, INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields; the strings start as empty strings, so FullName and bound text do not begin
    /// as null.
    /// </summary>
    private int _id;
    private int _firmaId;
    private int _lieferantId;
    private string _vorname = "";
    private string _nachname = "";
    private string _position = "";
    private string _email = "";
    private string _telefon = "";
    private string _mobil = "";
    private bool _istStandard;
    private string _zustaendigkeit = "";
    private string _notiz = "";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Public, so code outside the class can raise a notification for any property name; the name
    /// passed is not checked against existing properties.
    /// </summary>
    public void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// The key is flagged as not inserted, so its value is left out of insert requests and the
    /// database assigns the id.
    /// </summary>
    [PrimaryKey("Id", false)]
    public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }
    [Column("firma_id")]
    public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }
    [Column("LieferantId")]
    public int LieferantId { get => _lieferantId; set { _lieferantId = value; OnPropertyChanged(nameof(LieferantId)); } }
    [Column("Vorname")]
    public string Vorname { get => _vorname; set { _vorname = value; OnPropertyChanged(nameof(Vorname)); OnPropertyChanged(nameof(FullName)); } }
    [Column("Nachname")]
    public string Nachname { get => _nachname; set { _nachname = value; OnPropertyChanged(nameof(Nachname)); OnPropertyChanged(nameof(FullName)); } }
    [Column("Position")]
    public string Position { get => _position; set { _position = value; OnPropertyChanged(nameof(Position)); } }
    [Column("Email")]
    public string Email { get => _email; set { _email = value; OnPropertyChanged(nameof(Email)); } }
    [Column("Telefon")]
    public string Telefon { get => _telefon; set { _telefon = value; OnPropertyChanged(nameof(Telefon)); } }
    [Column("Mobil")]
    public string Mobil { get => _mobil; set { _mobil = value; OnPropertyChanged(nameof(Mobil)); } }
    [Column("IstStandard")]
    public bool IstStandard { get => _istStandard; set { _istStandard = value; OnPropertyChanged(nameof(IstStandard)); } }
    [Column("Zustaendigkeit")]
    public string Zustaendigkeit { get => _zustaendigkeit; set { _zustaendigkeit = value; OnPropertyChanged(nameof(Zustaendigkeit)); } }
    [Column("Notiz")]
    public string Notiz { get => _notiz; set { _notiz = value; OnPropertyChanged(nameof(Notiz)); } }

    /// <summary>
    /// Computed and kept out of JSON, so it is never written back as a column. Trim removes the
    /// separating space when one part is empty: Vorname "" and Nachname "Meier" gives "Meier", and
    /// both empty gives "".
    /// </summary>
    [JsonIgnore]
    public string FullName => $"{Vorname} {Nachname}".Trim();
}
