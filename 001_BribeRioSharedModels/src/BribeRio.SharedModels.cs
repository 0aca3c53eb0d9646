/*
 * Three Supabase Postgrest row models that also implement INotifyPropertyChanged for UI binding: a
 * per-weekday work-plan entry, a single time booking, and an inventory count line. Each mapped
 * property carries a Column attribute and sits on a private backing field, and its setter raises
 * PropertyChanged so bound views refresh. Properties marked JsonIgnore are derived or display-only
 * and are kept out of the JSON sent to the database; where such a value depends on stored fields,
 * the stored field's setter also announces the derived property's name. The three classes share no
 * state beyond the enums they use.
 */
#pragma warning disable 1591    // XML-Kommentare fehlen
#pragma warning disable 0108    // new warnings
  using System;
  using System.Collections.Concurrent;
  using System.ComponentModel;
  using System.Net.Http;
  using System.Runtime.CompilerServices;
  using Supabase.Postgrest.Attributes;
  using Supabase.Postgrest.Models;
  using Supabase.Postgrest.Interfaces;
  using Newtonsoft.Json;
  using Supabase.Postgrest;

namespace BribeRio.SharedModels
{
	#region DTOs and Classes
	
    /// <summary>
    /// Wochenplan-Eintrag für einen Mitarbeiter: Arbeitszeit, Stempelpflicht, Kernzeit-Übernahme pro Wochentag.
    /// </summary>
    [Table("HR_Wochenplan")]
    public class HrWochenplan : BaseModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by the setters below, but only when the new value differs from the current one,
        /// so assigning an unchanged value causes no UI refresh.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Takes the name explicitly, and some setters here pass string literals, so a renamed
        /// property must have its literal renamed too or bindings stop updating.
        /// </summary>
        protected void OnPropertyChanged(string? name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// The second argument false means the key is not sent on insert, so the database assigns
        /// the id and new instances hold 0 until one is read back.
        /// </summary>
        private int id;
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } }
        }
        private int firma_id;
        [Column("firma_id")]
        public int Firma_Id
        {
            get => firma_id;
            set { if (firma_id != value) { firma_id = value; OnPropertyChanged("Firma_Id"); } }
        }

        private int mitarbeiter_id;
        [Column("mitarbeiter_id")]
        public int MitarbeiterId
        {
            get => mitarbeiter_id;
            set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged("MitarbeiterId"); } }
        }

        /// <summary>
        /// Starts at 1 so a new plan already satisfies the minimum enforced by the setter.
        /// </summary>
        private int woche = 1;
        /// <summary>Wochenkennung fuer den Plan (mindestens 1).</summary>
        [Column("woche")]
        public int Woche
        {
            get => woche;
            set
            {
                // Clamps anything below 1, for example 0 or -3 becomes 1. The change check below
                // compares against the clamped value, so setting 0 while the field is already 1
                // raises nothing.
                int normalized = value < 1 ? 1 : value;
                if (woche != normalized)
                {
                    woche = normalized;
                    OnPropertyChanged(nameof(Woche));
                }
            }
        }

        /// <summary>
        /// No range check: values outside 1 to 7 are stored as given and only affect the display
        /// name.
        /// </summary>
        private int wochentag;
        /// <summary>1=Montag … 7=Sonntag</summary>
        [Column("wochentag")]
        public int Wochentag
        {
            get => wochentag;
            set
            {
                if (wochentag != value)
                {
                    wochentag = value;
                    OnPropertyChanged(nameof(Wochentag));
                    // WochentagName is computed from this field, so its binding has to be told
                    // about the change as well.
                    OnPropertyChanged("WochentagName");
                }
            }
        }

        /// <summary>
        /// Holds the enum's default member until assigned; rows read from the database replace it.
        /// </summary>
        private Enums.Arbeitsort arbeitsort;

        /// <summary>
        /// Vorgesehener Arbeitsort fuer diesen Wochentag.
        /// Wird bereits im Wochenplan gesetzt und nicht erst bei Arbeitsortabweichungen entschieden.
        /// </summary>
        [Column("arbeitsort")]
        public Enums.Arbeitsort Arbeitsort
        {
            get => arbeitsort;
            set
            {
                if (arbeitsort == value)
                    return;

                arbeitsort = value;
                // Leaving Other clears the free text through its own setter, which raises its own
                // notification. Switching to Other leaves whatever text is already stored.
                if (value != Enums.Arbeitsort.Other)
                    ArbeitsortBezeichnung = string.Empty;

                OnPropertyChanged(nameof(Arbeitsort));
                // The derived flag depends only on Arbeitsort, so it is announced here.
                OnPropertyChanged(nameof(IstSonstigerArbeitsort));
            }
        }

        private string arbeitsort_bezeichnung = "";

        /// <summary>
        /// Freitext, wenn ein Tag ausdruecklich als <see cref="Enums.Arbeitsort.Other"/> geplant ist.
        /// </summary>
        [Column("arbeitsort_bezeichnung")]
        public string ArbeitsortBezeichnung
        {
            get => arbeitsort_bezeichnung;
            set
            {
                // Null is stored as an empty string. The comparison uses the normalized value, so
                // assigning null when the text is already empty is a no-op.
                string normalized = value ?? string.Empty;
                if (arbeitsort_bezeichnung == normalized)
                    return;

                arbeitsort_bezeichnung = normalized;
                OnPropertyChanged(nameof(ArbeitsortBezeichnung));
            }
        }

        /// <summary>
        /// Computed from Arbeitsort and excluded from JSON, so it never reaches the table as a
        /// column.
        /// </summary>
        [JsonIgnore]
        public bool IstSonstigerArbeitsort => Arbeitsort == Enums.Arbeitsort.Other;

        private string start_zeit = "";
        /// <summary>Format "HH:mm" oder leer = Standard</summary>
        [Column("start_zeit")]
        public string StartZeit
        {
            get => start_zeit;
            // The time is kept as text and nothing here parses or checks it. A null assignment is
            // stored as an empty string.
            set { if (start_zeit != value) { start_zeit = value ?? ""; OnPropertyChanged("StartZeit"); } }
        }

        private string end_zeit = "";
        /// <summary>Format "HH:mm" oder leer = Standard</summary>
        [Column("end_zeit")]
        public string EndZeit
        {
            get => end_zeit;
            // Handled the same way as StartZeit: plain text, and null becomes an empty string.
            set { if (end_zeit != value) { end_zeit = value ?? ""; OnPropertyChanged("EndZeit"); } }
        }

        private double soll_stunden;
        [Column("soll_stunden")]
        public double SollStunden
        {
            get => soll_stunden;
            // Compared with exact double equality, so any tiny difference counts as a change and
            // raises the event.
            set { if (soll_stunden != value) { soll_stunden = value; OnPropertyChanged("SollStunden"); } }
        }

        private int pausen_minuten;
        [Column("pausen_minuten")]
        public int PausenMinuten
        {
            get => pausen_minuten;
            // No lower bound is applied, so any integer is accepted.
            set { if (pausen_minuten != value) { pausen_minuten = value; OnPropertyChanged("PausenMinuten"); } }
        }

        private string arbeitszeitmodell = "";
        [Column("arbeitszeitmodell")]
        public string Arbeitszeitmodell
        {
            get => arbeitszeitmodell;
            set { if (arbeitszeitmodell != value) { arbeitszeitmodell = value ?? ""; OnPropertyChanged("Arbeitszeitmodell"); } }
        }

        private string schicht = "";
        [Column("schicht")]
        public string Schicht
        {
            get => schicht;
            set { if (schicht != value) { schicht = value ?? ""; OnPropertyChanged("Schicht"); } }
        }

        private string notiz = "";
        [Column("notiz")]
        public string Notiz
        {
            get => notiz;
            set { if (notiz != value) { notiz = value ?? ""; OnPropertyChanged("Notiz"); } }
        }

        private bool aktiv = true;
        [Column("aktiv")]
        public bool Aktiv
        {
            get => aktiv;
            // New entries start active; loaded rows take the stored value.
            set { if (aktiv != value) { aktiv = value; OnPropertyChanged("Aktiv"); } }
        }

        private bool stempelpflicht = true;
        [Column("stempelpflicht")]
        public bool Stempelpflicht
        {
            get => stempelpflicht;
            // Defaults to true, so a new plan entry requires clocking in unless it is switched
            // off.
            set { if (stempelpflicht != value) { stempelpflicht = value; OnPropertyChanged("Stempelpflicht"); } }
        }

        private bool kernzeit_uebernehmen = true;
        [Column("kernzeit_uebernehmen")]
        public bool KernzeitUebernehmen
        {
            get => kernzeit_uebernehmen;
            // Also defaults to true for new entries.
            set { if (kernzeit_uebernehmen != value) { kernzeit_uebernehmen = value; OnPropertyChanged("KernzeitUebernehmen"); } }
        }

        /// <summary>
        /// Initialized with local DateTime.Now when the object is constructed. The booking class
        /// below uses UtcNow instead, so the two creation stamps differ in time basis.
        /// </summary>
        private DateTime erstellt_am = DateTime.Now;
        [Column("erstellt_am")]
        public DateTime ErstelltAm
        {
            get => erstellt_am;
            set { if (erstellt_am != value) { erstellt_am = value; OnPropertyChanged("ErstelltAm"); } }
        }

        private DateTime geaendert_am = DateTime.Now;
        [Column("geaendert_am")]
        public DateTime GeaendertAm
        {
            get => geaendert_am;
            set { if (geaendert_am != value) { geaendert_am = value; OnPropertyChanged("GeaendertAm"); } }
        }

        /// <summary>
        /// Maps 1 to Montag up to 7 to Sonntag. Any other value, such as the initial 0, shows a
        /// dash. It is notified from the Wochentag setter.
        /// </summary>
        [JsonIgnore]
        public string WochentagName => Wochentag switch
        {
            1 => "Montag",
            2 => "Dienstag",
            3 => "Mittwoch",
            4 => "Donnerstag",
            5 => "Freitag",
            6 => "Samstag",
            7 => "Sonntag",
            _ => "—"
        };
    }

    /// <summary>
    /// Einzelne Zeitbuchung (Stempelung) – jede Aktion schreibt einen eigenen Datensatz.
    /// Führt zu einer lückenlosen Historie und einer erkennbaren Korrekturkette.
    /// </summary>
    [Table("HR_Zeitbuchungen")]
    public class HrZeitbuchung : BaseModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Not a column and excluded from JSON. It has no change notification, so a view bound to
        /// it does not update if it is assigned after binding.
        /// </summary>
        [JsonIgnore]
        public string MitarbeiterName { get; set; } = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string? name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Declared ahead of its property and defaulting to UTC now, matching the UTC reading of
        /// ErstelltAm.
        /// </summary>
        private DateTime erstellt_am = DateTime.UtcNow;
        private int id;
        /// <summary>
        /// Same key rule as the plan: not inserted, so the database generates it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } }
        }

        private int firma_id;
        [Column("firma_id")]
        public int Firma_Id
        {
            get => firma_id;
            set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } }
        }

        private int mitarbeiter_id;
        [Column("mitarbeiter_id")]
        public int MitarbeiterId
        {
            get => mitarbeiter_id;
            set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(nameof(MitarbeiterId)); } }
        }

        /// <summary>
        /// Nothing here strips the time part, so callers must assign a midnight value for per-day
        /// filtering and grouping to line up.
        /// </summary>
        private DateTime datum;
        /// <summary>Nur das Datum (0:00:00) – für Filter und Gruppierung pro Tag.</summary>
        [Column("datum")]
        public DateTime Datum
        {
            get => datum;
            set { if (datum != value) { datum = value; OnPropertyChanged(nameof(Datum)); } }
        }

        private Enums.ZeitbuchungTyp typ;
        /// <summary>Art der Buchung</summary>
        [Column("typ")]
        public Enums.ZeitbuchungTyp Typ
        {
            get => typ;
            set { if (typ != value) { typ = value; OnPropertyChanged(nameof(Typ)); } }
        }

        /// <summary>
        /// The display property ZeitpunktFormatiert calls ToLocalTime, which treats Utc and
        /// Unspecified values as UTC and returns Local values unchanged. For example, 07:30 UTC is
        /// shown as 09:30 on a UTC+2 machine.
        /// </summary>
        private DateTime zeitpunkt;
        /// <summary>
        /// Genauer Zeitpunkt der Buchung (mit Uhrzeit), als UTC-Zeitstempel gelesen.
        /// </summary>
        [JsonConverter(typeof(UtcTimestamptzConverter))]
        [Column("zeitpunkt")]
        public DateTime Zeitpunkt
        {
            get => zeitpunkt;
            set { if (zeitpunkt != value) { zeitpunkt = value; OnPropertyChanged(nameof(Zeitpunkt)); } }
        }

        /// <summary>
        /// Quelle reads only this flag: true shows "Korrektur", false shows "Stempeluhr".
        /// </summary>
        private bool korrigiert;
        /// <summary>Ob diese Buchung nachträglich korrigiert wurde</summary>
        [Column("korrigiert")]
        public bool Korrigiert
        {
            get => korrigiert;
            set { if (korrigiert != value) { korrigiert = value; OnPropertyChanged(nameof(Korrigiert)); } }
        }

        /// <summary>
        /// No initializer, so it is null until set, and the setter stores null as is, unlike the
        /// string setters of the plan class.
        /// </summary>
        private string korrektur_grund;
        /// <summary>Grund der Korrektur</summary>
        [Column("korrektur_grund")]
        public string KorrekturGrund
        {
            get => korrektur_grund;
            set { if (korrektur_grund != value) { korrektur_grund = value; OnPropertyChanged(nameof(KorrekturGrund)); } }
        }

        /// <summary>Erstellungszeitpunkt der Buchung (UTC).</summary>
        [JsonConverter(typeof(UtcTimestamptzConverter))]
        [Column("erstellt_am")]
        public DateTime ErstelltAm
        {
            get => erstellt_am;
            set { if (erstellt_am != value) { erstellt_am = value; OnPropertyChanged(nameof(ErstelltAm)); } }
        }

        /// <summary>
        /// Guid.Empty until assigned, so an unset creator cannot be told apart from an all-zero id.
        /// </summary>
        private Guid erstellt_von;
        /// <summary>Auth.Uid() des Benutzer – welche Person hat gestempelt</summary>
        [Column("erstellt_von")]
        public Guid ErstelltVon
        {
            get => erstellt_von;
            set { if (erstellt_von != value) { erstellt_von = value; OnPropertyChanged(nameof(ErstelltVon)); } }
        }

        private Enums.Arbeitsort geplanter_arbeitsort;
        /// <summary>Laut Wochenplan erwarteter Arbeitsort fuer diesen Buchungstag.</summary>
        [Column("geplanter_arbeitsort")]
        public Enums.Arbeitsort GeplanterArbeitsort
        {
            // Independent of TatsaechlicherArbeitsort; this class does not copy it from any plan
            // entry.
            get => geplanter_arbeitsort;
            set { if (geplanter_arbeitsort != value) { geplanter_arbeitsort = value; OnPropertyChanged(nameof(GeplanterArbeitsort)); } }
        }

        private Enums.Arbeitsort tatsaechlicher_arbeitsort;
        /// <summary>Der mitarbeiterseitig gewaehlte konkrete Arbeitsort.</summary>
        [Column("tatsaechlicher_arbeitsort")]
        public Enums.Arbeitsort TatsaechlicherArbeitsort
        {
            // Nothing in this class recomputes IstHomeoffice or ArbeitsortAbweichung when this
            // changes, so whoever sets the two locations must also set those flags to keep them
            // consistent.
            get => tatsaechlicher_arbeitsort;
            set { if (tatsaechlicher_arbeitsort != value) { tatsaechlicher_arbeitsort = value; OnPropertyChanged(nameof(TatsaechlicherArbeitsort)); } }
        }

        private bool ist_homeoffice;
        /// <summary>Schnellkennzeichen fuer Homeoffice-Buchungen.</summary>
        [Column("ist_homeoffice")]
        public bool IstHomeoffice
        {
            get => ist_homeoffice;
            // Stored separately from TatsaechlicherArbeitsort rather than derived from it.
            set { if (ist_homeoffice != value) { ist_homeoffice = value; OnPropertyChanged(nameof(IstHomeoffice)); } }
        }

        private bool arbeitsort_abweichung;
        /// <summary>True, wenn tatsaechlicher und geplanter Arbeitsort abweichen.</summary>
        [Column("arbeitsort_abweichung")]
        public bool ArbeitsortAbweichung
        {
            // A stored flag, not calculated here from the planned and actual locations.
            get => arbeitsort_abweichung;
            set { if (arbeitsort_abweichung != value) { arbeitsort_abweichung = value; OnPropertyChanged(nameof(ArbeitsortAbweichung)); } }
        }

        private string arbeitsort_abweichung_grund;
        /// <summary>Freitext-Begruendung bei bewusster Arbeitsortabweichung.</summary>
        [Column("arbeitsort_abweichung_grund")]
        public string ArbeitsortAbweichungGrund
        {
            // Like KorrekturGrund, this may be null and is stored unchanged.
            get => arbeitsort_abweichung_grund;
            set { if (arbeitsort_abweichung_grund != value) { arbeitsort_abweichung_grund = value; OnPropertyChanged(nameof(ArbeitsortAbweichungGrund)); } }
        }

        private Enums.ArbeitsortGenehmigung arbeitsort_genehmigung;

        /// <summary>
        /// Fachliche Genehmigung einer Arbeitsortbuchung.
        /// </summary>
        [Column("arbeitsort_genehmigung")]
        public Enums.ArbeitsortGenehmigung ArbeitsortGenehmigung
        {
            // Holds the enum's default member until a decision is written.
            get => arbeitsort_genehmigung;
            set { if (arbeitsort_genehmigung != value) { arbeitsort_genehmigung = value; OnPropertyChanged(nameof(ArbeitsortGenehmigung)); } }
        }

        /// <summary>Lokal formatierte Uhrzeit für die Anzeige (kein Storage)</summary>
        [JsonIgnore]
        public string ZeitpunktFormatiert => Zeitpunkt.ToLocalTime().ToString("HH:mm");

        /// <summary>Quelle der Buchung für die Anzeige</summary>
        [JsonIgnore]
        public string Quelle => Korrigiert ? "Korrektur" : "Stempeluhr";
    }

    /// <summary>
    /// Inventur-Position – ein Artikel zu zählen pro Zeitpunkt.
    /// </summary>
    [Table("inventur_positionen")]
    public class InventurPosition : BaseModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Unlike the two classes above, these setters raise PropertyChanged on every assignment,
        /// even when the value is unchanged, and take the property name from CallerMemberName.
        /// </summary>
        private int _id;
        [PrimaryKey("id", false)]
        public int Id
        {
            get => _id;
            set { _id = value; OnPropertyChanged(); }
        }

        private int _firmaId;
        [Column("firma_id")]
        public int FirmaId
        {
            get => _firmaId;
            set { _firmaId = value; OnPropertyChanged(); }
        }

        private int _inventurId;
        [Column("inventur_id")]
        public int InventurId
        {
            get => _inventurId;
            set { _inventurId = value; OnPropertyChanged(); }
        }

        private int _lagerortId;
        [Column("lagerort_id")]
        public int LagerortId
        {
            get => _lagerortId;
            set { _lagerortId = value; OnPropertyChanged(); }
        }

        private int _produktId;
        [Column("produkt_id")]
        public int ProduktId
        {
            get => _produktId;
            set { _produktId = value; OnPropertyChanged(); }
        }

        private int _sollMenge;
        [Column("soll_menge")]
        public int SollMenge
        {
            get => _sollMenge;
            // The expected quantity feeds AbweichungBerechnet and HatAbweichung, so both are
            // announced with it.
            set { _sollMenge = value; OnPropertyChanged(); OnPropertyChanged(nameof(AbweichungBerechnet)); OnPropertyChanged(nameof(HatAbweichung)); }
        }

        private int? _istMenge;
        [Column("ist_menge")]
        public int? IstMenge
        {
            get => _istMenge;
            // Null means not yet counted. AbweichungBerechnet is IstMenge minus SollMenge: with
            // Soll 10 and Ist 7 it is -3 and HatAbweichung is true, with Ist 10 it is 0 and false,
            // and with Ist null it is null and false.
            set { _istMenge = value; OnPropertyChanged(); OnPropertyChanged(nameof(AbweichungBerechnet)); OnPropertyChanged(nameof(HatAbweichung)); }
        }

        /// <summary>
        /// A stored column kept apart from the computed AbweichungBerechnet. Setting SollMenge or
        /// IstMenge does not update it.
        /// </summary>
        private int? _abweichung;
        [Column("abweichung")]
        public int? Abweichung
        {
            get => _abweichung; 
            set { _abweichung = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// One backing field serves both the raw integer column and the typed enum view.
        /// </summary>
        private int? _abweichungsGrund;
        /// <summary>Intern: DB-Spalte `abweichungs_grund` (INTEGER).</summary>
        [Column("abweichungs_grund")]
        public int? AbweichungsGrundInt
        {
            get => _abweichungsGrund;
            // Announces both names because a bound view may use either the integer or the enum
            // property.
            set { _abweichungsGrund = value; OnPropertyChanged(nameof(AbweichungsGrundInt)); OnPropertyChanged(nameof(AbweichungsGrund)); }
        }

        /// <summary>UI-Binding: typisierter Grund (aus Integer in der Datenbank).</summary>
        [JsonIgnore]
        public Enums.InventurAbweichungsGrund? AbweichungsGrund
        {
            // The cast is unchecked, so an integer with no matching enum member still yields an
            // enum value rather than null.
            get => _abweichungsGrund == null ? null : (Enums.InventurAbweichungsGrund)_abweichungsGrund;
            // Goes through AbweichungsGrundInt so that both notifications fire from a single
            // place.
            set => AbweichungsGrundInt = value == null ? null : (int)value;
        }

        private string _kommentar = "";
        [Column("kommentar")]
        public string Kommentar
        {
            get => _kommentar;
            // Stores null as given, unlike SeriennummernJson, which turns null into an empty
            // string.
            set { _kommentar = value; OnPropertyChanged(); }
        }

        private string _seriennummernJson = "";
        /// <summary>Spalte: JSON-Array der Seriennummern.</summary>
        [Column("seriennummern_json")]
        public string SeriennummernJson
        {
            // Raw JSON text; nothing here parses or validates it, and an empty string stands for
            // no entries.
            get => _seriennummernJson;
            set { _seriennummernJson = value ?? ""; OnPropertyChanged(); }
        }

        private bool _gezaehlt;
        [Column("gezaehlt")]
        public bool Gezaehlt
        {
            get => _gezaehlt;
            set { _gezaehlt = value; OnPropertyChanged(); }
        }

        private bool _bestandKorrigiert;
        [Column("bestand_korrigiert")]
        public bool BestandKorrigiert
        {
            get => _bestandKorrigiert;
            set { _bestandKorrigiert = value; OnPropertyChanged(); }
        }

        private DateTime? _gezaehltAm;
        [Column("gezaehlt_am")]
        public DateTime? GezaehltAm
        {
            // Nullable; stays null until a count is recorded.
            get => _gezaehltAm;
            set { _gezaehltAm = value; OnPropertyChanged(); }
        }

        private Guid? _gezaehltVon;
        [Column("gezaehlt_von")]
        public Guid? GezaehltVon
        {
            get => _gezaehltVon;
            set { _gezaehltVon = value; OnPropertyChanged(); }
        }

        private string _gezaehltVonName = "";
        [Column("gezaehlt_von_name")]
        public string GezaehltVonName
        {
            get => _gezaehltVonName;
            set { _gezaehltVonName = value; OnPropertyChanged(); }
        }

        private bool _unerwartet;
        [Column("unerwartet")]
        public bool Unerwartet
        {
            get => _unerwartet;
            set { _unerwartet = value; OnPropertyChanged(); }
        }

        /// <summary>Flag: Diese Position muss erneut gezählt werden (Mobile-Nachzählung)</summary>
        private bool _nachzaehlungErforderlich;
        /// <summary>
        /// Also announces NachzaehlungOffen, which is true only while a recount is required and not
        /// yet done.
        /// </summary>
        [Column("nachzaehlung_erforderlich")]
        public bool NachzaehlungErforderlich
        {
            get => _nachzaehlungErforderlich;
            set { _nachzaehlungErforderlich = value; OnPropertyChanged(); OnPropertyChanged(nameof(NachzaehlungOffen)); }
        }

        /// <summary>True nachdem der zweite Wert abgegeben wurde</summary>
        private bool _nachzaehlungErledigt;
        [Column("nachzaehlung_erledigt")]
        public bool NachzaehlungErledigt
        {
            get => _nachzaehlungErledigt;
            // Announces NachzaehlungOffen and NachzaehlDifferenz, since both are derived with this
            // flag in view.
            set { _nachzaehlungErledigt = value; OnPropertyChanged(); OnPropertyChanged(nameof(NachzaehlungOffen)); OnPropertyChanged(nameof(NachzaehlDifferenz)); }
        }

        /// <summary>Menge der ersten Zählung</summary>
        private int? _ersteIstMenge;
        /// <summary>
        /// NachzaehlDifferenz is IstMenge minus this first count: a first count of 7 and a recount
        /// of 9 give +2, and if either value is null the result is null.
        /// </summary>
        [Column("erste_ist_menge")]
        public int? ErsteIstMenge
        {
            get => _ersteIstMenge;
            set { _ersteIstMenge = value; OnPropertyChanged(); OnPropertyChanged(nameof(NachzaehlDifferenz)); }
        }

        /// <summary>Zeitstempel des ersten Zählens (für Auditierung)</summary>
        private DateTime? _ersteGezaehltAm;
        [Column("erste_gezaehlt_am")]
        public DateTime? ErsteGezaehltAm
        {
            // Keeps the time of the first count after IstMenge and GezaehltAm have been
            // overwritten by a recount.
            get => _ersteGezaehltAm;
            set { _ersteGezaehltAm = value; OnPropertyChanged(); }
        }

        /// <summary>Wer hat erste Zählung durchgeführt</summary>
        private Guid? _ersteGezaehltVon;
        [Column("erste_gezaehlt_von")]
        public Guid? ErsteGezaehltVon
        {
            get => _ersteGezaehltVon;
            set { _ersteGezaehltVon = value; OnPropertyChanged(); }
        }

        /// <summary>Anzeigename der ersten zählenden Person (für Audit)</summary>
        private string _ersteGezaehltVonName = "";
        [Column("erste_gezaehlt_von_name")]
        public string ErsteGezaehltVonName
        {
            get => _ersteGezaehltVonName;
            set { _ersteGezaehltVonName = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Quellzeitpunkt der mobilen Zählung (UTC).
        /// </summary>
        [Column("mobile_quellzeit_utc")]
        public DateTime? MobileQuellzeitUtc { get; set; }

        /// <summary>Zeitpunkt der Bestandskorrektur.</summary>
        private DateTime? _korrigiertAm;
        [Column("korrigiert_am")]
        public DateTime? KorrigiertAm
        {
            // Set independently of BestandKorrigiert; nothing here ties the two together.
            get => _korrigiertAm;
            set { _korrigiertAm = value; OnPropertyChanged(); }
        }

        /// <summary>Gebuchte Differenz.</summary>
        private int? _gebuchteDifferenz;
        [Column("gebuchte_differenz")]
        public int? GebuchteDifferenz
        {
            get => _gebuchteDifferenz;
            // Stored on its own and not derived from AbweichungBerechnet or Abweichung.
            set { _gebuchteDifferenz = value; OnPropertyChanged(); }
        }

        /// <summary>Berechnet: ist_menge - soll_menge.</summary>
        [JsonIgnore]
        public int? AbweichungBerechnet => IstMenge.HasValue ? IstMenge.Value - SollMenge : (int?)null;

        /// <summary>Prüft ob Abweichung besteht (abs(diff) > 0).</summary>
        [JsonIgnore]
        public bool HatAbweichung => AbweichungBerechnet.HasValue && AbweichungBerechnet.Value != 0;

        /// <summary>True wenn diese Position zur Nachzählung ansteht und noch nicht erledigt ist</summary>
        [JsonIgnore]
        public bool NachzaehlungOffen => NachzaehlungErforderlich && !NachzaehlungErledigt;

        /// <summary>Berechnete Differenz zwischen erster und zweiter Zählung (für UI-Highlighting)</summary>
        [JsonIgnore]
        public int? NachzaehlDifferenz => ErsteIstMenge.HasValue && IstMenge.HasValue ? (IstMenge.Value - ErsteIstMenge.Value) : (int?)null;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a bare OnPropertyChanged()
        /// inside a setter reports that property. Derived names are passed explicitly.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
}

#pragma warning restore 1591    // XML-Kommentare fehlen
#pragma warning restore 0108    // new warnings
