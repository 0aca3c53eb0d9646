/*
 * Maps a row of versand_services onto a VersandBaseModel whose setters each store the value and
 * raise PropertyChanged with the property's name. Each service row refers to a carrier through
 * CarrierId and carries a code, a display name, flags for active, international, express and
 * returns, optional weight, length and girth limits, and a sort position.
 */
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Versand;

[Table("versand_services")]
public class VersandServiceModel : VersandBaseModel
{
    private int _id;
    [PrimaryKey("id", false)]
    public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

    /// <summary>
    /// A plain int rather than a nullable one, so a service row always has a carrier id, which is
    /// zero when it is not set.
    /// </summary>
    private int _carrierId;
    [Column("carrier_id")]
    public int CarrierId { get => _carrierId; set { _carrierId = value; OnPropertyChanged(nameof(CarrierId)); } }

    private string _code = "";
    [Column("code")]
    public string Code { get => _code; set { _code = value; OnPropertyChanged(nameof(Code)); } }

    private string _name = "";
    [Column("name")]
    public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); } }

    /// <summary>
    /// New instances start active, while the other flags start false.
    /// </summary>
    private bool _istAktiv = true;
    [Column("ist_aktiv")]
    public bool IstAktiv { get => _istAktiv; set { _istAktiv = value; OnPropertyChanged(nameof(IstAktiv)); } }

    private bool _istInternational;
    [Column("ist_international")]
    public bool IstInternational { get => _istInternational; set { _istInternational = value; OnPropertyChanged(nameof(IstInternational)); } }

    /// <summary>
    /// The three maximum values are nullable decimals, so a row can leave any of them empty;
    /// callers need a null check before doing arithmetic or comparisons with them.
    /// </summary>
    private decimal? _maxGewichtKg;
    [Column("max_gewicht_kg")]
    public decimal? MaxGewichtKg { get => _maxGewichtKg; set { _maxGewichtKg = value; OnPropertyChanged(nameof(MaxGewichtKg)); } }

    private decimal? _maxLaengeCm;
    [Column("max_laenge_cm")]
    public decimal? MaxLaengeCm { get => _maxLaengeCm; set { _maxLaengeCm = value; OnPropertyChanged(nameof(MaxLaengeCm)); } }

    private decimal? _maxGurtmassCm;
    [Column("max_gurtmass_cm")]
    public decimal? MaxGurtmassCm { get => _maxGurtmassCm; set { _maxGurtmassCm = value; OnPropertyChanged(nameof(MaxGurtmassCm)); } }

    private bool _istExpress;
    [Column("ist_express")]
    public bool IstExpress { get => _istExpress; set { _istExpress = value; OnPropertyChanged(nameof(IstExpress)); } }

    private bool _istRetoure;
    [Column("ist_retoure")]
    public bool IstRetoure { get => _istRetoure; set { _istRetoure = value; OnPropertyChanged(nameof(IstRetoure)); } }

    private int _sortOrder;
    [Column("sort_order")]
    public int SortOrder { get => _sortOrder; set { _sortOrder = value; OnPropertyChanged(nameof(SortOrder)); } }
}
