/*
 * Describes a reusable shift template of a company as a row of HR_SchichtVorlagen, with times kept
 * as strings plus break, hours, color, ordering and staffing bounds. Non-nullable string setters
 * replace null with empty, or with the default color string for FarbeHex. Each setter notifies
 * only on a real change, except the two timestamp setters. The JsonIgnore members are derived or
 * runtime-only and are not sent as columns. IstGleitzeit is true when Name equals Gleitzeit in any
 * letter case, or when Start is blank or the dash placeholder.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using System;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    [Table("HR_SchichtVorlagen")]
    public class HrSchichtVorlage : BaseModel, INotifyPropertyChanged
    {
        private int id;
        private int firma_id;
        private string name = "";
        private string kuerzel = "";
        /// <summary>
        /// Times are plain strings with no parsing or validation here; a blank Start or the dash
        /// placeholder makes IstGleitzeit true.
        /// </summary>
        private string start_zeit = "";
        private string end_zeit = "";
        /// <summary>
        /// Defaults for a new template: 30 break minutes, 8.0 hours, active, sort position 0.
        /// </summary>
        private int pause_minuten = 30;
        /// <summary>
        /// The nullable text fields keep null as assigned, unlike the non-nullable strings, so
        /// KernzeitAnzeige can tell an unset bound from a set one.
        /// </summary>
        private string? kernzeit_von;
        private string? kernzeit_bis;
        private bool ueber_mitternacht = false;
        private double soll_stunden = 8.0;
        private string farbe_hex = "#3b82f6";
        private int sort_order = 0;
        private bool aktiv = true;
        private string? wochenplan_json;
        private string? standort;
        private int? mindest_besetzung;
        private int? maximal_besetzung;
        private string? beschreibung;
        private DateTime erstellt_am = DateTime.Now;
        private DateTime geaendert_am = DateTime.Now;

        /// <summary>
        /// Runtime-only counter on a plain auto-property. It is excluded from JSON and raises no
        /// PropertyChanged, so bound views do not refresh when it alone changes.
        /// </summary>
        [JsonIgnore]
        public int VerwendetCount { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>
        /// The false flag keeps id out of inserts so the database assigns it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

        [Column("firma_id")]
        public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }

        [Column("name")]
        public string Name { get => name; set { if (name != value) { name = value ?? ""; OnPropertyChanged(nameof(Name)); } } }

        [Column("kuerzel")]
        public string Kuerzel { get => kuerzel; set { if (kuerzel != value) { kuerzel = value ?? ""; OnPropertyChanged(nameof(Kuerzel)); } } }

        [Column("start_zeit")]
        public string Start { get => start_zeit; set { if (start_zeit != value) { start_zeit = value ?? ""; OnPropertyChanged(nameof(Start)); } } }

        [Column("end_zeit")]
        public string Ende { get => end_zeit; set { if (end_zeit != value) { end_zeit = value ?? ""; OnPropertyChanged(nameof(Ende)); } } }

        [Column("pause_minuten")]
        public int PauseMinuten { get => pause_minuten; set { if (pause_minuten != value) { pause_minuten = value; OnPropertyChanged(nameof(PauseMinuten)); } } }

        /// <summary>
        /// Both core-time setters also notify KernzeitAnzeige, since that display string is derived
        /// from them.
        /// </summary>
        [Column("kernzeit_von")]
        public string? KernzeitVon { get => kernzeit_von; set { if (kernzeit_von != value) { kernzeit_von = value; OnPropertyChanged(nameof(KernzeitVon)); OnPropertyChanged(nameof(KernzeitAnzeige)); } } }

        [Column("kernzeit_bis")]
        public string? KernzeitBis { get => kernzeit_bis; set { if (kernzeit_bis != value) { kernzeit_bis = value; OnPropertyChanged(nameof(KernzeitBis)); OnPropertyChanged(nameof(KernzeitAnzeige)); } } }

        [Column("ueber_mitternacht")]
        public bool UeberMitternacht { get => ueber_mitternacht; set { if (ueber_mitternacht != value) { ueber_mitternacht = value; OnPropertyChanged(nameof(UeberMitternacht)); } } }

        /// <summary>
        /// Compares with a 0.001 tolerance instead of exact equality. Going from 8.0 to 8.0005 is
        /// ignored and raises nothing, while going from 8.0 to 8.5 is stored and notified.
        /// </summary>
        [Column("soll_stunden")]
        public double SollStunden { get => soll_stunden; set { if (Math.Abs(soll_stunden - value) > 0.001) { soll_stunden = value; OnPropertyChanged(nameof(SollStunden)); } } }

        /// <summary>
        /// Null falls back to the default color string of the field rather than to empty.
        /// </summary>
        [Column("farbe_hex")]
        public string FarbeHex { get => farbe_hex; set { if (farbe_hex != value) { farbe_hex = value ?? "#3b82f6"; OnPropertyChanged(nameof(FarbeHex)); } } }

        [Column("sort_order")]
        public int SortOrder { get => sort_order; set { if (sort_order != value) { sort_order = value; OnPropertyChanged(nameof(SortOrder)); } } }

        [Column("aktiv")]
        public bool Aktiv { get => aktiv; set { if (aktiv != value) { aktiv = value; OnPropertyChanged(nameof(Aktiv)); } } }

        [Column("wochenplan_json")]
        public string? WochenplanJson { get => wochenplan_json; set { if (wochenplan_json != value) { wochenplan_json = value; OnPropertyChanged(nameof(WochenplanJson)); } } }

        [Column("standort")]
        public string? Standort { get => standort; set { if (standort != value) { standort = value; OnPropertyChanged(nameof(Standort)); } } }

        [Column("mindest_besetzung")]
        public int? MindestBesetzung { get => mindest_besetzung; set { if (mindest_besetzung != value) { mindest_besetzung = value; OnPropertyChanged(nameof(MindestBesetzung)); } } }

        [Column("maximal_besetzung")]
        public int? MaximalBesetzung { get => maximal_besetzung; set { if (maximal_besetzung != value) { maximal_besetzung = value; OnPropertyChanged(nameof(MaximalBesetzung)); } } }

        [Column("beschreibung")]
        public string? Beschreibung { get => beschreibung; set { if (beschreibung != value) { beschreibung = value; OnPropertyChanged(nameof(Beschreibung)); } } }

        /// <summary>
        /// Both timestamp setters skip the change check and notify on every assignment.
        /// </summary>
        [Column("erstellt_am")]
        public DateTime ErstelltAm { get => erstellt_am; set { erstellt_am = value; OnPropertyChanged(nameof(ErstelltAm)); } }

        [Column("geaendert_am")]
        public DateTime GeaendertAm { get => geaendert_am; set { geaendert_am = value; OnPropertyChanged(nameof(GeaendertAm)); } }

        // ── Helper ──
        [JsonIgnore]
        public bool IstGleitzeit => string.Equals(Name, "Gleitzeit", StringComparison.OrdinalIgnoreCase)
            || Start == "—" || string.IsNullOrWhiteSpace(Start);

        /// <summary>
        /// True when Name is blank or only the dash placeholder.
        /// </summary>
        [JsonIgnore]
        public bool IstLeer => string.IsNullOrWhiteSpace(Name) || Name == "—";

        /// <summary>
        /// Built only when both bounds are non-null: 08:00 and 12:00 give 08:00–12:00. Empty
        /// strings still count as set and yield just the dash.
        /// </summary>
        [JsonIgnore]
        public string? KernzeitAnzeige => KernzeitVon != null && KernzeitBis != null
            ? KernzeitVon + "–" + KernzeitBis
            : null;
    }
}
