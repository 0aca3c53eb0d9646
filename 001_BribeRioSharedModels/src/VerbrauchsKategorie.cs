/*
 * Maps a row of the "verbrauchskategorien" table to a bindable object with a name, a description
 * and a nullable sort order. Each setter raises PropertyChanged with its own name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

[Table("verbrauchskategorien")]
public class VerbrauchsKategorie : BaseModel, INotifyPropertyChanged
{
    private int _id;
    [PrimaryKey("id", false)] public int Id { get => _id; set { _id = value; OnPropertyChanged(); } }

    private int _firmaId;
    [Column("firma_id")] public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(); } }

    private string _name = "";
    [Column("name")] public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }

    private string _beschreibung = "";
    [Column("beschreibung")] public string Beschreibung { get => _beschreibung; set { _beschreibung = value; OnPropertyChanged(); } }

    private int? _sortOrder;
    /// <summary>
    /// Null when no order is set; this class does not define where null sorts.
    /// </summary>
    [Column("sort_order")] public int? SortOrder { get => _sortOrder; set { _sortOrder = value; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Lists show the name directly; a new instance returns an empty string.
    /// </summary>
    public override string ToString() => Name;
}
