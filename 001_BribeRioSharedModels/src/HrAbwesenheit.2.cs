using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    /// <summary>Abwesenheit eines Mitarbeiters (Urlaub, Krankheit, ...). Spiegelt HR_Abwesenheiten.</summary>
    [Table("HR_Abwesenheiten")]
    public class HrAbwesenheit : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// No CallerMemberName here, so every setter passes its own name with nameof.
        /// </summary>
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private int id;
        /// <summary>
        /// The false flag keeps Id out of inserts, so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

        private int firma_id;
        [Column("firma_id")]
        public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }

        private int mitarbeiter_id;
        [Column("mitarbeiter_id")]
        public int MitarbeiterId { get => mitarbeiter_id; set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(nameof(MitarbeiterId)); } } }

        /// <summary>
        /// Art feeds two separate rules. IstSperrendeArt decides whether a shift is blocked, and
        /// IstUrlaubArt whether approval is needed. Krankheit and Elternzeit block without
        /// approval, and any Art outside the blocking list never blocks.
        /// </summary>
        private AbwesenheitArt art;
        [Column("art")]
        public AbwesenheitArt Art { get => art; set { if (art != value) { art = value; OnPropertyChanged(nameof(Art)); } } }

        /// <summary>
        /// The helpers compare VonDatum and BisDatum by .Date only, so time parts never change the
        /// result.
        /// </summary>
        private DateTime von_datum;
        [Column("von_datum")]
        public DateTime VonDatum { get => von_datum; set { if (von_datum != value) { von_datum = value; OnPropertyChanged(nameof(VonDatum)); } } }

        private DateTime bis_datum;
        [Column("bis_datum")]
        public DateTime BisDatum { get => bis_datum; set { if (bis_datum != value) { bis_datum = value; OnPropertyChanged(nameof(BisDatum)); } } }

        /// <summary>
        /// IstGanztaegig needs HalberTag false and Tageshaelfte Ganztags. Tageshaelfte Vormittag
        /// with HalberTag false therefore still blocks no shift.
        /// </summary>
        private bool halber_tag;
        [Column("halber_tag")]
        public bool HalberTag { get => halber_tag; set { if (halber_tag != value) { halber_tag = value; OnPropertyChanged(nameof(HalberTag)); } } }

        private Tageshaelfte tageshaelfte;
        [Column("tageshaelfte")]
        public Tageshaelfte Tageshaelfte { get => tageshaelfte; set { if (tageshaelfte != value) { tageshaelfte = value; OnPropertyChanged(nameof(Tageshaelfte)); } } }

        /// <summary>
        /// Times are stored as text and never parsed. A window counts only when both VonUhrzeit and
        /// BisUhrzeit are non-blank. With just one set, the entry can still be all-day and
        /// blocking.
        /// </summary>
        private string? von_uhrzeit;
        [Column("von_uhrzeit")]
        public string? VonUhrzeit { get => von_uhrzeit; set { if (von_uhrzeit != value) { von_uhrzeit = value; OnPropertyChanged(nameof(VonUhrzeit)); } } }

        private string? bis_uhrzeit;
        [Column("bis_uhrzeit")]
        public string? BisUhrzeit { get => bis_uhrzeit; set { if (bis_uhrzeit != value) { bis_uhrzeit = value; OnPropertyChanged(nameof(BisUhrzeit)); } } }

        /// <summary>
        /// Not derived from the dates in this class. It is a double so fractional days can be
        /// stored.
        /// </summary>
        private double tage_anzahl;
        [Column("tage_anzahl")]
        public double TageAnzahl { get => tage_anzahl; set { if (tage_anzahl != value) { tage_anzahl = value; OnPropertyChanged(nameof(TageAnzahl)); } } }

        /// <summary>
        /// Changing Status raises no event for MachtTagKomplettFrei. Example: an open Krankheit
        /// entry needs no approval and already frees the whole day, while an open Urlaub entry does
        /// not until Status is Genehmigt.
        /// </summary>
        private AbwesenheitStatus status;
        [Column("status")]
        public AbwesenheitStatus Status { get => status; set { if (status != value) { status = value; OnPropertyChanged(nameof(Status)); } } }

        private Guid? genehmigt_von;
        [Column("genehmigt_von")]
        public Guid? GenehmigtVon { get => genehmigt_von; set { if (genehmigt_von != value) { genehmigt_von = value; OnPropertyChanged(nameof(GenehmigtVon)); } } }

        private DateTime? genehmigt_am;
        [Column("genehmigt_am")]
        public DateTime? GenehmigtAm { get => genehmigt_am; set { if (genehmigt_am != value) { genehmigt_am = value; OnPropertyChanged(nameof(GenehmigtAm)); } } }

        private string? kommentar;
        [Column("kommentar")]
        public string? Kommentar { get => kommentar; set { if (kommentar != value) { kommentar = value; OnPropertyChanged(nameof(Kommentar)); } } }

        private string? ablehnungsgrund;
        [Column("ablehnungsgrund")]
        public string? Ablehnungsgrund { get => ablehnungsgrund; set { if (ablehnungsgrund != value) { ablehnungsgrund = value; OnPropertyChanged(nameof(Ablehnungsgrund)); } } }

        private string? nachweis_dateiname;
        [Column("nachweis_dateiname")]
        public string? NachweisDateiname { get => nachweis_dateiname; set { if (nachweis_dateiname != value) { nachweis_dateiname = value; OnPropertyChanged(nameof(NachweisDateiname)); } } }

        /// <summary>
        /// Local time, unlike FreigabeVerlaufModel, which defaults to UTC.
        /// </summary>
        private DateTime erstellt_am = DateTime.Now;
        [Column("erstellt_am")]
        public DateTime ErstelltAm { get => erstellt_am; set { if (erstellt_am != value) { erstellt_am = value; OnPropertyChanged(nameof(ErstelltAm)); } } }

        private DateTime geaendert_am = DateTime.Now;
        [Column("geaendert_am")]
        public DateTime GeaendertAm { get => geaendert_am; set { if (geaendert_am != value) { geaendert_am = value; OnPropertyChanged(nameof(GeaendertAm)); } } }

        private bool ist_markiert;
        /// <summary>Anzeige-Markierung des Eintrags — kein DB-Feld.</summary>
        [JsonIgnore]
        public bool IstMarkiert { get => ist_markiert; set { if (ist_markiert != value) { ist_markiert = value; OnPropertyChanged(nameof(IstMarkiert)); } } }

        /// <summary>
        /// These are not part of HR_Abwesenheiten. They stay empty unless the caller fills them.
        /// </summary>
        [JsonIgnore] public string MitarbeiterName { get; set; } = "";
        [JsonIgnore] public string Personalnummer { get; set; } = "";

        // ---------------------------------------------------------------
        //  Ganztags vs. Zeitfenster
        //
        //  Ein Zeitfenster (`VonUhrzeit`/`BisUhrzeit`) oder ein halber Tag blockiert
        //  KEINE Schicht. Das passiert nur bei einem reinen Ganztags-Eintrag — und nur, wenn er
        //  GENEHMIGT oder gar nicht genehmigungspflichtig ist. Ein offener Antrag
        //  macht niemanden unverfügbar; ein abgelehnter oder stornierter sowieso nicht.
        // ---------------------------------------------------------------

        /// <summary>true = gleichzeitig an Von und Bis steht eine Uhrzeit.</summary>
        [JsonIgnore]
        public bool HatZeitfenster => !string.IsNullOrWhiteSpace(VonUhrzeit) && !string.IsNullOrWhiteSpace(BisUhrzeit);

        /// <summary>Ganztags = ganzer Tag, kein Halbtags, kein Zeitfenster. Nur dann gilt die Sperr-Regel.</summary>
        [JsonIgnore]
        public bool IstGanztaegig => !HalberTag && Tageshaelfte == Tageshaelfte.Ganztags && !HatZeitfenster;

        /// <summary>Nur Ganztags-Einträge auf einer schicht-blockierenden Art blockieren die Disposition.</summary>
        [JsonIgnore]
        public bool BlockiertSchicht => IstGanztaegig && IstSperrendeArt(Art);

        /// <summary>
        /// Volle Tag-Blockade für die Disposition: ein Ganztags-Eintrag auf einer sperrenden Art,
        /// der nicht abgelehnt/storniert ist UND entweder bereits genehmigt wurde oder gar nicht
        /// genehmigungspflichtig ist.
        /// </summary>
        [JsonIgnore]
        public bool MachtTagKomplettFrei =>
            BlockiertSchicht
            && Status != AbwesenheitStatus.Abgelehnt
            && Status != AbwesenheitStatus.Storniert
            && (Status == AbwesenheitStatus.Genehmigt || !IstGenehmigungspflichtig);

        /// <summary>
        /// Nur Urlaub/Sonderurlaub/unbezahlter Urlaub brauchen eine Genehmigung.
        /// </summary>
        [JsonIgnore]
        public bool IstGenehmigungspflichtig => IstUrlaubArt(Art);

        /// <summary>Static Helper für die Genehmigungspflicht einer Art.</summary>
        public static bool IstUrlaubArt(AbwesenheitArt art) =>
            art == AbwesenheitArt.Urlaub
            || art == AbwesenheitArt.Sonderurlaub
            || art == AbwesenheitArt.UnbezahlterUrlaub;

        /// <summary>
        /// Sperrende Arten, die eine Schicht unverfügbar machen. Genehmigungspflichtig ist davon nur
        /// Urlaub/Sonderurlaub/unbezahlter Urlaub (siehe <see cref="IstUrlaubArt"/>).
        /// </summary>
        public static bool IstSperrendeArt(AbwesenheitArt art) =>
            art == AbwesenheitArt.Urlaub
            || art == AbwesenheitArt.Krankheit
            || art == AbwesenheitArt.Sonderurlaub
            || art == AbwesenheitArt.Elternzeit
            || art == AbwesenheitArt.UnbezahlterUrlaub;

        /// <summary>
        /// Bei einem Ende-Datum ungleich Anfang kann der Eintrag nicht halbtägig
        /// sein — dann zurück auf Ganztags. <see cref="Tageshaelfte"/> wird im Ganztags-Fall auf <see cref="Tageshaelfte.Ganztags"/>
        /// gesetzt.
        /// </summary>
        public void NormalisiereHalbtag()
        {
            // Must run before the next check. A range over several days cannot be a half day, so
            // HalberTag is cleared first and the reset below then applies.
            if (VonDatum.Date != BisDatum.Date)
                HalberTag = false;
            // Tageshaelfte is reset only when HalberTag is false, so a half day keeps the chosen
            // half, even Ganztags. VonUhrzeit and BisUhrzeit are left alone, so a time window
            // still stops IstGanztaegig.
            if (!HalberTag)
                Tageshaelfte = Tageshaelfte.Ganztags;
        }

        /// <summary>Anzeige-Helper: formatierter Zeitraum, ergänzt um Uhrzeitfenster oder Tageshälfte.</summary>
        [JsonIgnore]
        public string ZeitraumFormatiert
        {
            get
            {
                // Time parts are ignored. A single day shows one date, and a longer range shows
                // both dates joined by an en dash.
                string basisText = VonDatum.Date == BisDatum.Date
                    ? VonDatum.ToString("dd.MM.yyyy")
                    : $"{VonDatum:dd.MM.yyyy} – {BisDatum:dd.MM.yyyy}";

                // A time window takes precedence over Tageshaelfte and HalberTag in the display.
                // The times appear exactly as stored.
                if (HatZeitfenster)
                {
                    return $"{basisText} · {VonUhrzeit}–{BisUhrzeit}";
                }

                // Vormittag or Nachmittag is shown even when HalberTag is false. "½ Tag" appears
                // only for a half day without a chosen half.
                return Tageshaelfte switch
                {
                    Tageshaelfte.Vormittag => basisText + " · Vormittag",
                    Tageshaelfte.Nachmittag => basisText + " · Nachmittag",
                    _ => HalberTag ? basisText + " · ½ Tag" : basisText,
                };
            }
        }
    }
}
