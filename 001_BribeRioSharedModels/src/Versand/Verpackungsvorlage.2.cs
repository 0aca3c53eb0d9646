/*
 * Gives the Versand table models a common base that joins the Supabase Postgrest BaseModel with
 * INotifyPropertyChanged, and maps packaging templates onto the verpackungsvorlagen table. Each
 * Verpackungsvorlage property stores into its private field and then raises PropertyChanged with
 * its own name, so bound views refresh after every assignment. MasseAnzeige is derived from the
 * three dimensions with N0 formatting, so 30.4, 20 and 10.6 show as "30 × 20 × 11 cm". JsonIgnore
 * keeps that derived text out of the serialized row.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;

namespace BribeRio.SharedModels.Versand;

public abstract class VersandBaseModel : BaseModel, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the name when a setter calls this without arguments; the
    /// subclasses here pass nameof explicitly, which yields the same string.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // The null-conditional call skips raising when no handler is attached. Setters call it on
        // each assignment without comparing against the old value.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

[Table("verpackungsvorlagen")]
public class Verpackungsvorlage : VersandBaseModel
{
    private int _id;
    [PrimaryKey("id", false)]
    public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

    private int _firmaId;
    [Column("firma_id")]
    public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

    private string _name = "";
    [Column("name")]
    public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); } }

    private decimal _laengeCm;
    [Column("laenge_cm")]
    public decimal LaengeCm { get => _laengeCm; set { _laengeCm = value; OnPropertyChanged(nameof(LaengeCm)); } }

    private decimal _breiteCm;
    [Column("breite_cm")]
    public decimal BreiteCm { get => _breiteCm; set { _breiteCm = value; OnPropertyChanged(nameof(BreiteCm)); } }

    private decimal _hoeheCm;
    [Column("hoehe_cm")]
    public decimal HoeheCm { get => _hoeheCm; set { _hoeheCm = value; OnPropertyChanged(nameof(HoeheCm)); } }

    private decimal _leergewichtKg;
    [Column("leergewicht_kg")]
    public decimal LeergewichtKg { get => _leergewichtKg; set { _leergewichtKg = value; OnPropertyChanged(nameof(LeergewichtKg)); } }

    private decimal? _maxTraglastKg;
    [Column("max_traglast_kg")]
    public decimal? MaxTraglastKg { get => _maxTraglastKg; set { _maxTraglastKg = value; OnPropertyChanged(nameof(MaxTraglastKg)); } }

    private bool _istAktiv = true;
    [Column("ist_aktiv")]
    public bool IstAktiv { get => _istAktiv; set { _istAktiv = value; OnPropertyChanged(nameof(IstAktiv)); } }

    private int _sortOrder;
    [Column("sort_order")]
    public int SortOrder { get => _sortOrder; set { _sortOrder = value; OnPropertyChanged(nameof(SortOrder)); } }

    // Computed
    [JsonIgnore]
    public string MasseAnzeige => $"{LaengeCm:N0} × {BreiteCm:N0} × {HoeheCm:N0} cm";
}
