/*
 * Holds the header row of a work report, mapped to the "arbeitsberichte" table through Postgrest
 * column attributes, and raises PropertyChanged for every real change so bound views refresh.
 * Every setter goes through the shared Set helper, which compares old and new values with the
 * default equality comparer and notifies only when they differ. Each enum property is an unmapped,
 * JSON-ignored view over an integer column. Writing either side stores the int, and a change
 * raises notifications for both names. String setters turn null into an empty string, so readers
 * never get null text from these properties.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using TableAttribute = Supabase.Postgrest.Attributes.TableAttribute;
using ColumnAttribute = Supabase.Postgrest.Attributes.ColumnAttribute;
using Supabase.Postgrest.Models;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using BribeRio.SharedModels.Attributes;

namespace BribeRio.SharedModels.Arbeitsberichte;

/// <summary>
/// Kopf des eigenständigen Arbeitsbericht-Vertrags.
/// </summary>
[Table("arbeitsberichte")]
public class Arbeitsbericht : BaseModel, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// Returns true only when the value actually changed. The int-backed setters use that result to
    /// raise a second notification for their enum view. For example, setting StatusWert from 2 to 2
    /// returns false and raises nothing.
    /// </summary>
    private bool Set<T>(ref T field, T value, string name)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; OnPropertyChanged(name); return true;
    }

    private int _id, _firmaId, _reparaturId, _generation, _statusWert, _ergebnisWert, _aktuellerBereichWert, _pdfStatusWert;
    private string _nummer = "", _berichtQrToken = "", _mangelbericht = "", _titel = "", _beschreibung = "";
    private string _aufgetreteneProbleme = "", _durchgefuehrteArbeiten = "", _kundendienstLoesung = "";
    private int? _reparaturLaufkarteId, _mitarbeiterId, _bueroBearbeiterId, _rechnungDokumentId;
    private string _mitarbeiterNameSnapshot = "", _bueroBearbeiterNameSnapshot = "";
    private DateTime? _eingereichtAmUtc, _bueroAbgeschlossenAmUtc;
    /// <summary>
    /// Both timestamps start at the UTC time the instance is constructed. A new report that never
    /// assigns them still carries its build time, while values loaded from the table overwrite
    /// them.
    /// </summary>
    private DateTime _erstelltAmUtc = DateTime.UtcNow, _geaendertAmUtc = DateTime.UtcNow;
    private string _pdfPfad = "", _pdfFehler = "";
    private DateTime? _pdfErstelltAmUtc;
    private long _rowVersion;

    /// <summary>
    /// The false flag on PrimaryKey keeps Id out of insert payloads, so the database supplies the
    /// key for new rows.
    /// </summary>
    [PrimaryKey("id", false)] public int Id { get => _id; set => Set(ref _id, value, nameof(Id)); }
    [Column("firma_id")] public int FirmaId { get => _firmaId; set => Set(ref _firmaId, value, nameof(FirmaId)); }
    /// <summary>
    /// Null is replaced by "" before the comparison, so assigning null to an already empty number
    /// raises no notification.
    /// </summary>
    [Column("nummer")] public string Nummer { get => _nummer; set => Set(ref _nummer, value ?? "", nameof(Nummer)); }
    [Column("reparatur_id")] public int ReparaturId { get => _reparaturId; set => Set(ref _reparaturId, value, nameof(ReparaturId)); }
    [Column("generation")] public int Generation { get => _generation; set => Set(ref _generation, value, nameof(Generation)); }
    [Column("reparatur_laufkarte_id")] public int? ReparaturLaufkarteId { get => _reparaturLaufkarteId; set => Set(ref _reparaturLaufkarteId, value, nameof(ReparaturLaufkarteId)); }
    [Column("bericht_qr_token")] public string BerichtQrToken { get => _berichtQrToken; set => Set(ref _berichtQrToken, value ?? "", nameof(BerichtQrToken)); }

    /// <summary>
    /// The integer is what travels to the status column. When it really changes, a Status
    /// notification follows so that bindings to the enum view refresh too.
    /// </summary>
    [Column("status")] public int StatusWert { get => _statusWert; set { if (Set(ref _statusWert, value, nameof(StatusWert))) OnPropertyChanged(nameof(Status)); } }
    /// <summary>
    /// The cast does no validation, so an integer with no matching enum member passes through
    /// unchanged. Writing Status routes through StatusWert, which keeps the column and the enum
    /// from disagreeing.
    /// </summary>
    [NotMapped, JsonIgnore] public ArbeitsberichtStatus Status { get => (ArbeitsberichtStatus)StatusWert; set => StatusWert = (int)value; }
    [Column("ergebnis")] public int ErgebnisWert { get => _ergebnisWert; set { if (Set(ref _ergebnisWert, value, nameof(ErgebnisWert))) OnPropertyChanged(nameof(Ergebnis)); } }
    [NotMapped, JsonIgnore] public ArbeitsberichtErgebnis Ergebnis { get => (ArbeitsberichtErgebnis)ErgebnisWert; set => ErgebnisWert = (int)value; }
    [Column("aktueller_bereich")] public int AktuellerBereichWert { get => _aktuellerBereichWert; set { if (Set(ref _aktuellerBereichWert, value, nameof(AktuellerBereichWert))) OnPropertyChanged(nameof(AktuellerBereich)); } }
    [NotMapped, JsonIgnore] public ArbeitsberichtBereich AktuellerBereich { get => (ArbeitsberichtBereich)AktuellerBereichWert; set => AktuellerBereichWert = (int)value; }

    [Column("mangelbericht")] public string Mangelbericht { get => _mangelbericht; set => Set(ref _mangelbericht, value ?? "", nameof(Mangelbericht)); }
    [Column("titel")] public string Titel { get => _titel; set => Set(ref _titel, value ?? "", nameof(Titel)); }
    [Column("beschreibung")] public string Beschreibung { get => _beschreibung; set => Set(ref _beschreibung, value ?? "", nameof(Beschreibung)); }
    [Column("aufgetretene_probleme")] public string AufgetreteneProbleme { get => _aufgetreteneProbleme; set => Set(ref _aufgetreteneProbleme, value ?? "", nameof(AufgetreteneProbleme)); }
    [Column("durchgefuehrte_arbeiten")] public string DurchgefuehrteArbeiten { get => _durchgefuehrteArbeiten; set => Set(ref _durchgefuehrteArbeiten, value ?? "", nameof(DurchgefuehrteArbeiten)); }
    [Column("kundendienst_loesung")] public string KundendienstLoesung { get => _kundendienstLoesung; set => Set(ref _kundendienstLoesung, value ?? "", nameof(KundendienstLoesung)); }

    /// <summary>
    /// The person ids are nullable and stay null until assigned. The matching name snapshots are
    /// plain text, kept separately from the ids.
    /// </summary>
    [Column("mitarbeiter_id")] public int? MitarbeiterId { get => _mitarbeiterId; set => Set(ref _mitarbeiterId, value, nameof(MitarbeiterId)); }
    [Column("buero_bearbeiter_id")] public int? BueroBearbeiterId { get => _bueroBearbeiterId; set => Set(ref _bueroBearbeiterId, value, nameof(BueroBearbeiterId)); }
    [Column("mitarbeiter_name_snapshot")] public string MitarbeiterNameSnapshot { get => _mitarbeiterNameSnapshot; set => Set(ref _mitarbeiterNameSnapshot, value ?? "", nameof(MitarbeiterNameSnapshot)); }
    [Column("buero_bearbeiter_name_snapshot")] public string BueroBearbeiterNameSnapshot { get => _bueroBearbeiterNameSnapshot; set => Set(ref _bueroBearbeiterNameSnapshot, value ?? "", nameof(BueroBearbeiterNameSnapshot)); }
    /// <summary>
    /// These submission and completion timestamps stay null until set, unlike the created and
    /// changed times, which always hold a value.
    /// </summary>
    [Column("eingereicht_am_utc")] public DateTime? EingereichtAmUtc { get => _eingereichtAmUtc; set => Set(ref _eingereichtAmUtc, value, nameof(EingereichtAmUtc)); }
    [Column("buero_abgeschlossen_am_utc")] public DateTime? BueroAbgeschlossenAmUtc { get => _bueroAbgeschlossenAmUtc; set => Set(ref _bueroAbgeschlossenAmUtc, value, nameof(BueroAbgeschlossenAmUtc)); }
    [Column("erstellt_am_utc")] public DateTime ErstelltAmUtc { get => _erstelltAmUtc; set => Set(ref _erstelltAmUtc, value, nameof(ErstelltAmUtc)); }
    [Column("geaendert_am_utc")] public DateTime GeaendertAmUtc { get => _geaendertAmUtc; set => Set(ref _geaendertAmUtc, value, nameof(GeaendertAmUtc)); }

    [Column("rechnung_dokument_id")] public int? RechnungDokumentId { get => _rechnungDokumentId; set => Set(ref _rechnungDokumentId, value, nameof(RechnungDokumentId)); }

    /// <summary>
    /// This follows the same pattern as StatusWert: the int column is the stored truth and
    /// PdfStatus is its enum view, with both names notified on a change.
    /// </summary>
    [Column("pdf_status")] public int PdfStatusWert { get => _pdfStatusWert; set { if (Set(ref _pdfStatusWert, value, nameof(PdfStatusWert))) OnPropertyChanged(nameof(PdfStatus)); } }
    [NotMapped, JsonIgnore] public ArbeitsberichtPdfStatus PdfStatus { get => (ArbeitsberichtPdfStatus)PdfStatusWert; set => PdfStatusWert = (int)value; }
    [Column("pdf_pfad")] public string PdfPfad { get => _pdfPfad; set => Set(ref _pdfPfad, value ?? "", nameof(PdfPfad)); }
    [Column("pdf_fehler")] public string PdfFehler { get => _pdfFehler; set => Set(ref _pdfFehler, value ?? "", nameof(PdfFehler)); }
    [Column("pdf_erstellt_am_utc")] public DateTime? PdfErstelltAmUtc { get => _pdfErstelltAmUtc; set => Set(ref _pdfErstelltAmUtc, value, nameof(PdfErstelltAmUtc)); }

    /// <summary>
    /// Read and written like the other columns, but it also carries the SkipSqlSchemaMigration
    /// marker next to its column mapping.
    /// </summary>
    [Column("row_version"), SkipSqlSchemaMigration] public long RowVersion { get => _rowVersion; set => Set(ref _rowVersion, value, nameof(RowVersion)); }
}
