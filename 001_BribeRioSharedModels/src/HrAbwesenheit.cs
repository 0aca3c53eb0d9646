/*
 * Row model for the HR_Abwesenheiten table, bound to Supabase Postgrest column names and usable
 * for UI binding. Every mapped property has a backing field and raises PropertyChanged only when
 * the value actually changes. Computed, JsonIgnore'd properties derive from the half-day flags,
 * the time window, Art and Status whether an absence is full-day, whether it blocks a shift and
 * whether it frees the day entirely. NormalisiereHalbtag brings the half-day flags into a
 * consistent state. ZeitraumFormatiert builds the display text from the same fields.
 */
using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using BribeRio.SharedModels.Enums;
using Newtonsoft.Json;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    // ---------------------------------------------------------
    // 8. HR: ABWESENHEITEN (Urlaub, Krankheit etc.)
    // ---------------------------------------------------------
    [Table("HR_Abwesenheiten")]
    public class HrAbwesenheit : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Each setter passes its own property name via nameof, so bindings refresh only the
        /// changed property.
        /// </summary>
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private int id;
        /// <summary>
        /// The false argument keeps the id out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)] public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

        private int firma_id;
        /// <summary>
        /// NullValueHandling.Include sends the column even when its value is null.
        /// </summary>
        [Column("firma_id", NullValueHandling.Include)] public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }

        private int mitarbeiter_id;
        [Column("mitarbeiter_id", NullValueHandling.Include)] public int MitarbeiterId { get => mitarbeiter_id; set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(nameof(MitarbeiterId)); } } }

        private AbwesenheitArt art;
        [Column("art", NullValueHandling.Include)] public AbwesenheitArt Art { get => art; set { if (art != value) { art = value; OnPropertyChanged(nameof(Art)); } } }

        private DateTime von_datum;
        /// <summary>
        /// The checks below compare only the date part, so the time part of VonDatum and BisDatum
        /// is ignored there.
        /// </summary>
        [Column("von_datum", NullValueHandling.Include)] public DateTime VonDatum { get => von_datum; set { if (von_datum != value) { von_datum = value; OnPropertyChanged(nameof(VonDatum)); } } }

        private DateTime bis_datum;
        [Column("bis_datum", NullValueHandling.Include)] public DateTime BisDatum { get => bis_datum; set { if (bis_datum != value) { bis_datum = value; OnPropertyChanged(nameof(BisDatum)); } } }

        private bool halber_tag;
        [Column("halber_tag", NullValueHandling.Include)] public bool HalberTag { get => halber_tag; set { if (halber_tag != value) { halber_tag = value; OnPropertyChanged(nameof(HalberTag)); } } }

        private Tageshaelfte tageshaelfte;
        [Column("tageshaelfte", NullValueHandling.Include)] public Tageshaelfte Tageshaelfte { get => tageshaelfte; set { if (tageshaelfte != value) { tageshaelfte = value; OnPropertyChanged(nameof(Tageshaelfte)); } } }

        private string von_uhrzeit;
        /// <summary>
        /// Free text with no format check. HatZeitfenster only needs both times to be non-blank.
        /// </summary>
        [Column("von_uhrzeit", NullValueHandling.Include)] public string VonUhrzeit { get => von_uhrzeit; set { if (von_uhrzeit != value) { von_uhrzeit = value; OnPropertyChanged(nameof(VonUhrzeit)); } } }

        private string bis_uhrzeit;
        [Column("bis_uhrzeit", NullValueHandling.Include)] public string BisUhrzeit { get => bis_uhrzeit; set { if (bis_uhrzeit != value) { bis_uhrzeit = value; OnPropertyChanged(nameof(BisUhrzeit)); } } }

        private double tage_anzahl;
        /// <summary>
        /// Stored as given; nothing here counts days from the date range.
        /// </summary>
        [Column("tage_anzahl", NullValueHandling.Include)] public double TageAnzahl { get => tage_anzahl; set { if (tage_anzahl != value) { tage_anzahl = value; OnPropertyChanged(nameof(TageAnzahl)); } } }

        private AbwesenheitStatus status;
        [Column("status", NullValueHandling.Include)] public AbwesenheitStatus Status { get => status; set { if (status != value) { status = value; OnPropertyChanged(nameof(Status)); } } }

        private Guid? genehmigt_von;
        [Column("genehmigt_von", NullValueHandling.Include)] public Guid? GenehmigtVon { get => genehmigt_von; set { if (genehmigt_von != value) { genehmigt_von = value; OnPropertyChanged(nameof(GenehmigtVon)); } } }

        private DateTime? genehmigt_am;
        [Column("genehmigt_am", NullValueHandling.Include)] public DateTime? GenehmigtAm { get => genehmigt_am; set { if (genehmigt_am != value) { genehmigt_am = value; OnPropertyChanged(nameof(GenehmigtAm)); } } }

        private string kommentar;
        [Column("kommentar", NullValueHandling.Include)] public string Kommentar { get => kommentar; set { if (kommentar != value) { kommentar = value; OnPropertyChanged(nameof(Kommentar)); } } }

        private string ablehnungsgrund;
        [Column("ablehnungsgrund", NullValueHandling.Include)] public string Ablehnungsgrund { get => ablehnungsgrund; set { if (ablehnungsgrund != value) { ablehnungsgrund = value; OnPropertyChanged(nameof(Ablehnungsgrund)); } } }

        private string nachweis_dateiname;
        [Column("nachweis_dateiname", NullValueHandling.Include)] public string NachweisDateiname { get => nachweis_dateiname; set { if (nachweis_dateiname != value) { nachweis_dateiname = value; OnPropertyChanged(nameof(NachweisDateiname)); } } }

        private DateTime erstellt_am = DateTime.Now;
        /// <summary>
        /// Defaults to local DateTime.Now at construction, just like GeaendertAm. Neither is
        /// updated by the other setters.
        /// </summary>
        [Column("erstellt_am", NullValueHandling.Include)] public DateTime ErstelltAm { get => erstellt_am; set { if (erstellt_am != value) { erstellt_am = value; OnPropertyChanged(nameof(ErstelltAm)); } } }

        private DateTime geaendert_am = DateTime.Now;
        [Column("geaendert_am", NullValueHandling.Include)] public DateTime GeaendertAm { get => geaendert_am; set { if (geaendert_am != value) { geaendert_am = value; OnPropertyChanged(nameof(GeaendertAm)); } } }

        private bool ist_markiert;
        /// <summary>
        /// Used only for UI selection. It still raises PropertyChanged but is not serialized.
        /// </summary>
        [JsonIgnore]
        public bool IstMarkiert
        {
            get => ist_markiert;
            set { if (ist_markiert != value) { ist_markiert = value; OnPropertyChanged(nameof(IstMarkiert)); } }
        }

        /// <summary>
        /// Nur fuer die Anzeige, wird nicht serialisiert.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string MitarbeiterName { get; set; } = "";

        /// <summary>
        /// Nur fuer die Anzeige, wird nicht serialisiert.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string Personalnummer { get; set; } = "";

        // Berechnete Felder (nicht in DB)
        [JsonIgnore]
        public bool HatZeitfenster => !string.IsNullOrWhiteSpace(VonUhrzeit) && !string.IsNullOrWhiteSpace(BisUhrzeit);

        /// <summary>
        /// Full-day requires all three: no half-day flag, Ganztags, and no time window.
        /// </summary>
        [JsonIgnore]
        public bool IstGanztaegig => !HalberTag && Tageshaelfte == Tageshaelfte.Ganztags && !HatZeitfenster;

        /// <summary>
        /// Only full-day absences of a blocking kind block a shift. A half-day Krankheit therefore
        /// does not.
        /// </summary>
        [JsonIgnore]
        public bool BlockiertSchicht => IstGanztaegig && IstSperrendeArt(Art);

        /// <summary>
        /// Krankheit or Elternzeit qualify while not Abgelehnt or Storniert, because they need no
        /// approval. The three leave kinds qualify only once their status is Genehmigt.
        /// </summary>
        [JsonIgnore]
        public bool MachtTagKomplettFrei =>
            BlockiertSchicht
            && Status != AbwesenheitStatus.Abgelehnt
            && Status != AbwesenheitStatus.Storniert
            && (Status == AbwesenheitStatus.Genehmigt || !IstGenehmigungspflichtig);

        /// <summary>Art unterliegt Antrag/Genehmigung.</summary>
        [JsonIgnore]
        public bool IstGenehmigungspflichtig => IstUrlaubArt(Art);

        /// <summary>
        /// These three kinds are a subset of IstSperrendeArt, so every kind that needs approval
        /// also blocks a shift.
        /// </summary>
        public static bool IstUrlaubArt(AbwesenheitArt art) =>
            art is AbwesenheitArt.Urlaub
                or AbwesenheitArt.Sonderurlaub
                or AbwesenheitArt.UnbezahlterUrlaub;

        /// <summary>Abwesenheiten, die einen Tag fuer die Schichtplanung sperren.</summary>
        public static bool IstSperrendeArt(AbwesenheitArt art) =>
            art is AbwesenheitArt.Urlaub
                or AbwesenheitArt.Krankheit
                or AbwesenheitArt.Sonderurlaub
                or AbwesenheitArt.Elternzeit
                or AbwesenheitArt.UnbezahlterUrlaub;

        /// <summary>
        /// The order matters: multi-day ranges first lose the half-day flag, then any non-half-day
        /// resets Tageshaelfte. A multi-day Vormittag entry therefore ends up Ganztags. The time
        /// window is left untouched, so IstGanztaegig can still be false afterwards.
        /// </summary>
        public void NormalisiereHalbtag()
        {
            if (VonDatum.Date != BisDatum.Date)
                HalberTag = false;

            if (!HalberTag)
                Tageshaelfte = Tageshaelfte.Ganztags;
        }

        // Helper für Anzeige
        [JsonIgnore]
        public string ZeitraumFormatiert
        {
            get
            {
                // A single day shows one date, while a range shows both dates joined by an en
                // dash.
                var basis = VonDatum.Date == BisDatum.Date
                    ? $"{VonDatum:dd.MM.yyyy}"
                    : $"{VonDatum:dd.MM.yyyy} – {BisDatum:dd.MM.yyyy}";
                // A time window takes precedence, and Tageshaelfte and HalberTag are then not
                // shown.
                if (HatZeitfenster)
                    return $"{basis} · {VonUhrzeit}–{BisUhrzeit}";
                // Vormittag and Nachmittag are shown even when HalberTag is false. Ganztags shows
                // "½ Tag" only when HalberTag is set.
                var haelfte = Tageshaelfte switch
                {
                    Tageshaelfte.Vormittag => " · Vormittag",
                    Tageshaelfte.Nachmittag => " · Nachmittag",
                    _ => HalberTag ? " · ½ Tag" : ""
                };
                return basis + haelfte;
            }
        }

    }
}
