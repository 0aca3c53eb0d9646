/*
 * Defines the stored rows for work report item lines and quality-assurance details, the fixed QS
 * choice lists, and the checks run when a fitter submits a report. Both table models keep private
 * backing fields and raise PropertyChanged through a Set helper only when a value actually
 * changes, and their string setters store null as an empty string. ArbeitsberichtQsAuswahl
 * supplies the options for the QS detail fields and can append an existing value so that an older
 * saved choice still appears. ArbeitsberichtRegeln validates a submit against the report's current
 * status and result, and decides whether a follow-up job card may be created.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using Newtonsoft.Json;
using Supabase.Postgrest;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Arbeitsberichte;
#region ArbeitsberichtPosition
/// <summary>
/// arbeitsbericht_positionen Basismodell.
/// </summary>
[Table("arbeitsbericht_positionen")]
public class ArbeitsberichtPosition : BaseModel, INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields hold the column values; the properties read them directly and write through
    /// Set so that bindings see each real change.
    /// </summary>
    int _id;
    int _firmaId;
    int _arbeitsberichtId;
    int _positionsNr;
    int? _produktId;
    /// <summary>
    /// String fields start empty, matching the setters that store null as an empty string, so reads
    /// through these properties never return null.
    /// </summary>
    string _artikelNr = "";
    string _benennung = "";
    decimal _menge;
    string _einheit = "";
    string _hauptlager = "";
    string _hauptlagerplatz = "";
    string _anlage = "";
    string _charge = "";
    string _tracking = "";
    string _urspruenglicherArtikel = "";

#region INotifyPropertyChanged
    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the event with the property name passed by each setter, and does nothing when there
    /// are no subscribers.
    /// </summary>
    void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Compares with the default equality comparer for T before writing, so assigning an equal
    /// value leaves the field untouched and raises no event. The result is true only when the field
    /// changed.
    /// </summary>
    bool Set<T>(ref T field, T value, string name)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
#endregion
    /// <summary>
    /// Primärschlüssel, Supabase.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id
    {
        get => _id;
        // Even the key notifies, so a bound view refreshes when the key is assigned.
        set => Set(ref _id, value, nameof(Id));
    }

    /// <summary>
    /// firma_id.
    /// </summary>
    [Column("firma_id")]
    public int FirmaId
    {
        get => _firmaId;
        set => Set(ref _firmaId, value, nameof(FirmaId));
    }

    /// <summary>
    /// Fremdschlüssel zur Arbeitsbericht-Entität.
    /// </summary>
    [Column("arbeitsbericht_id")]
    public int ArbeitsberichtId
    {
        get => _arbeitsberichtId;
        set => Set(ref _arbeitsberichtId, value, nameof(ArbeitsberichtId));
    }

    /// <summary>
    /// Positionsnummer innerhalb des Arbeitsberichts.
    /// </summary>
    [Column("positions_nr")]
    public int PositionsNr
    {
        get => _positionsNr;
        set => Set(ref _positionsNr, value, nameof(PositionsNr));
    }

    /// <summary>
    /// Produktreferenz (Supabase Produkt Id).
    /// </summary>
    [Column("produkt_id")]
    public int? ProduktId
    {
        get => _produktId;
        // Unlike the text properties, null is stored as is, so a position can exist without a
        // product reference.
        set => Set(ref _produktId, value, nameof(ProduktId));
    }

    /// <summary>
    /// Artikelnummer-Klartext (Snapshot zum Zeitkopie).
    /// </summary>
    [Column("artikel_nr")]
    public string ArtikelNr
    {
        get => _artikelNr;
        // Null becomes an empty string before the equality check, so setting null on an already
        // empty value raises no event.
        set => Set(ref _artikelNr, value ?? "", nameof(ArtikelNr));
    }

    /// <summary>
    /// Bezeichnung/Benennung des positionsbezogenen Produkts.
    /// </summary>
    [Column("benennung")]
    public string Benennung
    {
        get => _benennung;
        set => Set(ref _benennung, value ?? "", nameof(Benennung));
    }

    /// <summary>
    /// Mengenwert bezogen auf die Positionseinheit.
    /// </summary>
    [Column("menge")]
    [Attributes.SqlDecimal(18, 3)]
    public decimal Menge
    {
        get => _menge;
        // Decimal equality ignores scale, so changing 1.0 to 1.00 counts as no change, keeps 1.0
        // and raises no event.
        set => Set(ref _menge, value, nameof(Menge));
    }

    /// <summary>
    /// Einheit, z. B. Stk oder kg.
    /// </summary>
    [Column("einheit")]
    public string Einheit
    {
        get => _einheit;
        set => Set(ref _einheit, value ?? "", nameof(Einheit));
    }

    /// <summary>
    /// Hauptlager-Bezeichnung der Position.
    /// </summary>
    [Column("hauptlager")]
    public string Hauptlager
    {
        get => _hauptlager;
        set => Set(ref _hauptlager, value ?? "", nameof(Hauptlager));
    }

    /// <summary>
    /// Lagerplatz-Bezeichnung der Position.
    /// </summary>
    [Column("hauptlagerplatz")]
    public string Hauptlagerplatz
    {
        get => _hauptlagerplatz;
        set => Set(ref _hauptlagerplatz, value ?? "", nameof(Hauptlagerplatz));
    }

    /// <summary>
    /// Anlage/Standort-Text.
    /// </summary>
    [Column("anlage")]
    public string Anlage
    {
        get => _anlage;
        set => Set(ref _anlage, value ?? "", nameof(Anlage));
    }

    /// <summary>
    /// Chargennummer.
    /// </summary>
    [Column("charge")]
    public string Charge
    {
        get => _charge;
        set => Set(ref _charge, value ?? "", nameof(Charge));
    }

    /// <summary>
    /// Tracking- oder Seriennummer.
    /// </summary>
    [Column("tracking")]
    public string Tracking
    {
        get => _tracking;
        set => Set(ref _tracking, value ?? "", nameof(Tracking));
    }

    /// <summary>
    /// Klartext des ursprünglich gelieferten Artikels.
    /// </summary>
    [Column("urspruenglicher_artikel")]
    public string UrspruenglicherArtikel
    {
        get => _urspruenglicherArtikel;
        set => Set(ref _urspruenglicherArtikel, value ?? "", nameof(UrspruenglicherArtikel));
    }
}
#endregion
#region ArbeitsberichtQsAuswahl
/// <summary>
/// Vordefinierte Auswahlwerte fuer das Qualitaetssicherungs-Protokoll.
/// </summary>
public static class ArbeitsberichtQsAuswahl
{
    /// <summary>
    /// Wer ist verantwortlich?
    /// </summary>
    public static IReadOnlyList<string> UrsacheBetroffener { get; } =
        ["Kunde", "Lieferant", "Produktion", "Montage", "Versand", "Lager", "Intern", "Unbekannt"];

    /// <summary>
    /// Wo oder wann wurde der Fehler erkannt?
    /// </summary>
    public static IReadOnlyList<string> Fehlerauftreten { get; } =
        [
            "Beim Kunden", "Beim Versand", "Im Wareneingang", "In der Fertigung",
            "Bei der Montage", "Bei interner QS", "Im Lager", "Unbekannt"
        ];

    /// <summary>
    /// Wohin wurde das Produkt zurückgesendet?
    /// </summary>
    public static IReadOnlyList<string> RuecklieferungArten { get; } =
        ["Zurück an Kunden", "Zurück an Lieferanten", "Interne Rücklieferung", "Keine Rücklieferung"];

    /// <summary>
    /// Welche Maßnahme wurde geplant oder durchgeführt?
    /// </summary>
    public static IReadOnlyList<string> Vorgehensweisen { get; } =
        ["Reparatur", "Herstellung", "Nacharbeit", "Austausch", "Prüfung", "Verschrottung"];

    /// <summary>
    /// Wer muss die Kosten tragen?
    /// </summary>
    public static IReadOnlyList<string> Kostenzuordnungen { get; } =
        [
            "Berechnung an Kunden", "Garantie / Gewährleistung", "Kosten an Lieferanten",
            "Interne Kosten", "Kulanz", "Noch ungeklärt"
        ];

    /// <summary>
    /// Ergänzt bestehende Zusatzwerte aus älteren Berichten, ohne Duplikate anzuzeigen.
    /// </summary>
    public static IReadOnlyList<string> MitBestehendemWert(
        IReadOnlyList<string> standardwerte,
        string? bestehenderWert)
    {
        // A null list is rejected, while a null or blank existing value is allowed and simply
        // returns the defaults.
        ArgumentNullException.ThrowIfNull(standardwerte);
        // Trimming before both the check and the append keeps padded older values from showing up
        // as near-duplicates.
        var wert = bestehenderWert?.Trim();
        // For example, for Vorgehensweisen and " reparatur " the trimmed text equals "Reparatur"
        // when case is ignored, so the same six-entry list instance is returned unchanged.
        if (string.IsNullOrWhiteSpace(wert) ||
            standardwerte.Any(x => string.Equals(x, wert, StringComparison.OrdinalIgnoreCase)))
            return standardwerte;

        // An unknown value such as "Umbau" yields a new seven-entry array with that value last,
        // and the shared default list itself is not modified.
        return standardwerte.Concat([wert]).ToArray();
    }
}
#endregion
#region ArbeitsberichtQsDetails
/// <summary>
/// Qualitätssicherungs-Datenmodell für monteurfreundliche Erfassung.
/// </summary>
[Table("arbeitsbericht_qs_details")]
public class ArbeitsberichtQsDetails : BaseModel, INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields for the QS columns; this class does not restrict the choice texts to the
    /// ArbeitsberichtQsAuswahl lists.
    /// </summary>
    int _id;
    int _firmaId;
    int _arbeitsberichtId;
    /// <summary>
    /// Null means there is no processor reference; the name snapshot is a separate text field and
    /// is not derived from this id here.
    /// </summary>
    int? _qsBearbeiterId;
    string _qsBearbeiterNameSnapshot = "";
    string _ursacheBetroffener = "";
    string _fehlerauftreten = "";
    string _ruecklieferungArt = "";
    string _vorgehensweise = "";
    string _kostenzuordnung = "";
    /// <summary>
    /// Nullable dates compare through the default comparer, and DateTime equality looks at ticks
    /// only, so a change of Kind alone raises no event.
    /// </summary>
    DateTime? _herstelldatum;
    DateTime? _obsoledatum;
    string _qsBemerkung = "";
    string _kundendienstLoesung = "";

    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;
    void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// Uses the same change-only notification as ArbeitsberichtPosition: equal values neither write
    /// the field nor raise PropertyChanged.
    /// </summary>
    bool Set<T>(ref T field, T value, string name)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    /// <summary>Primärschlüssel, Supabase.</summary>
    [PrimaryKey("id", false)]
    public int Id { get => _id; set => Set(ref _id, value, nameof(Id)); }
    /// <summary>firma_id.</summary>
    [Column("firma_id")]
    public int FirmaId { get => _firmaId; set => Set(ref _firmaId, value, nameof(FirmaId)); }
    /// <summary>Fremdschlüssel zur Arbeitsberichte-Entität.</summary>
    [Column("arbeitsbericht_id")]
    public int ArbeitsberichtId { get => _arbeitsberichtId; set => Set(ref _arbeitsberichtId, value, nameof(ArbeitsberichtId)); }
    /// <summary>Mitarbeiterreferenz des QS-Bearbeiters aus dem Arbeitsbericht-Datenkoffer.</summary>
    [Column("qs_bearbeiter_id")]
    public int? QsBearbeiterId { get => _qsBearbeiterId; set => Set(ref _qsBearbeiterId, value, nameof(QsBearbeiterId)); }
    /// <summary>Angezeigter QS-Bearbeiter zum Zeitpunkt der Erfassung.</summary>
    [Column("qs_bearbeiter_name_snapshot")]
    public string QsBearbeiterNameSnapshot { get => _qsBearbeiterNameSnapshot; set => Set(ref _qsBearbeiterNameSnapshot, value ?? "", nameof(QsBearbeiterNameSnapshot)); }
    /// <summary>Wer ist verantwortlich?</summary>
    [Column("ursache_betroffener")]
    public string UrsacheBetroffener { get => _ursacheBetroffener; set => Set(ref _ursacheBetroffener, value ?? "", nameof(UrsacheBetroffener)); }
    /// <summary>Wo oder wann wurde der Fehler erkannt?</summary>
    [Column("fehlerauftreten")]
    public string Fehlerauftreten { get => _fehlerauftreten; set => Set(ref _fehlerauftreten, value ?? "", nameof(Fehlerauftreten)); }
    /// <summary>Wohin wurde das Produkt zurückgesendet?</summary>
    [Column("ruecklieferung_art")]
    public string RuecklieferungArt { get => _ruecklieferungArt; set => Set(ref _ruecklieferungArt, value ?? "", nameof(RuecklieferungArt)); }
    /// <summary>Welche Maßnahme wurde geplant oder durchgeführt?</summary>
    [Column("vorgehensweise")]
    public string Vorgehensweise { get => _vorgehensweise; set => Set(ref _vorgehensweise, value ?? "", nameof(Vorgehensweise)); }
    /// <summary>Wer muss die Kosten tragen?</summary>
    [Column("kostenzuordnung")]
    public string Kostenzuordnung { get => _kostenzuordnung; set => Set(ref _kostenzuordnung, value ?? "", nameof(Kostenzuordnung)); }
    /// <summary>Herstelldatum.</summary>
    [Column("herstelldatum")]
    public DateTime? Herstelldatum { get => _herstelldatum; set => Set(ref _herstelldatum, value, nameof(Herstelldatum)); }
    /// <summary>Obsoledatum.</summary>
    [Column("obsoledatum")]
    public DateTime? Obsoledatum { get => _obsoledatum; set => Set(ref _obsoledatum, value, nameof(Obsoledatum)); }
    /// <summary>Detailbeschreibung der QS.</summary>
    [Column("qs_bemerkung")]
    public string QsBemerkung { get => _qsBemerkung; set => Set(ref _qsBemerkung, value ?? "", nameof(QsBemerkung)); }
    /// <summary>Durchgeführte Lösung des monteurs/Kundendienstes.</summary>
    [Column("kundendienst_loesung")]
    public string KundendienstLoesung { get => _kundendienstLoesung; set => Set(ref _kundendienstLoesung, value ?? "", nameof(KundendienstLoesung)); }
}
#endregion
#region ArbeitsberichtRegeln
/// <summary>
/// Prüft Monteur-Eingaben, bevor ein verbindlicher Workflow-Commit ausgeführt wird.
/// </summary>
public static class ArbeitsberichtRegeln
{
    /// <summary>Prüft die Pflichtfelder am Monteursubmit.</summary>
    public static void ValidiereSubmit(Arbeitsbericht bericht, ArbeitsberichtSubmit submit)
    {
        // Both arguments are required, and a null throws before any rule is checked.
        ArgumentNullException.ThrowIfNull(bericht);
        ArgumentNullException.ThrowIfNull(submit);

        // The status check comes first, so a report already marked Erledigt is rejected even when
        // the submit is otherwise complete.
        if (bericht.Status == ArbeitsberichtStatus.Erledigt)
            throw new ValidationException("Ein erledigter Arbeitsbericht kann nicht erneut eingereicht werden.");

        // Offen counts as no result, so the fitter must choose a concrete outcome.
        if (submit.Ergebnis == ArbeitsberichtErgebnis.Offen)
            throw new ValidationException("Ein Ergebnis muss angegeben werden.");

        // Text that holds only whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(submit.DurchgefuehrteArbeiten))
            throw new ValidationException("Durchgeführte Arbeiten sind erforderlich.");

        // A defect report is required only for KlaerungErforderlich, and other results may leave
        // Mangelbericht empty. The checks stop at the first failure, so each call reports at most
        // one message.
        if (submit.Ergebnis == ArbeitsberichtErgebnis.KlaerungErforderlich &&
            string.IsNullOrWhiteSpace(submit.Mangelbericht))
            throw new ValidationException("Für klärungsbedürftige Berichte ist ein Mangelbericht erforderlich.");
    }

    /// <summary>
    /// Bestimmt, ob eine automatische Folgelaufkarte erstellt werden soll.
    /// </summary>
    public static bool KannFolgelaufkarteErstelltWerden(Arbeitsbericht? aktuellerBericht)
    {
        // Without a current report nothing blocks a follow-up card, so the answer is true.
        if (aktuellerBericht is null)
            return true;

        // Returns true only when the result is anything but AllesInOrdnung and the status is
        // neither BereitFuerBuero nor Erledigt. For example, a report with result Offen in any
        // other status allows a follow-up card.
        return aktuellerBericht.Ergebnis != ArbeitsberichtErgebnis.AllesInOrdnung &&
            aktuellerBericht.Status is not ArbeitsberichtStatus.BereitFuerBuero and not ArbeitsberichtStatus.Erledigt;
    }
}
#endregion
