/*
 * Holds a company's HR settings as one row of HR_Einstellungen. It covers standard hours and
 * leave, break rules by working-time thresholds for adults and minors, and which absence types
 * need approval. It also covers deadlines for late entries and carried-over leave, core hours,
 * rounding, a tracking start date, setup state, work locations and a change timestamp. The field
 * initializers fix what any object created without loading holds. Every property uses the same
 * compare-assign-notify setter, which raises PropertyChanged only when the value really differs.
 */
using System;
using System.ComponentModel;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels;

[Table("HR_Einstellungen")]
public class HrEinstellungen : BaseModel, INotifyPropertyChanged
{
    private int id;
    private int firma_id;
    /// <summary>
    /// The defaults of 8 h per day and 40 h per week agree for a five-day week (5 × 8 = 40). The
    /// two values are stored independently, so changing one does not adjust the other.
    /// </summary>
    private double standard_tagesstunden = 8;
    private double standard_wochenstunden = 40;
    /// <summary>
    /// Annual leave is 30 days on a new instance.
    /// </summary>
    private int standard_jahresurlaub = 30;
    /// <summary>
    /// 360 minutes equals 6 hours. Together with the 30-minute break length and the auto-deduct
    /// flag, this forms the single-threshold break setting that sits alongside the staged values
    /// below.
    /// </summary>
    private int pause_ab_minuten = 360;
    private int pause_dauer_minuten = 30;
    private bool auto_pause_abzug = true;
    /// <summary>ArbZG-Staffeln (6/9/10 h ab zusätzl. Pause; Kenner versteckter Pausen bleiben davon unberührt).</summary>
    private bool pause_gesetzlich_automatisch = true;
    /// <summary>JArbSchG: 15–18 Min. Arbeit &gt;4,5 h, 30 Min. &gt;6 h.</summary>
    private bool pause_jugendliche_automatisch = true;
    /// <summary>
    /// Adult break stages default to 30 minutes from 6 h and to 45 minutes from both 9 h and 10 h.
    /// The 9 h and 10 h stages therefore differ only once one of them is changed.
    /// </summary>
    private int pause_ab_6h_minuten = 30;
    private int pause_ab_9h_minuten = 45;
    private int pause_ab_10h_minuten = 45;
    /// <summary>
    /// Minors' stages default to 30 minutes from 4.5 h and 60 minutes from 6 h. The property name
    /// writes 4_5 because a C# identifier cannot contain a dot.
    /// </summary>
    private int pause_jugend_ab_4_5h_minuten = 30;
    private int pause_jugend_ab_6h_minuten = 60;
    /// <summary>
    /// Approval defaults: time corrections and vacation absences require approval, while other
    /// absences do not.
    /// </summary>
    private bool genehmigung_zeitkorrektur = true;
    private bool genehmigung_abwesenheit_urlaub = true;
    private bool genehmigung_abwesenheit_sonstiges = false;
    /// <summary>
    /// NachtragsfristTage defaults to 7. The setter applies no range check, so any int, including
    /// 0, is stored as given.
    /// </summary>
    private int nachtragsfrist_tage = 7;
    /// <summary>
    /// Carry-over expiry is off by default. The year count 1 and the month value 3 are kept even
    /// while the flag is off, so switching the flag on brings them back into play unchanged.
    /// </summary>
    private bool resturlaub_verfall = false;
    private int resturlaub_verfall_jahre = 1;
    private int resturlaub_verfall_monat = 3;
    private bool wochenenden_als_urlaub_zaehlen;
    /// <summary>JSON-Array von HR_Mitarbeiter.id — nur Genannte zählen Sa/So als Urlaub (wenn Option an). Leer = kein Wochenend-Urlaub, auch wenn Option an ist.</summary>
    private string wochenenden_urlaub_mitarbeiter_ids;
    /// <summary>
    /// The core-hour strings, the weekend ID list and ArbeitsorteJson have no initializer. A new
    /// instance therefore holds null in them, not an empty string, and code reading them sees null
    /// until a value is assigned or loaded.
    /// </summary>
    private string kernarbeitszeit_von;
    private string kernarbeitszeit_bis;
    /// <summary>
    /// rundung_minuten starts at 0 and zeiterfassung_ab starts at null, so both are unset on a
    /// fresh instance.
    /// </summary>
    private int rundung_minuten;
    private DateTime? zeiterfassung_ab;
    /// <summary>
    /// The setup-complete flag starts false on any newly constructed object.
    /// </summary>
    private bool hr_einrichtung_abgeschlossen;
    private string arbeitsorte_json;
    /// <summary>
    /// DateTime.Now is evaluated once per construction, in local time. No setter here updates it,
    /// so GeaendertAm changes only when it is assigned or loaded.
    /// </summary>
    private DateTime geaendert_am = DateTime.Now;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Passing false keeps Id out of insert payloads; the database supplies the key.
    /// </summary>
    [PrimaryKey("id", false)]
    public int Id 
    { 
        get { return this.id; } 
        set 
        { 
            if (this.id != value)
            {
                this.id = value; 
                this.OnPropertyChanged("Id");
            }
        }
    }

    [Column("firma_id")] 
    public int Firma_Id 
    { 
        get { return this.firma_id; } 
        set 
        { 
            if (this.firma_id != value)
            {
                this.firma_id = value; 
                this.OnPropertyChanged("Firma_Id");
            }
        }
    }

    /// <summary>
    /// This value is a double, so fractional days such as 7.5 h can be stored.
    /// </summary>
    [Column("standard_tagesstunden")] 
    public double StandardTagesstunden 
    { 
        get { return this.standard_tagesstunden; } 
        set 
        { 
            // Doubles are compared exactly with !=, so 8 and 8.0000001 count as different and
            // raise a notification.
            if (this.standard_tagesstunden != value)
            {
                this.standard_tagesstunden = value; 
                this.OnPropertyChanged("StandardTagesstunden");
            }
        }
    }

    [Column("standard_wochenstunden")] 
    public double StandardWochenstunden 
    { 
        get { return this.standard_wochenstunden; } 
        set 
        { 
            if (this.standard_wochenstunden != value)
            {
                this.standard_wochenstunden = value; 
                this.OnPropertyChanged("StandardWochenstunden");
            }
        }
    }

    [Column("standard_jahresurlaub")] 
    public int StandardJahresurlaub 
    { 
        get { return this.standard_jahresurlaub; } 
        set 
        { 
            if (this.standard_jahresurlaub != value)
            {
                this.standard_jahresurlaub = value; 
                this.OnPropertyChanged("StandardJahresurlaub");
            }
        }
    }

    [Column("pause_ab_minuten")] 
    public int PauseAbMinuten 
    { 
        get { return this.pause_ab_minuten; } 
        set 
        { 
            if (this.pause_ab_minuten != value)
            {
                this.pause_ab_minuten = value; 
                this.OnPropertyChanged("PauseAbMinuten");
            }
        }
    }

    [Column("pause_dauer_minuten")] 
    public int PauseDauerMinuten 
    { 
        get { return this.pause_dauer_minuten; } 
        set 
        { 
            if (this.pause_dauer_minuten != value)
            {
                this.pause_dauer_minuten = value; 
                this.OnPropertyChanged("PauseDauerMinuten");
            }
        }
    }

    /// <summary>
    /// AutoPauseAbzug starts true, so a fresh object has automatic break deduction switched on.
    /// </summary>
    [Column("auto_pause_abzug")] 
    public bool AutoPauseAbzug 
    { 
        get { return this.auto_pause_abzug; } 
        set 
        { 
            if (this.auto_pause_abzug != value)
            {
                this.auto_pause_abzug = value; 
                this.OnPropertyChanged("AutoPauseAbzug");
            }
        }
    }

    /// <summary>
    /// This setter and a few others pass nameof(...), while most pass a string literal. A literal
    /// must be edited by hand when a property is renamed, or bound views stop receiving
    /// notifications for it.
    /// </summary>
    [Column("pause_gesetzlich_automatisch")]
    public bool PauseGesetzlichAutomatisch
    {
        get => pause_gesetzlich_automatisch;
        set
        {
            if (pause_gesetzlich_automatisch != value)
            {
                pause_gesetzlich_automatisch = value;
                OnPropertyChanged(nameof(PauseGesetzlichAutomatisch));
            }
        }
    }

    [Column("pause_jugendliche_automatisch")]
    public bool PauseJugendlicheAutomatisch
    {
        get => pause_jugendliche_automatisch;
        set
        {
            if (pause_jugendliche_automatisch != value)
            {
                pause_jugendliche_automatisch = value;
                OnPropertyChanged(nameof(PauseJugendlicheAutomatisch));
            }
        }
    }

    [Column("pause_ab_6h_minuten")]
    public int PauseAb6StundenMinuten
    {
        get { return this.pause_ab_6h_minuten; }
        set
        {
            if (this.pause_ab_6h_minuten != value)
            {
                this.pause_ab_6h_minuten = value;
                this.OnPropertyChanged("PauseAb6StundenMinuten");
            }
        }
    }

    [Column("pause_ab_9h_minuten")]
    public int PauseAb9StundenMinuten
    {
        get { return this.pause_ab_9h_minuten; }
        set
        {
            if (this.pause_ab_9h_minuten != value)
            {
                this.pause_ab_9h_minuten = value;
                this.OnPropertyChanged("PauseAb9StundenMinuten");
            }
        }
    }

    [Column("pause_ab_10h_minuten")]
    public int PauseAb10StundenMinuten
    {
        get { return this.pause_ab_10h_minuten; }
        set
        {
            if (this.pause_ab_10h_minuten != value)
            {
                this.pause_ab_10h_minuten = value;
                this.OnPropertyChanged("PauseAb10StundenMinuten");
            }
        }
    }

    [Column("pause_jugend_ab_4_5h_minuten")]
    public int PauseJugendAb4_5StundenMinuten
    {
        get { return this.pause_jugend_ab_4_5h_minuten; }
        set
        {
            if (this.pause_jugend_ab_4_5h_minuten != value)
            {
                this.pause_jugend_ab_4_5h_minuten = value;
                this.OnPropertyChanged("PauseJugendAb4_5StundenMinuten");
            }
        }
    }

    [Column("pause_jugend_ab_6h_minuten")]
    public int PauseJugendAb6StundenMinuten
    {
        get { return this.pause_jugend_ab_6h_minuten; }
        set
        {
            if (this.pause_jugend_ab_6h_minuten != value)
            {
                this.pause_jugend_ab_6h_minuten = value;
                this.OnPropertyChanged("PauseJugendAb6StundenMinuten");
            }
        }
    }

    /// <summary>
    /// Each approval flag is independent; turning one off does not change the others.
    /// </summary>
    [Column("genehmigung_zeitkorrektur")] 
    public bool GenehmigungZeitkorrektur 
    { 
        get { return this.genehmigung_zeitkorrektur; } 
        set 
        { 
            if (this.genehmigung_zeitkorrektur != value)
            {
                this.genehmigung_zeitkorrektur = value; 
                this.OnPropertyChanged("GenehmigungZeitkorrektur");
            }
        }
    }

    [Column("genehmigung_abwesenheit_urlaub")] 
    public bool GenehmigungAbwesenheitUrlaub 
    { 
        get { return this.genehmigung_abwesenheit_urlaub; } 
        set 
        { 
            if (this.genehmigung_abwesenheit_urlaub != value)
            {
                this.genehmigung_abwesenheit_urlaub = value; 
                this.OnPropertyChanged("GenehmigungAbwesenheitUrlaub");
            }
        }
    }

    [Column("genehmigung_abwesenheit_sonstiges")] 
    public bool GenehmigungAbwesenheitSonstiges 
    { 
        get { return this.genehmigung_abwesenheit_sonstiges; } 
        set 
        { 
            if (this.genehmigung_abwesenheit_sonstiges != value)
            {
                this.genehmigung_abwesenheit_sonstiges = value; 
                this.OnPropertyChanged("GenehmigungAbwesenheitSonstiges");
            }
        }
    }

    [Column("nachtragsfrist_tage")] 
    public int NachtragsfristTage 
    { 
        get { return this.nachtragsfrist_tage; } 
        set 
        { 
            if (this.nachtragsfrist_tage != value)
            {
                this.nachtragsfrist_tage = value; 
                this.OnPropertyChanged("NachtragsfristTage");
            }
        }
    }

    [Column("resturlaub_verfall")] 
    public bool ResturlaubVerfall 
    { 
        get { return this.resturlaub_verfall; } 
        set 
        { 
            if (this.resturlaub_verfall != value)
            {
                this.resturlaub_verfall = value; 
                this.OnPropertyChanged("ResturlaubVerfall");
            }
        }
    }

    [Column("resturlaub_verfall_jahre")] 
    public int ResturlaubVerfallJahre 
    { 
        get { return this.resturlaub_verfall_jahre; } 
        set 
        { 
            if (this.resturlaub_verfall_jahre != value)
            {
                this.resturlaub_verfall_jahre = value; 
                this.OnPropertyChanged("ResturlaubVerfallJahre");
            }
        }
    }

    /// <summary>
    /// ResturlaubVerfallMonat is a plain int with no 1–12 check in the setter, so a value such as
    /// 13 is stored unchanged.
    /// </summary>
    [Column("resturlaub_verfall_monat")] 
    public int ResturlaubVerfallMonat 
    { 
        get { return this.resturlaub_verfall_monat; } 
        set 
        { 
            if (this.resturlaub_verfall_monat != value)
            {
                this.resturlaub_verfall_monat = value; 
                this.OnPropertyChanged("ResturlaubVerfallMonat");
            }
        }
    }

    [Column("wochenenden_als_urlaub_zaehlen")] 
    public bool WochenendenAlsUrlaubZaehlen 
    { 
        get { return this.wochenenden_als_urlaub_zaehlen; } 
        set 
        { 
            if (this.wochenenden_als_urlaub_zaehlen != value)
            {
                this.wochenenden_als_urlaub_zaehlen = value; 
                this.OnPropertyChanged("WochenendenAlsUrlaubZaehlen");
            }
        }
    }

    /// <summary>
    /// The property name adds a Json suffix that the column lacks. The Column attribute, not the
    /// property name, decides which database column is used.
    /// </summary>
    [Column("wochenenden_urlaub_mitarbeiter_ids")]
    public string WochenendenUrlaubMitarbeiterIdsJson
    {
        get => wochenenden_urlaub_mitarbeiter_ids;
        set
        {
            if (wochenenden_urlaub_mitarbeiter_ids != value)
            {
                wochenenden_urlaub_mitarbeiter_ids = value;
                OnPropertyChanged(nameof(WochenendenUrlaubMitarbeiterIdsJson));
            }
        }
    }

    /// <summary>
    /// Core hours are kept as free text. The setter compares strings by value and checks no time
    /// format, so "08:00" and "8:00" are distinct values.
    /// </summary>
    [Column("kernarbeitszeit_von")] 
    public string KernarbeitszeitVon 
    { 
        get { return this.kernarbeitszeit_von; } 
        set 
        { 
            if (this.kernarbeitszeit_von != value)
            {
                this.kernarbeitszeit_von = value; 
                this.OnPropertyChanged("KernarbeitszeitVon");
            }
        }
    }

    [Column("kernarbeitszeit_bis")] 
    public string KernarbeitszeitBis 
    { 
        get { return this.kernarbeitszeit_bis; } 
        set 
        { 
            if (this.kernarbeitszeit_bis != value)
            {
                this.kernarbeitszeit_bis = value; 
                this.OnPropertyChanged("KernarbeitszeitBis");
            }
        }
    }

    [Column("rundung_minuten")] 
    public int RundungMinuten 
    { 
        get { return this.rundung_minuten; } 
        set 
        { 
            if (this.rundung_minuten != value)
            {
                this.rundung_minuten = value; 
                this.OnPropertyChanged("RundungMinuten");
            }
        }
    }

    /// <summary>
    /// Under nullable comparison, setting null when the value is already null raises nothing. Any
    /// change between null and a date raises ZeiterfassungAb.
    /// </summary>
    [Column("zeiterfassung_ab")] 
    public DateTime? ZeiterfassungAb 
    { 
        get { return this.zeiterfassung_ab; } 
        set 
        { 
            if (this.zeiterfassung_ab != value)
            {
                this.zeiterfassung_ab = value; 
                this.OnPropertyChanged("ZeiterfassungAb");
            }
        }
    }

    [Column("hr_einrichtung_abgeschlossen")] 
    public bool HrEinrichtungAbgeschlossen 
    { 
        get { return this.hr_einrichtung_abgeschlossen; } 
        set 
        { 
            if (this.hr_einrichtung_abgeschlossen != value)
            {
                this.hr_einrichtung_abgeschlossen = value; 
                this.OnPropertyChanged("HrEinrichtungAbgeschlossen");
            }
        }
    }

    /// <summary>JSON-Array von Arbeitsort-Strings; leer = ein Standard-Ort (en-US) oder Client-Fallback.</summary>
    [Column("arbeitsorte_json")]
    public string ArbeitsorteJson
    {
        get => arbeitsorte_json;
        set
        {
            if (arbeitsorte_json != value)
            {
                arbeitsorte_json = value;
                OnPropertyChanged(nameof(ArbeitsorteJson));
            }
        }
    }

    [Column("geaendert_am")] 
    public DateTime GeaendertAm 
    { 
        get { return this.geaendert_am; } 
        set 
        { 
            if (this.geaendert_am != value)
            {
                this.geaendert_am = value; 
                this.OnPropertyChanged("GeaendertAm");
            }
        }
    }
}
