/*
 * Defines four Supabase Postgrest table models for an HR module: employee documents, issued
 * company property, monthly time and leave balances, and qualifications. Each class keeps private
 * backing fields named after its database columns and exposes them through properties mapped with
 * PrimaryKey and Column attributes. Every mapped setter compares the incoming value with the
 * stored one and raises PropertyChanged only on a real change, so bound views refresh without
 * redundant notifications. Every row carries id, firma_id and mitarbeiter_id. Properties marked
 * JsonIgnore are UI-only or computed values that Newtonsoft JSON serialization leaves out, such as
 * the formatted hour strings on HrMonatssaldo.
 */
using BribeRio.SharedModels.Enums;
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    // ==========================================
    // 6. HR-MODUL DOMÄNENMODELLE
    // ==========================================

    // --- (ehemals 6. Personenbezogene Dokumente) ---
    [Table("HR_MitarbeiterDokumente")]
    public class HrMitarbeiterDokument : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Because of the null-conditional invoke, raising a change with no subscribers does
        /// nothing. Callers pass nameof of the property so bindings can match the name exactly.
        /// </summary>
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// The false argument to PrimaryKey means id is not sent on insert, so the database assigns
        /// it. A new instance keeps 0 until a row comes back from the server.
        /// </summary>
        private int id; [PrimaryKey("id", false)] public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }
        /// <summary>
        /// Setters share one pattern: compare, assign, notify. Assigning the same value again, for
        /// example Firma_Id = 5 twice, raises PropertyChanged only the first time.
        /// </summary>
        private int firma_id; [Column("firma_id")] public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }
        private int mitarbeiter_id; [Column("mitarbeiter_id")] public int MitarbeiterId { get => mitarbeiter_id; set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(nameof(MitarbeiterId)); } } }
        private string dateiname = ""; [Column("dateiname")] public string Dateiname { get => dateiname; set { if (dateiname != value) { dateiname = value; OnPropertyChanged(nameof(Dateiname)); } } }
        private string dateipfad = ""; [Column("dateipfad")] public string Dateipfad { get => dateipfad; set { if (dateipfad != value) { dateipfad = value; OnPropertyChanged(nameof(Dateipfad)); } } }

        /// <summary>
        /// The defaults "Sonstiges", "Intern", "HR" and "Gültig" on these four fields apply only to
        /// freshly constructed instances. Values read from the database replace them when the
        /// columns are returned.
        /// </summary>
        private string dokument_typ = "Sonstiges"; [Column("dokument_typ")] public string DokumentTyp { get => dokument_typ; set { if (dokument_typ != value) { dokument_typ = value; OnPropertyChanged(nameof(DokumentTyp)); } } }
        private string schutzstufe = "Intern"; [Column("schutzstufe")] public string Schutzstufe { get => schutzstufe; set { if (schutzstufe != value) { schutzstufe = value; OnPropertyChanged(nameof(Schutzstufe)); } } }
        private string sichtbarkeit = "HR"; [Column("sichtbarkeit")] public string Sichtbarkeit { get => sichtbarkeit; set { if (sichtbarkeit != value) { sichtbarkeit = value; OnPropertyChanged(nameof(Sichtbarkeit)); } } }
        private string status = "Gültig"; [Column("status")] public string Status { get => status; set { if (status != value) { status = value; OnPropertyChanged(nameof(Status)); } } }

        /// <summary>
        /// Null means no expiry date is recorded. A non-null value compares by exact date and time
        /// in the setter.
        /// </summary>
        private DateTime? ablauf_datum; [Column("ablauf_datum")] public DateTime? AblaufDatum { get => ablauf_datum; set { if (ablauf_datum != value) { ablauf_datum = value; OnPropertyChanged(nameof(AblaufDatum)); } } }
        /// <summary>
        /// Unlike the neighbouring string setters, this one turns null into an empty string, so
        /// Information never holds null after assignment.
        /// </summary>
        private string information = ""; [Column("information")] public string Information { get => information; set { if (information != value) { information = value ?? ""; OnPropertyChanged(nameof(Information)); } } }
        private string version = "v1"; [Column("version")] public string Version { get => version; set { if (version != value) { version = value; OnPropertyChanged(nameof(Version)); } } }
        private string hochgeladen_von = ""; [Column("hochgeladen_von")] public string HochgeladenVon { get => hochgeladen_von; set { if (hochgeladen_von != value) { hochgeladen_von = value; OnPropertyChanged(nameof(HochgeladenVon)); } } }
        /// <summary>
        /// DateTime.Now is captured when the object is constructed, in local time. A loaded row
        /// overwrites it with the stored timestamp, so only new uploads keep the construction
        /// moment.
        /// </summary>
        private DateTime hochgeladen_am = DateTime.Now; [Column("hochgeladen_am")] public DateTime HochgeladenAm { get => hochgeladen_am; set { if (hochgeladen_am != value) { hochgeladen_am = value; OnPropertyChanged(nameof(HochgeladenAm)); } } }
    }

    // --- (ehemals 7. Internes Eigentum) ---
    [Table("HR_MitarbeiterEigentum")]
    public class HrMitarbeiterEigentum : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Same notification helper as the document model; each class keeps its own event, so
        /// subscribers attach per instance and per type.
        /// </summary>
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// As above, id is left to the database on insert.
        /// </summary>
        private int id; [PrimaryKey("id", false)] public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }
        private int firma_id; [Column("firma_id")] public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }
        private int mitarbeiter_id; [Column("mitarbeiter_id")] public int MitarbeiterId { get => mitarbeiter_id; set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(nameof(MitarbeiterId)); } } }

        /// <summary>
        /// InventarId and Inventarnummer are separate columns with separate setters. Nothing here
        /// derives one from the other.
        /// </summary>
        private string inventar_id = ""; [Column("inventar_id")] public string InventarId { get => inventar_id; set { if (inventar_id != value) { inventar_id = value; OnPropertyChanged(nameof(InventarId)); } } }
        private string kategorie = ""; [Column("kategorie")] public string Kategorie { get => kategorie; set { if (kategorie != value) { kategorie = value; OnPropertyChanged(nameof(Kategorie)); } } }
        private string gegenstand = ""; [Column("gegenstand")] public string Gegenstand { get => gegenstand; set { if (gegenstand != value) { gegenstand = value; OnPropertyChanged(nameof(Gegenstand)); } } }
        private string hersteller_modell = ""; [Column("hersteller_modell")] public string HerstellerModell { get => hersteller_modell; set { if (hersteller_modell != value) { hersteller_modell = value; OnPropertyChanged(nameof(HerstellerModell)); } } }
        private string seriennummer = ""; [Column("seriennummer")] public string Seriennummer { get => seriennummer; set { if (seriennummer != value) { seriennummer = value; OnPropertyChanged(nameof(Seriennummer)); } } }
        private string inventarnummer = ""; [Column("inventarnummer")] public string Inventarnummer { get => inventarnummer; set { if (inventarnummer != value) { inventarnummer = value; OnPropertyChanged(nameof(Inventarnummer)); } } }

        private DateTime? ausgegeben_am; [Column("ausgegeben_am")] public DateTime? AusgegebenAm { get => ausgegeben_am; set { if (ausgegeben_am != value) { ausgegeben_am = value; OnPropertyChanged(nameof(AusgegebenAm)); } } }
        private string ausgegeben_von = ""; [Column("ausgegeben_von")] public string AusgegebenVon { get => ausgegeben_von; set { if (ausgegeben_von != value) { ausgegeben_von = value; OnPropertyChanged(nameof(AusgegebenVon)); } } }
        /// <summary>
        /// New items start with "Gut" until a stored or user-entered value replaces it.
        /// </summary>
        private string zustand = "Gut"; [Column("zustand")] public string Zustand { get => zustand; set { if (zustand != value) { zustand = value; OnPropertyChanged(nameof(Zustand)); } } }
        private string standort = ""; [Column("standort")] public string Standort { get => standort; set { if (standort != value) { standort = value; OnPropertyChanged(nameof(Standort)); } } }
        /// <summary>
        /// The value is nullable, so "no value recorded" stays distinct from 0. The comparison in
        /// the setter treats null and 0 as different.
        /// </summary>
        private decimal? wert; [Column("wert")] public decimal? Wert { get => wert; set { if (wert != value) { wert = value; OnPropertyChanged(nameof(Wert)); } } }
        /// <summary>
        /// Notiz is coerced from null to an empty string, like Dateipfad and Dateiname below.
        /// </summary>
        private string notiz = ""; [Column("notiz")] public string Notiz { get => notiz; set { if (notiz != value) { notiz = value ?? ""; OnPropertyChanged(nameof(Notiz)); } } }

        // -- Dokumenten-/Bilderanhang --
        private string dateipfad = ""; [Column("dateipfad")] public string Dateipfad { get => dateipfad; set { if (dateipfad != value) { dateipfad = value ?? ""; OnPropertyChanged(nameof(Dateipfad)); OnPropertyChanged(nameof(HatDatei)); } } }
        private string dateiname = ""; [Column("dateiname")] public string Dateiname { get => dateiname; set { if (dateiname != value) { dateiname = value ?? ""; OnPropertyChanged(nameof(Dateiname)); } } }
        /// <summary>
        /// HatDatei is derived from the backing field, not stored. The Dateipfad setter also raises
        /// a change for HatDatei, so a bound indicator updates when a path is set or cleared. A
        /// whitespace-only path such as "  " counts as no file.
        /// </summary>
        [JsonIgnore] public bool HatDatei => !string.IsNullOrWhiteSpace(dateipfad);

        /// <summary>
        /// The creation timestamp defaults to the construction time, as in the document model.
        /// </summary>
        private DateTime erstellt_am = DateTime.Now; [Column("erstellt_am")] public DateTime ErstelltAm { get => erstellt_am; set { if (erstellt_am != value) { erstellt_am = value; OnPropertyChanged(nameof(ErstelltAm)); } } }
    }

    // --- (ehemals 8. Arbeitstage, Überstunden & Urlaub) ---
    [Table("HR_Monatssaldo")]
    public class HrMonatssaldo : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Notification helper for the monthly balance. The computed display properties further
        /// down get no change notifications of their own from these setters.
        /// </summary>
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private int id; [PrimaryKey("id", false)] public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }
        private int firma_id; [Column("firma_id")] public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }
        private int mitarbeiter_id; [Column("mitarbeiter_id")] public int MitarbeiterId { get => mitarbeiter_id; set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(nameof(MitarbeiterId)); } } }
        /// <summary>
        /// MonatName reads Jahr and Monat. If Jahr is not above 0, 2024 is used. If Monat falls
        /// outside 1 to 12, January is used. A default instance therefore shows January 2024, with
        /// the month name in the current culture's language.
        /// </summary>
        private int jahr; [Column("jahr")] public int Jahr { get => jahr; set { if (jahr != value) { jahr = value; OnPropertyChanged(nameof(Jahr)); } } }
        private int monat; [Column("monat")] public int Monat { get => monat; set { if (monat != value) { monat = value; OnPropertyChanged(nameof(Monat)); } } }

        // UI OVERLAY: JOIN-Name für HR Dashboard (nicht in DB)
        [JsonIgnore] public string MitarbeiterName { get; set; } = "";

        /// <summary>
        /// All minute values are doubles, so fractional minutes can be stored. The formatted
        /// properties below drop any seconds.
        /// </summary>
        private double soll_minuten; [Column("soll_minuten")] public double SollMinuten { get => soll_minuten; set { if (soll_minuten != value) { soll_minuten = value; OnPropertyChanged(nameof(SollMinuten)); } } }
        private double ist_minuten; [Column("ist_minuten")] public double IstMinuten { get => ist_minuten; set { if (ist_minuten != value) { ist_minuten = value; OnPropertyChanged(nameof(IstMinuten)); } } }
        /// <summary>
        /// The difference is stored as its own column. Nothing in this class keeps it equal to any
        /// combination of SollMinuten and IstMinuten.
        /// </summary>
        private double differenz_minuten; [Column("differenz_minuten")] public double DifferenzMinuten { get => differenz_minuten; set { if (differenz_minuten != value) { differenz_minuten = value; OnPropertyChanged(nameof(DifferenzMinuten)); } } }
        private double ueberstunden_kumuliert; [Column("ueberstunden_kumuliert")] public double UeberstundenKumuliert { get => ueberstunden_kumuliert; set { if (ueberstunden_kumuliert != value) { ueberstunden_kumuliert = value; OnPropertyChanged(nameof(UeberstundenKumuliert)); } } }
        /// <summary>
        /// UrlaubGenommen, UrlaubRest and Krankheitstage are whole-number counts that are stored
        /// independently; no setter recalculates one from another.
        /// </summary>
        private int urlaub_genommen; [Column("urlaub_genommen")] public int UrlaubGenommen { get => urlaub_genommen; set { if (urlaub_genommen != value) { urlaub_genommen = value; OnPropertyChanged(nameof(UrlaubGenommen)); } } }
        private int urlaub_rest; [Column("urlaub_rest")] public int UrlaubRest { get => urlaub_rest; set { if (urlaub_rest != value) { urlaub_rest = value; OnPropertyChanged(nameof(UrlaubRest)); } } }
        private int krankheitstage; [Column("krankheitstage")] public int Krankheitstage { get => krankheitstage; set { if (krankheitstage != value) { krankheitstage = value; OnPropertyChanged(nameof(Krankheitstage)); } } }
        /// <summary>
        /// Abgeschlossen is only a stored flag. The other setters in this class do not check it
        /// before accepting changes.
        /// </summary>
        private bool abgeschlossen = false; [Column("abgeschlossen")] public bool Abgeschlossen { get => abgeschlossen; set { if (abgeschlossen != value) { abgeschlossen = value; OnPropertyChanged(nameof(Abgeschlossen)); } } }
        private DateTime erstellt_am = DateTime.Now; [Column("erstellt_am")] public DateTime ErstelltAm { get => erstellt_am; set { if (erstellt_am != value) { erstellt_am = value; OnPropertyChanged(nameof(ErstelltAm)); } } }

        // -- UI OVERLAY: Anzeigewerte --
        [JsonIgnore] public string MonatName => new DateTime(Jahr > 0 ? Jahr : 2024, (Monat > 0 && Monat <= 12) ? Monat : 1, 1).ToString("MMMM yyyy");
        /// <summary>
        /// SollFormatiert and IstFormatiert delegate to FormatMinuten, so a negative value shows a
        /// leading minus sign.
        /// </summary>
        [JsonIgnore] public string SollFormatiert => FormatMinuten(SollMinuten);
        [JsonIgnore] public string IstFormatiert => FormatMinuten(IstMinuten);
        /// <summary>
        /// A "+" is added only for values of 0 or more, because FormatMinuten already supplies "-"
        /// for negatives. For example, 90 gives "+01:30", -45 gives "-00:45" and 0 gives "+00:00".
        /// </summary>
        [JsonIgnore] public string DifferenzFormatiert => (DifferenzMinuten >= 0 ? "+" : "") + FormatMinuten(DifferenzMinuten);

        /// <summary>
        /// The TimeSpan is built from the absolute value and the sign is added separately, so the
        /// hour and minute parts are never both negative. Casting TotalHours to int truncates and
        /// keeps totals past a day: 1530 minutes become "25:30". D2 pads to at least two digits, so
        /// 6000 minutes print as "100:00". The seconds of fractional input such as 90.5 are
        /// dropped, giving "01:30".
        /// </summary>
        private static string FormatMinuten(double minuten)
        {
            var ts = TimeSpan.FromMinutes(Math.Abs(minuten));
            string vz = minuten < 0 ? "-" : "";
            return $"{vz}{((int)ts.TotalHours):D2}:{ts.Minutes:D2}";
        }
    }

    // --- Qualifikationen ---
    [Table("HR_MitarbeiterQualifikationen")]
    public class HrMitarbeiterQualifikation : BaseModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Notification helper for the qualification model, following the same pattern as the other
        /// classes.
        /// </summary>
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private int id; [PrimaryKey("id", false)] public int Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }
        private int firma_id; [Column("firma_id")] public int Firma_Id { get => firma_id; set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } } }
        private int mitarbeiter_id; [Column("mitarbeiter_id")] public int MitarbeiterId { get => mitarbeiter_id; set { if (mitarbeiter_id != value) { mitarbeiter_id = value; OnPropertyChanged(nameof(MitarbeiterId)); } } }
        /// <summary>
        /// Kategorie is typed as the HrQualifikationKategorie enum. The setter compares enum values
        /// directly, so only a different member triggers a notification.
        /// </summary>
        private HrQualifikationKategorie kategorie; [Column("kategorie")] public HrQualifikationKategorie Kategorie { get => kategorie; set { if (kategorie != value) { kategorie = value; OnPropertyChanged(nameof(Kategorie)); } } }
        private string titel = ""; [Column("titel")] public string Titel { get => titel; set { if (titel != value) { titel = value; OnPropertyChanged(nameof(Titel)); } } }
        private string untertitel = ""; [Column("untertitel")] public string Untertitel { get => untertitel; set { if (untertitel != value) { untertitel = value; OnPropertyChanged(nameof(Untertitel)); } } }
        /// <summary>
        /// DatumVon and DatumBis are both nullable and set independently. Nothing here requires
        /// DatumVon to be on or before DatumBis.
        /// </summary>
        private DateTime? datum_von; [Column("datum_von")] public DateTime? DatumVon { get => datum_von; set { if (datum_von != value) { datum_von = value; OnPropertyChanged(nameof(DatumVon)); } } }
        private DateTime? datum_bis; [Column("datum_bis")] public DateTime? DatumBis { get => datum_bis; set { if (datum_bis != value) { datum_bis = value; OnPropertyChanged(nameof(DatumBis)); } } }
        private string status = ""; [Column("status")] public string Status { get => status; set { if (status != value) { status = value; OnPropertyChanged(nameof(Status)); } } }
        /// <summary>
        /// The nullable bool has three states: true, false, and null for not yet assessed. Changing
        /// between any two of them raises a notification.
        /// </summary>
        private bool? ist_erfuellt; [Column("ist_erfuellt")] public bool? IstErfuellt { get => ist_erfuellt; set { if (ist_erfuellt != value) { ist_erfuellt = value; OnPropertyChanged(nameof(IstErfuellt)); } } }
        /// <summary>
        /// This Dateipfad has no derived HatDatei flag and no null coercion, unlike the property
        /// model above.
        /// </summary>
        private string dateipfad = ""; [Column("dateipfad")] public string Dateipfad { get => dateipfad; set { if (dateipfad != value) { dateipfad = value; OnPropertyChanged(nameof(Dateipfad)); } } }
        private string bemerkung = ""; [Column("bemerkung")] public string Bemerkung { get => bemerkung; set { if (bemerkung != value) { bemerkung = value; OnPropertyChanged(nameof(Bemerkung)); } } }
        /// <summary>
        /// The creation timestamp defaults to the construction time in local time, as in the other
        /// models.
        /// </summary>
        private DateTime erstellt_am = DateTime.Now; [Column("erstellt_am")] public DateTime ErstelltAm { get => erstellt_am; set { if (erstellt_am != value) { erstellt_am = value; OnPropertyChanged(nameof(ErstelltAm)); } } }
    }
}
