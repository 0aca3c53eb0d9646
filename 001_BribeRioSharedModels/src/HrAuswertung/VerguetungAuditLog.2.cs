/*
 * Maps one row of HR_VerguetungAuditLog. Each row records a single change: the affected firm,
 * employee and row referenced by VerguetungId, the action and field, the old and new values as
 * text, and who made the change and when. As in the compensation model, the setters raise
 * PropertyChanged only when the new value actually differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.HrAuswertung;

[Table("HR_VerguetungAuditLog")]
public class VerguetungAuditLog : BaseModel, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string name = "")
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private int id;
    /// <summary>
    /// As with the compensation model, false keeps Id out of inserts so the database assigns it.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id
    {
        get => id;
        set { if (id != value) { id = value; OnPropertyChanged(); } }
    }

    private int firma_id;
    [Column("firma_id")]
    public int Firma_Id
    {
        get => firma_id;
        set { if (firma_id != value) { firma_id = value; OnPropertyChanged(); } }
    }

    private int mitarbeiter_id;
    [Column("mitarbeiter_id")]
    public int MitarbeiterId
    {
        get => mitarbeiter_id;
        set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(); } }
    }

    private int verguetung_id;
    [Column("verguetung_id")]
    public int VerguetungId
    {
        get => verguetung_id;
        set { if (verguetung_id != value) { verguetung_id = value; OnPropertyChanged(); } }
    }

    private string aktion = "";
    [Column("aktion")]
    public string Aktion
    {
        get => aktion;
        set { if (aktion != value) { aktion = value; OnPropertyChanged(); } }
    }

    private string feld = "";
    [Column("feld")]
    public string Feld
    {
        get => feld;
        set { if (feld != value) { feld = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Old and new values are stored as strings, so numbers, dates and enum values of any field fit
    /// the same two columns. Both default to empty rather than null.
    /// </summary>
    private string alter_wert = "";
    [Column("alter_wert")]
    public string AlterWert
    {
        get => alter_wert;
        set { if (alter_wert != value) { alter_wert = value; OnPropertyChanged(); } }
    }

    private string neuer_wert = "";
    [Column("neuer_wert")]
    public string NeuerWert
    {
        get => neuer_wert;
        set { if (neuer_wert != value) { neuer_wert = value; OnPropertyChanged(); } }
    }

    private string geaendert_von = "";
    [Column("geaendert_von")]
    public string GeaendertVon
    {
        get => geaendert_von;
        set { if (geaendert_von != value) { geaendert_von = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Defaults to the local time at construction, so a log entry built without setting this field
    /// carries its creation time.
    /// </summary>
    private DateTime geaendert_am = DateTime.Now;
    [Column("geaendert_am")]
    public DateTime GeaendertAm
    {
        get => geaendert_am;
        set { if (geaendert_am != value) { geaendert_am = value; OnPropertyChanged(); } }
    }
}
