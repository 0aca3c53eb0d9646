/*
 * Records one stock movement of a consumption article: its quantity, its optional source and
 * target locations, and the person, department, cost centre and reference it is booked against.
 * The kind is stored as the int column bewegung_typ and exposed as the VerbrauchsBewegungTyp enum
 * through Typ. Richtung turns kind and locations into a sign: +1 for stock added, -1 for stock
 * removed, 0 for neither. IstZugang and IstAbgang read that sign, and because Richtung is static
 * it can be called without an instance. Display names sit next to their ids as separate columns.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels;

[Table("verbrauchsbewegungen")]
public class VerbrauchsBewegung : BaseModel, INotifyPropertyChanged
{
    private int _id;
    [PrimaryKey("id", false)] public int Id { get => _id; set { _id = value; OnPropertyChanged(); } }

    private int _firmaId;
    [Column("firma_id")] public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(); } }

    private int _verbrauchsArtikelId;
    [Column("verbrauchsartikel_id")] public int VerbrauchsArtikelId { get => _verbrauchsArtikelId; set { _verbrauchsArtikelId = value; OnPropertyChanged(); } }

    private int? _vonLagerortId;
    /// <summary>
    /// Both location ids are nullable; the fallback arm of Richtung decides by which of them is
    /// set.
    /// </summary>
    [Column("von_lagerort_id")] public int? VonLagerortId { get => _vonLagerortId; set { _vonLagerortId = value; OnPropertyChanged(); } }

    private int? _nachLagerortId;
    [Column("nach_lagerort_id")] public int? NachLagerortId { get => _nachLagerortId; set { _nachLagerortId = value; OnPropertyChanged(); } }

    private int _bewegungTyp;
    /// <summary>
    /// Also raises Typ, because Typ is read from this field.
    /// </summary>
    [Column("bewegung_typ")] public int BewegungTyp { get => _bewegungTyp; set { _bewegungTyp = value; OnPropertyChanged(); OnPropertyChanged(nameof(Typ)); } }

    private int _menge;
    /// <summary>
    /// Stored as given; whether the movement adds or removes stock comes from Richtung, not from
    /// the sign of Menge.
    /// </summary>
    [Column("menge")] public int Menge { get => _menge; set { _menge = value; OnPropertyChanged(); } }

    private string _einheit = "Stk.";
    [Column("einheit")] public string Einheit { get => _einheit; set { _einheit = value; OnPropertyChanged(); } }

    private int? _mitarbeiterId;
    [Column("mitarbeiter_id")] public int? MitarbeiterId { get => _mitarbeiterId; set { _mitarbeiterId = value; OnPropertyChanged(); } }

    private string _mitarbeiterName = "";
    [Column("mitarbeiter_name")] public string MitarbeiterName { get => _mitarbeiterName; set { _mitarbeiterName = value; OnPropertyChanged(); } }

    private int? _abteilungId;
    [Column("abteilung_id")] public int? AbteilungId { get => _abteilungId; set { _abteilungId = value; OnPropertyChanged(); } }

    private string _abteilungName = "";
    [Column("abteilung_name")] public string AbteilungName { get => _abteilungName; set { _abteilungName = value; OnPropertyChanged(); } }

    private int? _kostenstelleId;
    [Column("kostenstelle_id")] public int? KostenstelleId { get => _kostenstelleId; set { _kostenstelleId = value; OnPropertyChanged(); } }

    private string _kostenstelleName = "";
    [Column("kostenstelle_name")] public string KostenstelleName { get => _kostenstelleName; set { _kostenstelleName = value; OnPropertyChanged(); } }

    private string _projektId = "";
    [Column("projekt_id")] public string ProjektId { get => _projektId; set { _projektId = value; OnPropertyChanged(); } }

    private string _referenznummer = "";
    [Column("referenznummer")] public string Referenznummer { get => _referenznummer; set { _referenznummer = value; OnPropertyChanged(); } }

    private string _verwendungszweck = "";
    [Column("verwendungszweck")] public string Verwendungszweck { get => _verwendungszweck; set { _verwendungszweck = value; OnPropertyChanged(); } }

    private string _bemerkung = "";
    [Column("bemerkung")] public string Bemerkung { get => _bemerkung; set { _bemerkung = value; OnPropertyChanged(); } }

    private DateTime _zeitstempel;
    [Column("zeitstempel")] public DateTime Zeitstempel { get => _zeitstempel; set { _zeitstempel = value; OnPropertyChanged(); } }

    private Guid _benutzerId;
    /// <summary>
    /// Non-nullable, so a new instance holds Guid.Empty until it is set.
    /// </summary>
    [Column("benutzer_id")] public Guid BenutzerId { get => _benutzerId; set { _benutzerId = value; OnPropertyChanged(); } }

    [JsonIgnore]
    public VerbrauchsBewegungTyp Typ
    {
        // The cast does no check; an int with no enum member becomes an unnamed value, which
        // Richtung handles in its fallback arm.
        get => (VerbrauchsBewegungTyp)BewegungTyp;
        // Writes only when the value differs, and goes through BewegungTyp so that both
        // BewegungTyp and Typ are raised.
        set { if ((int)value != BewegungTyp) BewegungTyp = (int)value; }
    }

    [JsonIgnore]
    public bool IstZugang => Richtung(Typ, VonLagerortId, NachLagerortId) > 0;

    [JsonIgnore]
    public bool IstAbgang => Richtung(Typ, VonLagerortId, NachLagerortId) < 0;

    /// <summary>
    /// For any other kind, a source with no target gives -1; otherwise Inventur gives -1 and every
    /// other kind +1. For example, Inventur with only a target gives -1, and an unlisted kind with
    /// both ids set gives +1.
    /// </summary>
    public static int Richtung(VerbrauchsBewegungTyp typ, int? vonLagerortId, int? nachLagerortId) => typ switch
    {
        VerbrauchsBewegungTyp.Wareneingang or VerbrauchsBewegungTyp.Rueckgabe => +1,
        VerbrauchsBewegungTyp.Entnahme => -1,
        VerbrauchsBewegungTyp.Umbuchung => 0,
        _ => vonLagerortId.HasValue && !nachLagerortId.HasValue ? -1 : (typ != VerbrauchsBewegungTyp.Inventur ? +1 : -1)
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
