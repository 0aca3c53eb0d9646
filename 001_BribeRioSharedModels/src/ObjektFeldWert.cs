/*
 * Maps MV_ObjektFeldWerte rows, each storing the value one machine has for one custom field,
 * linked through MaschineId and FeldId. Wert is always a string, whatever the field's type code
 * is.
 */
using System.ComponentModel;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

[Table("MV_ObjektFeldWerte")]
public class ObjektFeldWert : BaseModel, INotifyPropertyChanged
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

    [Column("maschine_id")]
    public int MaschineId { get => maschineId; set { if (maschineId != value) { maschineId = value; OnPropertyChanged(nameof(MaschineId)); } } }
    private int maschineId;

    [Column("feld_id")]
    public int FeldId { get => feldId; set { if (feldId != value) { feldId = value; OnPropertyChanged(nameof(FeldId)); } } }
    private int feldId;

    [Column("wert")]
    public string Wert { get => wert; set { if (wert != value) { wert = value; OnPropertyChanged(nameof(Wert)); } } }
    private string wert = "";

    /// <summary>
    /// Feldname is filled through a Reference to ObjektFeld rather than a column. As an
    /// auto-property, it raises no PropertyChanged when set.
    /// </summary>
    [Reference(typeof(ObjektFeld), false, false, nameof(ObjektFeld.Feldname))]
    public string Feldname { get; set; } = "";
}
