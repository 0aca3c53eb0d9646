/*
 * Holds the assignment of one shift to one employee on one day as a row of HR_SchichtZuweisungen.
 * The row stores its own name, times, break, hours and place next to the template id. Setters
 * notify only on change, non-nullable strings store null as empty (Quelle as Manuell), and the
 * timestamp setters always notify. ZeitAnzeige joins start and end only when both are non-blank,
 * and Anzeige prefixes the shift name or falls back to the name alone. HrTagesgruppenFilter works
 * on any list of calendar entries and drops days that hold only header entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("HR_SchichtZuweisungen")]
    public class HrSchichtZuweisung : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firma_id;
        private int mitarbeiter_id;
        /// <summary>
        /// A new assignment defaults to today's local date with a midnight time part.
        /// </summary>
        private DateTime datum = DateTime.Today;
        /// <summary>
        /// The name, times, break and hours below are separate fields of this row, not read through
        /// this id.
        /// </summary>
        private int schicht_vorlage_id;
        private string schicht_name = "";
        private string start_zeit = "";
        private string end_zeit = "";
        private int pause_minuten;
        private double soll_stunden;
        private string standort = "";
        /// <summary>
        /// Nullable, unlike the other ids, so a row can exist without a machine.
        /// </summary>
        private int? maschine_id;
        private string notiz = "";
        /// <summary>
        /// New rows start with Manuell as source, and the setter restores it when null is assigned.
        /// </summary>
        private string quelle = "Manuell";
        private string erstellt_von = "";
        private DateTime erstellt_am = DateTime.Now;
        private DateTime geaendert_am = DateTime.Now;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string n)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>
        /// The false flag keeps id out of inserts so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

        [Column("firma_id")]
        public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }

        [Column("mitarbeiter_id")]
        public int MitarbeiterId { get => mitarbeiter_id; set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(nameof(MitarbeiterId)); } } }

        [Column("datum")]
        public DateTime Datum { get => datum; set { if (datum != value) { datum = value; OnPropertyChanged(nameof(Datum)); } } }

        [Column("schicht_vorlage_id")]
        public int SchichtVorlageId { get => schicht_vorlage_id; set { if (schicht_vorlage_id != value) { schicht_vorlage_id = value; OnPropertyChanged(nameof(SchichtVorlageId)); } } }

        [Column("schicht_name")]
        public string SchichtName { get => schicht_name; set { if (schicht_name != value) { schicht_name = value ?? ""; OnPropertyChanged(nameof(SchichtName)); } } }

        [Column("start_zeit")]
        public string StartZeit { get => start_zeit; set { if (start_zeit != value) { start_zeit = value ?? ""; OnPropertyChanged(nameof(StartZeit)); } } }

        [Column("end_zeit")]
        public string EndZeit { get => end_zeit; set { if (end_zeit != value) { end_zeit = value ?? ""; OnPropertyChanged(nameof(EndZeit)); } } }

        [Column("pause_minuten")]
        public int PauseMinuten { get => pause_minuten; set { if (pause_minuten != value) { pause_minuten = value; OnPropertyChanged(nameof(PauseMinuten)); } } }

        /// <summary>
        /// Compares with a 0.001 tolerance, so 7.5 to 7.5004 raises no event.
        /// </summary>
        [Column("soll_stunden")]
        public double SollStunden { get => soll_stunden; set { if (Math.Abs(soll_stunden - value) > 0.001) { soll_stunden = value; OnPropertyChanged(nameof(SollStunden)); } } }

        [Column("standort")]
        public string Standort { get => standort; set { if (standort != value) { standort = value ?? ""; OnPropertyChanged(nameof(Standort)); } } }

        [Column("maschine_id")]
        public int? MaschineId { get => maschine_id; set { if (maschine_id != value) { maschine_id = value; OnPropertyChanged(nameof(MaschineId)); } } }

        [Column("notiz")]
        public string Notiz { get => notiz; set { if (notiz != value) { notiz = value ?? ""; OnPropertyChanged(nameof(Notiz)); } } }

        [Column("quelle")]
        public string Quelle { get => quelle; set { if (quelle != value) { quelle = value ?? "Manuell"; OnPropertyChanged(nameof(Quelle)); } } }

        [Column("erstellt_von")]
        public string ErstelltVon { get => erstellt_von; set { if (erstellt_von != value) { erstellt_von = value ?? ""; OnPropertyChanged(nameof(ErstelltVon)); } } }

        /// <summary>
        /// Both timestamp setters skip the change check and notify on every assignment.
        /// </summary>
        [Column("erstellt_am")]
        public DateTime ErstelltAm { get => erstellt_am; set { erstellt_am = value; OnPropertyChanged(nameof(ErstelltAm)); } }

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get => geaendert_am; set { geaendert_am = value; OnPropertyChanged(nameof(GeaendertAm)); } }

        // Anzeige: „08:00–17:00“, leer wenn Start oder Ende fehlt
        [Newtonsoft.Json.JsonIgnore]
        public string ZeitAnzeige => !string.IsNullOrWhiteSpace(StartZeit) && !string.IsNullOrWhiteSpace(EndZeit)
            ? $"{StartZeit}–{EndZeit}"
            : "";

        // Zeigt alles zusammen: „Frühschicht 08:00–17:00"
        [Newtonsoft.Json.JsonIgnore]
        public string Anzeige => !string.IsNullOrWhiteSpace(ZeitAnzeige)
            ? $"{SchichtName} {ZeitAnzeige}"
            : SchichtName;
    }
}

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Hilfsklasse zum Filtern von Team-Kalender-Gruppen die 0 Einträge enthalten.
    /// </summary>
    public static class HrTagesgruppenFilter
    {
        /// <summary>
        /// Gibt nur Tagesgruppen zurück die mindestens einen nicht-Tageskopf-Eintrag enthalten.
        /// Eine Gruppe ist leer wenn alle Einträge Tageskopf-Einträge sind.
        /// </summary>
        public static System.Collections.Generic.List<T> NurGruppenMitInhalt<T, TTag>(
            System.Collections.Generic.IEnumerable<T> eintraege,
            Func<T, TTag> tagAuswaehlen,
            Func<T, bool> istTageskopf)
        {
            // Groups by the chosen day key, keeps a group when at least one entry is not a header,
            // then flattens. GroupBy keeps groups in order of their first key and entries in input
            // order, so entries of one day become contiguous. For example, header D1, item D1,
            // header D2 yields header D1, item D1. Empty input yields an empty list.
            return eintraege
                .GroupBy(tagAuswaehlen)
                .Where(gruppe => gruppe.Any(e => !istTageskopf(e)))
                .SelectMany(gruppe => gruppe)
                .ToList();
        }
    }
}
