/*
 * Maps one row of the versand_services table to an object through Supabase Postgrest attributes.
 * Each property setter stores the new value and then calls OnPropertyChanged from VersandBaseModel
 * with the property's name, so anything bound to the model is told about every change.
 */
using Supabase.Postgrest.Attributes;

namespace BribeRio.SharedModels.Versand
{
[Supabase.Postgrest.Attributes.Table("versand_services")]
public class VersandServiceModel : VersandBaseModel
{
    private int _id;
    private int _carrierId;
    /// <summary>
    /// Code and name start as empty strings rather than null, so a new instance can be read before
    /// any value is set.
    /// </summary>
    private string _code = "";
    private string _name = "";
    /// <summary>
    /// A freshly created service counts as active until IstAktiv is set to false.
    /// </summary>
    private bool _istAktiv = true;
    private bool _istInternational;
    /// <summary>
    /// The three size and weight limits are nullable, so a column with no stored value stays null
    /// instead of becoming 0.
    /// </summary>
    private decimal? _maxGewichtKg;
    private decimal? _maxLaengeCm;
    private decimal? _maxGurtmassCm;
    private bool _istExpress;
    private bool _istRetoure;
    private int _sortOrder;

    /// <summary>
    /// With false as the second argument, the id is not sent when a row is inserted.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id
    {
        get => _id;
        // The change notification fires on every set, even when the new value equals the old one.
        set { _id = value; OnPropertyChanged(nameof(Id)); }
    }

    [Column("carrier_id")]
    public int CarrierId
    {
        get => _carrierId;
        set { _carrierId = value; OnPropertyChanged(nameof(CarrierId)); }
    }

    [Column("code")]
    public string Code
    {
        get => _code;
        set { _code = value; OnPropertyChanged(nameof(Code)); }
    }

    [Column("name")]
    public string Name
    {
        get => _name;
        set { _name = value; OnPropertyChanged(nameof(Name)); }
    }

    [Column("ist_aktiv")]
    public bool IstAktiv
    {
        get => _istAktiv;
        set { _istAktiv = value; OnPropertyChanged(nameof(IstAktiv)); }
    }

    [Column("ist_international")]
    public bool IstInternational
    {
        get => _istInternational;
        set { _istInternational = value; OnPropertyChanged(nameof(IstInternational)); }
    }

    [Column("max_gewicht_kg")]
    public decimal? MaxGewichtKg
    {
        get => _maxGewichtKg;
        set { _maxGewichtKg = value; OnPropertyChanged(nameof(MaxGewichtKg)); }
    }

    [Column("max_laenge_cm")]
    public decimal? MaxLaengeCm
    {
        get => _maxLaengeCm;
        set { _maxLaengeCm = value; OnPropertyChanged(nameof(MaxLaengeCm)); }
    }

    [Column("max_gurtmass_cm")]
    public decimal? MaxGurtmassCm
    {
        get => _maxGurtmassCm;
        set { _maxGurtmassCm = value; OnPropertyChanged(nameof(MaxGurtmassCm)); }
    }

    [Column("ist_express")]
    public bool IstExpress
    {
        get => _istExpress;
        set { _istExpress = value; OnPropertyChanged(nameof(IstExpress)); }
    }

    [Column("ist_retoure")]
    public bool IstRetoure
    {
        get => _istRetoure;
        set { _istRetoure = value; OnPropertyChanged(nameof(IstRetoure)); }
    }

    [Column("sort_order")]
    public int SortOrder
    {
        get => _sortOrder;
        set { _sortOrder = value; OnPropertyChanged(nameof(SortOrder)); }
    }
}
}
