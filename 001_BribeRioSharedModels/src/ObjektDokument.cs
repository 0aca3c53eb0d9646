/*
 * Maps MV_ObjektDokumente rows, which link a document to a machine within a company and store both
 * ids and the time of assignment. Five further properties hold document details for display only.
 * They are marked so they are neither mapped nor serialized, and nothing in this class fills them.
 * All properties, display ones included, raise PropertyChanged only when their value changes.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using TableAttribute = Supabase.Postgrest.Attributes.TableAttribute;
using ColumnAttribute = Supabase.Postgrest.Attributes.ColumnAttribute;
using Supabase.Postgrest.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace BribeRio.SharedModels;

[Table("MV_ObjektDokumente")]
public class ObjektDokument : BaseModel, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// The key is not sent on insert; the database assigns it.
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

    [Column("dokument_id")]
    public int DokumentId { get => dokumentId; set { if (dokumentId != value) { dokumentId = value; OnPropertyChanged(nameof(DokumentId)); } } }
    private int dokumentId;

    [Column("zugewiesen_am")]
    public DateTime ZugewiesenAm { get => zugewiesenAm; set { if (zugewiesenAm != value) { zugewiesenAm = value; OnPropertyChanged(nameof(ZugewiesenAm)); } } }
    private DateTime zugewiesenAm = DateTime.Now;

    // Anzeige-Felder (nicht in der Datenbank, nur zur Anzeige)
    [NotMapped]
    [JsonIgnore]
    public string DokumentNr { get => _dokumentNr; set { if (_dokumentNr != value) { _dokumentNr = value; OnPropertyChanged(nameof(DokumentNr)); } } }
    /// <summary>
    /// JsonIgnore keeps the display properties out of the Newtonsoft serialization that the
    /// Postgrest client uses, so they never reach the table. They also stay at their defaults when
    /// rows are read.
    /// </summary>
    private string _dokumentNr = "";

    [NotMapped]
    [JsonIgnore]
    public string DokumentTitel { get => _dokumentTitel; set { if (_dokumentTitel != value) { _dokumentTitel = value; OnPropertyChanged(nameof(DokumentTitel)); } } }
    private string _dokumentTitel = "";

    [NotMapped]
    [JsonIgnore]
    public string DokumentTyp { get => _dokumentTyp; set { if (_dokumentTyp != value) { _dokumentTyp = value; OnPropertyChanged(nameof(DokumentTyp)); } } }
    private string _dokumentTyp = "";

    /// <summary>
    /// DokumentDatum is nullable, so a link can show no date. DokumentBrutto is a non-null decimal
    /// that starts at 0.
    /// </summary>
    [NotMapped]
    [JsonIgnore]
    public DateTime? DokumentDatum { get => _dokumentDatum; set { if (_dokumentDatum != value) { _dokumentDatum = value; OnPropertyChanged(nameof(DokumentDatum)); } } }
    private DateTime? _dokumentDatum;

    [NotMapped]
    [JsonIgnore]
    public decimal DokumentBrutto { get => _dokumentBrutto; set { if (_dokumentBrutto != value) { _dokumentBrutto = value; OnPropertyChanged(nameof(DokumentBrutto)); } } }
    private decimal _dokumentBrutto;
}
