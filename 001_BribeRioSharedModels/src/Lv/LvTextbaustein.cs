/*
 * Maps one row of the lv_textbausteine table. Only Id raises PropertyChanged; the other columns
 * are plain auto-properties, so changes to them are not signalled to bound views.
 */
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Attributes;
using System.ComponentModel;

namespace BribeRio.SharedModels.Lv;

[Table("lv_textbausteine")]
public class LvTextbaustein : BaseModel, INotifyPropertyChanged
{
    private int _id;

    public new event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    [PrimaryKey("id", false)]
    public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

    /// <summary>
    /// From here on no setter notifies, so changing Kurztext or Einheitspreis on a displayed
    /// instance is not seen by listeners.
    /// </summary>
    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("kategorie")]
    public string? Kategorie { get; set; }

    [Column("gewerk")]
    public string? Gewerk { get; set; }

    [Column("kurztext")]
    public string Kurztext { get; set; } = "";

    [Column("langtext")]
    public string? Langtext { get; set; }

    [Column("mengeneinheit")]
    public string? Mengeneinheit { get; set; }

    [Column("einheitspreis")]
    public decimal? Einheitspreis { get; set; }

    [Column("ist_favorit")]
    public bool IstFavorit { get; set; }

    [Column("tags")]
    public string? Tags { get; set; }

    /// <summary>
    /// New entries start active, with creation and change times taken in UTC at construction.
    /// </summary>
    [Column("ist_aktiv")]
    public bool IstAktiv { get; set; } = true;

    [Column("erstellt_am")]
    public DateTime ErstelltAm { get; set; } = DateTime.UtcNow;

    [Column("geaendert_am")]
    public DateTime GeaendertAm { get; set; } = DateTime.UtcNow;

    [Column("erstellt_von")]
    public Guid ErstelltVon { get; set; }
}
