/*
 * Maps one cost item of an employee to the Supabase Postgrest table HR_MitarbeiterKosten, with
 * each column attribute naming the database column behind a property. Each column property keeps
 * its value in a private field and raises PropertyChanged only when an assignment actually changes
 * it. Bound views therefore refresh on real edits, while repeated identical assignments raise
 * nothing. KategorieAnzeige and MitarbeiterName are display helpers left out of JSON. The CSV
 * builder reads Datum, KategorieAnzeige, Bezeichnung, Lieferant, Betrag, Herkunft and Bemerkung
 * from this class.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.HrAuswertung;

/// <summary>
/// Sachkostenposition eines Mitarbeiters (Modul 12 – Auswertung).
/// Backing-Tabelle: HR_MitarbeiterKosten.
/// </summary>
[Table("HR_MitarbeiterKosten")]
public class MitarbeiterKostenEintrag : BaseModel, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raises PropertyChanged with the name passed through nameof, and does nothing when no handler
    /// is attached.
    /// </summary>
    protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private int id;
    private int firma_id;
    private int mitarbeiter_id;
    /// <summary>
    /// Defaults for a new item are category Sonstiges and currency EUR. Text columns start as empty
    /// strings instead of null, and ids and Betrag stay zero until set.
    /// </summary>
    private MitarbeiterKostenKategorie kategorie = MitarbeiterKostenKategorie.Sonstiges;
    private string bezeichnung = "";
    private decimal betrag;
    private string waehrung = "EUR";
    private DateTime datum;
    private KostenHerkunft herkunft;
    private int? referenz_beleg_id;
    private int? referenz_verbrauch_id;
    private string lieferant = "";
    private string bemerkung = "";
    private string erstellt_von = "";
    /// <summary>
    /// Both timestamps take the local DateTime.Now when the object is constructed, not when it is
    /// saved.
    /// </summary>
    private DateTime erstellt_am = DateTime.Now;
    private DateTime geaendert_am = DateTime.Now;
    private bool ist_geloescht;

    /// <summary>
    /// The false argument keeps Id out of insert payloads, so the database assigns the key, and a
    /// new item has Id 0 until then.
    /// </summary>
    [PrimaryKeyAttribute("id", false)]
    public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

    [ColumnAttribute("firma_id")]
    public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }

    [ColumnAttribute("mitarbeiter_id")]
    public int MitarbeiterId { get => mitarbeiter_id; set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(nameof(MitarbeiterId)); } } }

    [ColumnAttribute("kategorie")]
    public MitarbeiterKostenKategorie Kategorie { get => kategorie; set { if (kategorie != value) { kategorie = value; OnPropertyChanged(nameof(Kategorie)); } } }

    [ColumnAttribute("bezeichnung")]
    public string Bezeichnung { get => bezeichnung; set { if (bezeichnung != value) { bezeichnung = value; OnPropertyChanged(nameof(Bezeichnung)); } } }

    /// <summary>
    /// Betrag carries no currency itself; the currency code is held in Waehrung. The CSV export
    /// prints Betrag in de-DE N2 format without the currency.
    /// </summary>
    [ColumnAttribute("betrag")]
    public decimal Betrag { get => betrag; set { if (betrag != value) { betrag = value; OnPropertyChanged(nameof(Betrag)); } } }

    [ColumnAttribute("waehrung")]
    public string Waehrung { get => waehrung; set { if (waehrung != value) { waehrung = value; OnPropertyChanged(nameof(Waehrung)); } } }

    [ColumnAttribute("datum")]
    public DateTime Datum { get => datum; set { if (datum != value) { datum = value; OnPropertyChanged(nameof(Datum)); } } }

    [ColumnAttribute("herkunft")]
    public KostenHerkunft Herkunft { get => herkunft; set { if (herkunft != value) { herkunft = value; OnPropertyChanged(nameof(Herkunft)); } } }

    [ColumnAttribute("referenz_beleg_id")]
    public int? ReferenzBelegId { get => referenz_beleg_id; set { if (referenz_beleg_id != value) { referenz_beleg_id = value; OnPropertyChanged(nameof(ReferenzBelegId)); } } }

    [ColumnAttribute("referenz_verbrauch_id")]
    public int? ReferenzVerbrauchId { get => referenz_verbrauch_id; set { if (referenz_verbrauch_id != value) { referenz_verbrauch_id = value; OnPropertyChanged(nameof(ReferenzVerbrauchId)); } } }

    [ColumnAttribute("lieferant")]
    public string Lieferant { get => lieferant; set { if (lieferant != value) { lieferant = value; OnPropertyChanged(nameof(Lieferant)); } } }

    [ColumnAttribute("bemerkung")]
    public string Bemerkung { get => bemerkung; set { if (bemerkung != value) { bemerkung = value; OnPropertyChanged(nameof(Bemerkung)); } } }

    [ColumnAttribute("erstellt_von")]
    public string ErstelltVon { get => erstellt_von; set { if (erstellt_von != value) { erstellt_von = value; OnPropertyChanged(nameof(ErstelltVon)); } } }

    [ColumnAttribute("erstellt_am")]
    public DateTime ErstelltAm { get => erstellt_am; set { if (erstellt_am != value) { erstellt_am = value; OnPropertyChanged(nameof(ErstelltAm)); } } }

    [ColumnAttribute("geaendert_am")]
    public DateTime GeaendertAm { get => geaendert_am; set { if (geaendert_am != value) { geaendert_am = value; OnPropertyChanged(nameof(GeaendertAm)); } } }

    [ColumnAttribute("ist_geloescht")]
    public bool IstGeloescht { get => ist_geloescht; set { if (ist_geloescht != value) { ist_geloescht = value; OnPropertyChanged(nameof(IstGeloescht)); } } }

    /// <summary>
    /// KategorieAnzeige is the enum member name, computed on each read. Setting Kategorie raises
    /// PropertyChanged only for Kategorie, so a binding to KategorieAnzeige does not refresh by
    /// itself. MitarbeiterName below is a plain property with no column attribute and no change
    /// notification.
    /// </summary>
    [JsonIgnore]
    public string KategorieAnzeige => Kategorie.ToString();

    /// <summary>Anzeigename des Mitarbeiters.</summary>
    [JsonIgnore]
    public string MitarbeiterName { get; set; } = "";

}
