/*
 * Maps a row of the "kostenstellen" table to an object that raises PropertyChanged on every
 * property set, whether or not the value changed, so bound views refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

/// <summary>Eine Kostenstelle.</summary>
[Table("kostenstellen")]
public class Kostenstelle : BaseModel, INotifyPropertyChanged
{
    private int _id;
    /// <summary>
    /// The false flag on PrimaryKey keeps Id out of inserts, so the database assigns it.
    /// </summary>
    [PrimaryKey("id", false)] public int Id { get => _id; set { _id = value; OnPropertyChanged(); } }

    private int _firmaId;
    [Column("firma_id")] public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(); } }

    private string _nummer = "";
    [Column("nummer")] public string Nummer { get => _nummer; set { _nummer = value; OnPropertyChanged(); } }

    private string _name = "";
    [Column("name")] public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }

    private bool _aktiv = true;
    [Column("aktiv")] public bool Aktiv { get => _aktiv; set { _aktiv = value; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// A blank or whitespace-only Nummer shows just Name; otherwise Nummer "100" and Name "Lager"
    /// give "100 – Lager".
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Nummer) ? Name : $"{Nummer} – {Name}";
}
