/*
 * Maps one row of the HR_MitarbeiterVerguetung table through Supabase Postgrest attributes. It
 * raises PropertyChanged only when a setter receives a value different from the stored one, so
 * bound views refresh only on real changes. Each entry ties an amount, currency, type and interval
 * to a firm and an employee, with a validity window that starts at GueltigAb and may end at
 * GueltigBis. MonatsBetrag derives a monthly figure from Betrag and Intervall and is kept out of
 * JSON serialization.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.HrAuswertung;

[Table("HR_MitarbeiterVerguetung")]
public class MitarbeiterVerguetung : BaseModel, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the setters pass no argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string name = "")
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private int id;
    /// <summary>
    /// The false flag tells Postgrest not to send the key on insert, which leaves the database to
    /// assign it.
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

    private VerguetungsTyp typ;
    [Column("typ")]
    public VerguetungsTyp Typ
    {
        get => typ;
        set { if (typ != value) { typ = value; OnPropertyChanged(); } }
    }

    private VerguetungsIntervall intervall;
    [Column("intervall")]
    public VerguetungsIntervall Intervall
    {
        get => intervall;
        set { if (intervall != value) { intervall = value; OnPropertyChanged(); } }
    }

    private decimal betrag;
    [Column("betrag")]
    public decimal Betrag
    {
        get => betrag;
        set { if (betrag != value) { betrag = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// A new record defaults to EUR when no currency is set.
    /// </summary>
    private string waehrung = "EUR";
    [Column("waehrung")]
    public string Waehrung
    {
        get => waehrung;
        set { if (waehrung != value) { waehrung = value; OnPropertyChanged(); } }
    }

    private DateTime gueltig_ab;
    [Column("gueltig_ab")]
    public DateTime GueltigAb
    {
        get => gueltig_ab;
        set { if (gueltig_ab != value) { gueltig_ab = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Nullable, so a record can leave the end of its validity unset.
    /// </summary>
    private DateTime? gueltig_bis;
    [Column("gueltig_bis")]
    public DateTime? GueltigBis
    {
        get => gueltig_bis;
        set { if (gueltig_bis != value) { gueltig_bis = value; OnPropertyChanged(); } }
    }

    private string bemerkung = "";
    [Column("bemerkung")]
    public string Bemerkung
    {
        get => bemerkung;
        set { if (bemerkung != value) { bemerkung = value; OnPropertyChanged(); } }
    }

    private string erstellt_von = "";
    [Column("erstellt_von")]
    public string ErstelltVon
    {
        get => erstellt_von;
        set { if (erstellt_von != value) { erstellt_von = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Both timestamps default to local DateTime.Now when the object is constructed, not when it is
    /// saved.
    /// </summary>
    private DateTime erstellt_am = DateTime.Now;
    [Column("erstellt_am")]
    public DateTime ErstelltAm
    {
        get => erstellt_am;
        set { if (erstellt_am != value) { erstellt_am = value; OnPropertyChanged(); } }
    }

    private DateTime geaendert_am = DateTime.Now;
    [Column("geaendert_am")]
    public DateTime GeaendertAm
    {
        get => geaendert_am;
        set { if (geaendert_am != value) { geaendert_am = value; OnPropertyChanged(); } }
    }

    private bool ist_aktiv = true;
    [Column("ist_aktiv")]
    public bool IstAktiv
    {
        get => ist_aktiv;
        set { if (ist_aktiv != value) { ist_aktiv = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// An annual amount is divided by 12 and rounded to two places, so 50000 becomes 4166.67.
    /// Hourly and one-off amounts contribute 0. Any other interval falls back to Betrag unchanged.
    /// </summary>
    [JsonIgnore]
    public decimal MonatsBetrag => Intervall switch
    {
        VerguetungsIntervall.Monatlich => Betrag,
        VerguetungsIntervall.Jaehrlich => Math.Round(Betrag / 12m, 2),
        VerguetungsIntervall.ProStunde => 0m,
        VerguetungsIntervall.Einmalig => 0m,
        _ => Betrag
    };
}
