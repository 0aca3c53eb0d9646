/*
 * Holds one employee record as a Supabase Postgrest model mapped to the HR_Mitarbeiter table. Each
 * stored column sits in a private field behind a property whose setter raises PropertyChanged only
 * when the value actually differs. Several read-only properties are computed from those fields:
 * age, minor status, full name, initials and whether a terminal password hash is set. They carry
 * JsonIgnore, so they are not serialized. The setters of their source fields also raise
 * notifications for the computed names, so listeners re-read them. New instances start with
 * working-time, leave and visibility defaults rather than zeroes.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("HR_Mitarbeiter")]
    public class Mitarbeiter : BaseModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields hold the raw column values; only the property setters raise
        /// PropertyChanged, so writing a field directly inside this class changes data without
        /// telling any listener.
        /// </summary>
        private int id;
        private int firma_id;
        /// <summary>
        /// Stays Guid.Empty until a value is assigned; nothing here derives it from Id or Firma_Id.
        /// </summary>
        private Guid user_id;
        private string personalnummer = "";
        private string vorname = "";
        private string nachname = "";
        private string email = "";
        private string telefon = "";
        private string position = "";
        private string abteilung = "";
        /// <summary>
        /// Defaults to the local time at construction, including the time of day and not just the
        /// date.
        /// </summary>
        private DateTime eintrittsdatum = DateTime.Now;
        private DateTime? austrittsdatum;
        private DateTime? geburtsdatum;
        private MitarbeiterStatus status;
        private Arbeitsmodell arbeitsmodell;
        /// <summary>
        /// New objects start with 40 weekly target hours and 30 for the annual leave entitlement,
        /// instead of zero, until the setters assign other values.
        /// </summary>
        private double wochenstunden_soll = 40.0;
        private int jahresurlaub = 30;
        private double bereits_genommener_urlaub;
        private int? bereits_genommener_urlaub_jahr;
        private int? vorgesetzter_id;
        private string notizen = "";
        private bool schwerbehinderung;
        private bool gesundheitliche_einschraenkung;
        private bool erste_hilfe_beauftragter;
        private bool brandschutzhelfer;
        private bool fuehrerschein_erforderlich;
        /// <summary>
        /// The five ..._in_tabelle flags default to true, while the matching attribute flags above
        /// default to false.
        /// </summary>
        private bool schwerbehinderung_in_tabelle = true;
        private bool gesundheit_in_tabelle = true;
        private bool erste_hilfe_in_tabelle = true;
        private bool brandschutz_in_tabelle = true;
        private bool fuehrerschein_in_tabelle = true;
        /// <summary>
        /// The five ..._text fields start empty, and their setters turn a null assignment into an
        /// empty string.
        /// </summary>
        private string schwerbehinderung_text = "";
        private string gesundheit_text = "";
        private string erste_hilfe_text = "";
        private string brandschutz_text = "";
        private string fuehrerschein_text = "";
        private bool gleitzeit;
        private bool homeoffice_moeglich;
        private string homeoffice_tage = "";
        /// <summary>
        /// Both timestamps default to local DateTime.Now when the object is built; no setter in
        /// this class updates geaendert_am when other properties change.
        /// </summary>
        private DateTime erstellt_am = DateTime.Now;
        private DateTime geaendert_am = DateTime.Now;
        /// <summary>
        /// No initializer, so it is null on a new object and HatTerminalPasswort reports false
        /// until a hash is assigned.
        /// </summary>
        private string terminal_passwort_hash;

        /// <summary>
        /// Nullable event: with no subscriber, the ?.Invoke below does nothing.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Takes the property name explicitly; every caller passes nameof(...), which lets a setter
        /// also raise the names of computed properties that depend on it.
        /// </summary>
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// The false flag tells Postgrest not to send Id on insert, so the database supplies the
        /// key.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            // Same guard in every setter: assigning the current value again raises no
            // PropertyChanged.
            set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } }
        }

        [Column("firma_id")]
        public int Firma_Id
        {
            get => firma_id;
            set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } }
        }

        [Column("user_id")]
        public Guid User_Id
        {
            get => user_id;
            set { if (user_id != value) { user_id = value; OnPropertyChanged(nameof(User_Id)); } }
        }

        [Column("personalnummer")]
        public string Personalnummer
        {
            get => personalnummer;
            set { if (personalnummer != value) { personalnummer = value; OnPropertyChanged(nameof(Personalnummer)); } }
        }

        [Column("vorname")]
        public string Vorname
        {
            get => vorname;
            // Also raises VollerName, because that property is built from Vorname and has no
            // setter of its own to notify with.
            set { if (vorname != value) { vorname = value; OnPropertyChanged(nameof(Vorname)); OnPropertyChanged(nameof(VollerName)); } }
        }

        [Column("nachname")]
        public string Nachname
        {
            get => nachname;
            set { if (nachname != value) { nachname = value; OnPropertyChanged(nameof(Nachname)); OnPropertyChanged(nameof(VollerName)); } }
        }

        [Column("email")]
        public string Email
        {
            get => email;
            set { if (email != value) { email = value; OnPropertyChanged(nameof(Email)); } }
        }

        [Column("telefon")]
        public string Telefon
        {
            get => telefon;
            set { if (telefon != value) { telefon = value; OnPropertyChanged(nameof(Telefon)); } }
        }

        [Column("position")]
        public string Position
        {
            get => position;
            set { if (position != value) { position = value; OnPropertyChanged(nameof(Position)); } }
        }

        [Column("abteilung")]
        public string Abteilung
        {
            get => abteilung;
            set { if (abteilung != value) { abteilung = value; OnPropertyChanged(nameof(Abteilung)); } }
        }

        [Column("eintrittsdatum")]
        public DateTime Eintrittsdatum
        {
            get => eintrittsdatum;
            set { if (eintrittsdatum != value) { eintrittsdatum = value; OnPropertyChanged(nameof(Eintrittsdatum)); } }
        }

        [Column("austrittsdatum")]
        public DateTime? Austrittsdatum
        {
            get => austrittsdatum;
            set { if (austrittsdatum != value) { austrittsdatum = value; OnPropertyChanged(nameof(Austrittsdatum)); } }
        }

        [Column("geburtsdatum")]
        public DateTime? Geburtsdatum
        {
            get => geburtsdatum;
            // Raises Alter and IstMinderjaehrig as well, since both are computed from this field;
            // they are not re-raised when the calendar day changes, only when the birth date is
            // set.
            set { if (geburtsdatum != value) { geburtsdatum = value; OnPropertyChanged(nameof(Geburtsdatum)); OnPropertyChanged(nameof(Alter)); OnPropertyChanged(nameof(IstMinderjaehrig)); } }
        }

        [JsonIgnore]
        public int? Alter
        {
            get
            {
                // An unknown birth date gives a null age, which IstMinderjaehrig treats as not a
                // minor.
                if (!geburtsdatum.HasValue) return null;
                var heute = DateTime.Today;
                // Starts from the plain difference of the years, for example 30. The next line
                // subtracts one if this year's birthday is still ahead.
                var alter = heute.Year - geburtsdatum.Value.Year;
                // Shifting today back by the year difference and comparing with the birth date,
                // time of day removed, detects a birthday still ahead: with a difference of 30 and
                // a birthday later in the year than today, the shifted date falls before the birth
                // date, so the age becomes 29. Someone born on 29 February counts as a year older
                // only from 1 March in non-leap years.
                if (geburtsdatum.Value.Date > heute.AddYears(-alter)) alter--;
                return alter;
            }
        }

        [JsonIgnore]
        public bool IstMinderjaehrig => Alter is { } alter && alter < 18;

        [Column("status")]
        public MitarbeiterStatus Status
        {
            get => status;
            set { if (status != value) { status = value; OnPropertyChanged(nameof(Status)); } }
        }

        [Column("arbeitsmodell")]
        public Arbeitsmodell Arbeitsmodell
        {
            get => arbeitsmodell;
            set { if (arbeitsmodell != value) { arbeitsmodell = value; OnPropertyChanged(nameof(Arbeitsmodell)); } }
        }

        [Column("wochenstunden_soll")]
        public double WochenstundenSoll
        {
            get => wochenstunden_soll;
            // Exact double comparison: only a value that differs in any bit raises a notification.
            set { if (wochenstunden_soll != value) { wochenstunden_soll = value; OnPropertyChanged(nameof(WochenstundenSoll)); } }
        }

        [Column("jahresurlaub")]
        public int Jahresurlaub
        {
            get => jahresurlaub;
            set { if (jahresurlaub != value) { jahresurlaub = value; OnPropertyChanged(nameof(Jahresurlaub)); } }
        }

        [Column("bereits_genommener_urlaub")]
        public double BereitsGenommenerUrlaub
        {
            get => bereits_genommener_urlaub;
            set { if (bereits_genommener_urlaub != value) { bereits_genommener_urlaub = value; OnPropertyChanged(nameof(BereitsGenommenerUrlaub)); } }
        }

        [Column("bereits_genommener_urlaub_jahr")]
        public int? BereitsGenommenerUrlaubJahr
        {
            get => bereits_genommener_urlaub_jahr;
            set
            {
                if (bereits_genommener_urlaub_jahr != value)
                {
                    bereits_genommener_urlaub_jahr = value;
                    OnPropertyChanged(nameof(BereitsGenommenerUrlaubJahr));
                }
            }
        }

        [Column("vorgesetzter_id")]
        public int? VorgesetzterId
        {
            get => vorgesetzter_id;
            set
            {
                if (vorgesetzter_id != value)
                {
                    vorgesetzter_id = value;
                    OnPropertyChanged(nameof(VorgesetzterId));
                }
            }
        }

        /// <summary>
        /// Plain auto-property with no Column attribute, marked JsonIgnore so it is not serialized;
        /// assigning it raises no PropertyChanged.
        /// </summary>
        [JsonIgnore]
        public string VorgesetzterAnzeige { get; set; } = "";

        [Column("notizen")]
        public string Notizen
        {
            get => notizen;
            set { if (notizen != value) { notizen = value; OnPropertyChanged(nameof(Notizen)); } }
        }

        [Column("schwerbehinderung")]
        public bool Schwerbehinderung
        {
            get => schwerbehinderung;
            set { if (schwerbehinderung != value) { schwerbehinderung = value; OnPropertyChanged(nameof(Schwerbehinderung)); } }
        }

        [Column("gesundheitliche_einschraenkung")]
        public bool GesundheitlicheEinschraenkung
        {
            get => gesundheitliche_einschraenkung;
            set { if (gesundheitliche_einschraenkung != value) { gesundheitliche_einschraenkung = value; OnPropertyChanged(nameof(GesundheitlicheEinschraenkung)); } }
        }

        [Column("erste_hilfe_beauftragter")]
        public bool ErsteHilfeBeauftragter
        {
            get => erste_hilfe_beauftragter;
            set { if (erste_hilfe_beauftragter != value) { erste_hilfe_beauftragter = value; OnPropertyChanged(nameof(ErsteHilfeBeauftragter)); } }
        }

        [Column("brandschutzhelfer")]
        public bool Brandschutzhelfer
        {
            get => brandschutzhelfer;
            set { if (brandschutzhelfer != value) { brandschutzhelfer = value; OnPropertyChanged(nameof(Brandschutzhelfer)); } }
        }

        [Column("fuehrerschein_erforderlich")]
        public bool FuehrerscheinErforderlich
        {
            get => fuehrerschein_erforderlich;
            set { if (fuehrerschein_erforderlich != value) { fuehrerschein_erforderlich = value; OnPropertyChanged(nameof(FuehrerscheinErforderlich)); } }
        }

        [Column("schwerbehinderung_in_tabelle")]
        public bool SchwerbehinderungInTabelle
        {
            get => schwerbehinderung_in_tabelle;
            set { if (schwerbehinderung_in_tabelle != value) { schwerbehinderung_in_tabelle = value; OnPropertyChanged(nameof(SchwerbehinderungInTabelle)); } }
        }

        [Column("gesundheit_in_tabelle")]
        public bool GesundheitInTabelle
        {
            get => gesundheit_in_tabelle;
            set { if (gesundheit_in_tabelle != value) { gesundheit_in_tabelle = value; OnPropertyChanged(nameof(GesundheitInTabelle)); } }
        }

        [Column("erste_hilfe_in_tabelle")]
        public bool ErsteHilfeInTabelle
        {
            get => erste_hilfe_in_tabelle;
            set { if (erste_hilfe_in_tabelle != value) { erste_hilfe_in_tabelle = value; OnPropertyChanged(nameof(ErsteHilfeInTabelle)); } }
        }

        [Column("brandschutz_in_tabelle")]
        public bool BrandschutzInTabelle
        {
            get => brandschutz_in_tabelle;
            set { if (brandschutz_in_tabelle != value) { brandschutz_in_tabelle = value; OnPropertyChanged(nameof(BrandschutzInTabelle)); } }
        }

        [Column("fuehrerschein_in_tabelle")]
        public bool FuehrerscheinInTabelle
        {
            get => fuehrerschein_in_tabelle;
            set { if (fuehrerschein_in_tabelle != value) { fuehrerschein_in_tabelle = value; OnPropertyChanged(nameof(FuehrerscheinInTabelle)); } }
        }

        [Column("schwerbehinderung_text")]
        public string SchwerbehinderungText
        {
            get => schwerbehinderung_text;
            // The comparison uses the raw value before null becomes "": assigning null while the
            // field is already empty still stores "" and raises the notification once.
            set { if (schwerbehinderung_text != value) { schwerbehinderung_text = value ?? ""; OnPropertyChanged(nameof(SchwerbehinderungText)); } }
        }

        [Column("gesundheit_text")]
        public string GesundheitText
        {
            get => gesundheit_text;
            set { if (gesundheit_text != value) { gesundheit_text = value ?? ""; OnPropertyChanged(nameof(GesundheitText)); } }
        }

        [Column("erste_hilfe_text")]
        public string ErsteHilfeText
        {
            get => erste_hilfe_text;
            set { if (erste_hilfe_text != value) { erste_hilfe_text = value ?? ""; OnPropertyChanged(nameof(ErsteHilfeText)); } }
        }

        [Column("brandschutz_text")]
        public string BrandschutzText
        {
            get => brandschutz_text;
            set { if (brandschutz_text != value) { brandschutz_text = value ?? ""; OnPropertyChanged(nameof(BrandschutzText)); } }
        }

        [Column("fuehrerschein_text")]
        public string FuehrerscheinText
        {
            get => fuehrerschein_text;
            set { if (fuehrerschein_text != value) { fuehrerschein_text = value ?? ""; OnPropertyChanged(nameof(FuehrerscheinText)); } }
        }

        [Column("gleitzeit")]
        public bool Gleitzeit
        {
            get => gleitzeit;
            set { if (gleitzeit != value) { gleitzeit = value; OnPropertyChanged(nameof(Gleitzeit)); } }
        }

        [Column("homeoffice_moeglich")]
        public bool HomeofficeMoeglich
        {
            get => homeoffice_moeglich;
            set { if (homeoffice_moeglich != value) { homeoffice_moeglich = value; OnPropertyChanged(nameof(HomeofficeMoeglich)); } }
        }

        [Column("homeoffice_tage")]
        public string HomeofficeTage
        {
            get => homeoffice_tage;
            // Unlike the ..._text properties, this setter does not turn null into an empty string.
            set { if (homeoffice_tage != value) { homeoffice_tage = value; OnPropertyChanged(nameof(HomeofficeTage)); } }
        }

        [Column("erstellt_am")]
        public DateTime ErstelltAm
        {
            get => erstellt_am;
            set { if (erstellt_am != value) { erstellt_am = value; OnPropertyChanged(nameof(ErstelltAm)); } }
        }

        [Column("geaendert_am")]
        public DateTime GeaendertAm
        {
            get => geaendert_am;
            set { if (geaendert_am != value) { geaendert_am = value; OnPropertyChanged(nameof(GeaendertAm)); } }
        }

        [System.ComponentModel.DataAnnotations.Schema.Column("terminal_passwort_hash")]
        public string TerminalPasswortHash
        {
            get => terminal_passwort_hash;
            set
            {
                if (terminal_passwort_hash != value)
                {
                    terminal_passwort_hash = value;
                    OnPropertyChanged(nameof(TerminalPasswortHash));
                    // Also raises HatTerminalPasswort, which is computed from this hash and would
                    // otherwise go stale for listeners.
                    OnPropertyChanged(nameof(HatTerminalPasswort));
                }
            }
        }

        [JsonIgnore]
        public bool HatTerminalPasswort => !string.IsNullOrWhiteSpace(terminal_passwort_hash);

        [JsonIgnore]
        public string VollerName => $"{Vorname} {Nachname}".Trim();

        [JsonIgnore]
        public string Initialen
        {
            get
            {
                // Takes the first character of each name and upper-cases it with the current
                // culture's ToUpper; an empty or null name adds nothing, so "anna" with an empty
                // surname gives "A".
                var vorInitial = !string.IsNullOrEmpty(Vorname) ? Vorname[0].ToString().ToUpper() : "";
                var nachInitial = !string.IsNullOrEmpty(Nachname) ? Nachname[0].ToString().ToUpper() : "";
                return vorInitial + nachInitial;
            }
        }
    }
}
