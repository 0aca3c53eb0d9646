/*
 * Maps one row of the MV_Maschinen table onto a bindable object. Postgrest attributes tie each
 * stored property to a column, and every setter raises PropertyChanged only when the value
 * actually changes. Some properties have no Column attribute and are marked JsonIgnore, so they
 * are left out of the serialized row and only carry display values: category and customer names,
 * open faults and next maintenance. Derived read-only members (ListenAnzeige, VerwendungAnzeige,
 * BesetzungSchichtIdListe, IstKundenmaschine, IstArbeitsplatz) are computed on each read. For that
 * reason the setters of their source properties also announce the derived names, which keeps bound
 * views current.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using BribeRio.SharedModels.Attributes;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Table binds this model to MV_Maschinen, and BaseModel is the Postgrest base type the client
    /// expects for table models.
    /// </summary>
    [Table("MV_Maschinen")]
    public class Maschine : BaseModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Every setter below raises this after a real change, and views bound through
        /// INotifyPropertyChanged refresh from it.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
       
        /// <summary>
        /// The null-conditional call lets setters run when nothing is subscribed, for instance
        /// while a freshly created instance is being filled.
        /// </summary>
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // --- Identifikation ---
        private int id;
        /// <summary>
        /// The false flag keeps id out of insert payloads, so a new Maschine left at Id 0 gets its
        /// key from the database instead of sending 0.
        /// </summary>
        [PrimaryKey("id", false)]
        public int Id
        {
            get => id;
            // The equality guard is the pattern for every setter here: assigning the same value
            // raises no event, which avoids redundant refreshes and feedback loops with two-way
            // bindings.
            set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } }
        }

        private int firma_id;
        /// <summary>
        /// Firma_Id and User_Id are non-nullable, so a new instance starts with 0 and Guid.Empty
        /// until they are set.
        /// </summary>
        [Column("firma_id")]
        public int Firma_Id
        {
            get => firma_id;
            set { if (firma_id != value) { firma_id = value; OnPropertyChanged(nameof(Firma_Id)); } }
        }

        private Guid user_id;
        [Column("user_id")]
        public Guid User_Id
        {
            get => user_id;
            set { if (user_id != value) { user_id = value; OnPropertyChanged(nameof(User_Id)); } }
        }

        private string maschinenName = "";
        /// <summary>
        /// MaschinenName feeds ListenAnzeige, which is why its setter raises a second notification.
        /// </summary>
        [Column("maschinen_name")]
        public string MaschinenName
        {
            get => maschinenName;
            set { if (maschinenName != value) { maschinenName = value; OnPropertyChanged(nameof(MaschinenName)); OnPropertyChanged(nameof(ListenAnzeige)); } }
        }

        private string interneId = "";
        [Column("interne_id")]
        public string InterneId
        {
            get => interneId;
            set { if (interneId != value) { interneId = value; OnPropertyChanged(nameof(InterneId)); } }
        }

        // --- Kategorisierung ---
        private int? kategorieId;
        /// <summary>
        /// Nullable, so null means no category is assigned, which is distinct from an id of 0.
        /// </summary>
        [Column("kategorie_id")]
        public int? KategorieId
        {
            get => kategorieId;
            set { if (kategorieId != value) { kategorieId = value; OnPropertyChanged(nameof(KategorieId)); } }
        }

        [JsonIgnore]
        private string kategorieName = "";
        /// <summary>
        /// KategorieName has no Column attribute and is excluded from JSON, so it is not part of
        /// the table row and stays empty unless assigned separately.
        /// </summary>
        [JsonIgnore]
        public string KategorieName
        {
            get => kategorieName;
            set { if (kategorieName != value) { kategorieName = value; OnPropertyChanged(nameof(KategorieName)); } }
        }

        // --- Verknüpfung ---
        private int? kundeId;
        /// <summary>
        /// Nullable customer link, which stays null for a machine with no customer.
        /// </summary>
        [Column("kunde_id")]
        public int? Kunde_Id
        {
            get => kundeId;
            set { if (kundeId != value) { kundeId = value; OnPropertyChanged(nameof(Kunde_Id)); } }
        }

        [JsonIgnore]
        private string kundeName = "";
        /// <summary>
        /// Like KategorieName, this is display-only. Changing it also raises ListenAnzeige because
        /// the list text appends it.
        /// </summary>
        [JsonIgnore]
        public string KundeName
        {
            get => kundeName;
            set { if (kundeName != value) { kundeName = value; OnPropertyChanged(nameof(KundeName)); OnPropertyChanged(nameof(ListenAnzeige)); } }
        } // für Anzeige in Listen und Details

        /// <summary>Für Listen: „Maschinenname — Kundenname“.</summary>
        [JsonIgnore]
        public string ListenAnzeige
        {
            // The value is computed on every read from the two names and has no field. It
            // therefore relies on the setters of MaschinenName and KundeName to announce changes.
            get
            {
                // Example: MaschinenName "Presse" with KundeName "Werk A" gives "Presse — Werk A".
                // A KundeName that is empty or only spaces gives just "Presse".
                if (!string.IsNullOrWhiteSpace(KundeName))
                    return $"{MaschinenName} — {KundeName}";
                return MaschinenName;
            }
        }

        // --- Gerätedaten ---
        private string hersteller = "";
        [Column("hersteller")]
        public string Hersteller
        {
            get => hersteller;
            set { if (hersteller != value) { hersteller = value; OnPropertyChanged(nameof(Hersteller)); } }
        }

        private string modell = "";
        [Column("modell")]
        public string Modell
        {
            get => modell;
            set { if (modell != value) { modell = value; OnPropertyChanged(nameof(Modell)); } }
        }

        private string seriennummer = "";
        [Column("seriennummer")]
        public string Seriennummer
        {
            get => seriennummer;
            set { if (seriennummer != value) { seriennummer = value; OnPropertyChanged(nameof(Seriennummer)); } }
        }

        private int? baujahr;
        /// <summary>
        /// Baujahr, Kaufdatum and Inbetriebnahmedatum are nullable, so an unknown value stays null
        /// instead of year 0 or DateTime.MinValue.
        /// </summary>
        [Column("baujahr")]
        public int? Baujahr
        {
            get => baujahr;
            set { if (baujahr != value) { baujahr = value; OnPropertyChanged(nameof(Baujahr)); } }
        }

        private DateTime? kaufdatum;
        [Column("kaufdatum")]
        public DateTime? Kaufdatum
        {
            get => kaufdatum;
            set { if (kaufdatum != value) { kaufdatum = value; OnPropertyChanged(nameof(Kaufdatum)); } }
        }

        private DateTime? inbetriebnahmedatum;
        [Column("inbetriebnahmedatum")]
        public DateTime? Inbetriebnahmedatum
        {
            get => inbetriebnahmedatum;
            set { if (inbetriebnahmedatum != value) { inbetriebnahmedatum = value; OnPropertyChanged(nameof(Inbetriebnahmedatum)); } }
        }

        // --- Standort & Organisation ---
        private string standort = "";
        [Column("standort")]
        public string Standort
        {
            get => standort;
            set { if (standort != value) { standort = value; OnPropertyChanged(nameof(Standort)); } }
        }

        private bool standortGenau;
        /// <summary>
        /// StandortGenau is a plain flag stored beside the free-text Standort and the split address
        /// fields below. Nothing in this class links or validates these fields against each other.
        /// </summary>
        [Column("standort_genau")]
        public bool StandortGenau
        {
            get => standortGenau;
            set { if (standortGenau != value) { standortGenau = value; OnPropertyChanged(nameof(StandortGenau)); } }
        }

        private string standortStrasse = "";
        [Column("standort_strasse")]
        public string StandortStrasse
        {
            get => standortStrasse;
            set { if (standortStrasse != value) { standortStrasse = value; OnPropertyChanged(nameof(StandortStrasse)); } }
        }

        private string standortHausnummer = "";
        [Column("standort_hausnummer")]
        public string StandortHausnummer
        {
            get => standortHausnummer;
            set { if (standortHausnummer != value) { standortHausnummer = value; OnPropertyChanged(nameof(StandortHausnummer)); } }
        }

        private string standortPlz = "";
        [Column("standort_plz")]
        public string StandortPlz
        {
            get => standortPlz;
            set { if (standortPlz != value) { standortPlz = value; OnPropertyChanged(nameof(StandortPlz)); } }
        }

        private string standortOrt = "";
        [Column("standort_ort")]
        public string StandortOrt
        {
            get => standortOrt;
            set { if (standortOrt != value) { standortOrt = value; OnPropertyChanged(nameof(StandortOrt)); } }
        }

        private string standortLand = "";
        [Column("standort_land")]
        public string StandortLand
        {
            get => standortLand;
            set { if (standortLand != value) { standortLand = value; OnPropertyChanged(nameof(StandortLand)); } }
        }

        private string bereich = "";
        [Column("bereich")]
        public string Bereich
        {
            get => bereich;
            set { if (bereich != value) { bereich = value; OnPropertyChanged(nameof(Bereich)); } }
        }

        private string verantwortlicherName = "";
        [Column("verantwortlicher_name")]
        public string VerantwortlicherName
        {
            get => verantwortlicherName;
            set { if (verantwortlicherName != value) { verantwortlicherName = value; OnPropertyChanged(nameof(VerantwortlicherName)); } }
        }

        private int? verantwortlicherId;
        /// <summary>
        /// VerantwortlicherId is nullable and kept beside VerantwortlicherName. Each is updated on
        /// its own, so keeping the two consistent is up to the caller.
        /// </summary>
        [Column("verantwortlicher_id")]
        public int? VerantwortlicherId
        {
            get => verantwortlicherId;
            set { if (verantwortlicherId != value) { verantwortlicherId = value; OnPropertyChanged(nameof(VerantwortlicherId)); } }
        }

        // --- Status & Kritikalität ---
        private MaschineStatus status = MaschineStatus.InBetrieb;
        /// <summary>
        /// New instances default to InBetrieb here and to Mittel criticality below, so an unset
        /// object still holds a defined enum value.
        /// </summary>
        [Column("status")]
        public MaschineStatus Status
        {
            get => status;
            set { if (status != value) { status = value; OnPropertyChanged(nameof(Status)); } }
        }

        private MaschineKritikalitaet kritikalitaet = MaschineKritikalitaet.Mittel;
        [Column("kritikalitaet")]
        public MaschineKritikalitaet Kritikalitaet
        {
            get => kritikalitaet;
            set { if (kritikalitaet != value) { kritikalitaet = value; OnPropertyChanged(nameof(Kritikalitaet)); } }
        }

        // --- Finanzen & Historie ---
        private decimal anschaffungspreis;
        /// <summary>
        /// SqlDecimal carries precision 18 and scale 2 for the purchase price. This setter does not
        /// round the C# decimal itself.
        /// </summary>
        [Column("anschaffungspreis")]
        [SqlDecimal(18, 2)]
        public decimal Anschaffungspreis
        {
            get => anschaffungspreis;
            set { if (anschaffungspreis != value) { anschaffungspreis = value; OnPropertyChanged(nameof(Anschaffungspreis)); } }
        }

        private decimal betriebsstunden;
        /// <summary>
        /// Operating hours carry scale 3, i.e. three decimal places, and are also not rounded by
        /// the setter.
        /// </summary>
        [Column("betriebsstunden")]
        [SqlDecimal(18, 3)]
        public decimal Betriebsstunden
        {
            get => betriebsstunden;
            set { if (betriebsstunden != value) { betriebsstunden = value; OnPropertyChanged(nameof(Betriebsstunden)); } }
        }

        private string notizen = "";
        [Column("notizen")]
        public string Notizen
        {
            get => notizen;
            set { if (notizen != value) { notizen = value; OnPropertyChanged(nameof(Notizen)); } }
        }

        // --- Bild & Technik ---
        private string hauptbildPfad = "";
        /// <summary>
        /// HauptbildPfad, Lieferant, Garantieende, Wartungsfirma and QrCode are stored exactly as
        /// assigned. They default to an empty string or a null date.
        /// </summary>
        [Column("hauptbild_pfad")]
        public string HauptbildPfad
        {
            get => hauptbildPfad;
            set { if (hauptbildPfad != value) { hauptbildPfad = value; OnPropertyChanged(nameof(HauptbildPfad)); } }
        }

        private string lieferant = "";
        [Column("lieferant")]
        public string Lieferant
        {
            get => lieferant;
            set { if (lieferant != value) { lieferant = value; OnPropertyChanged(nameof(Lieferant)); } }
        }

        private DateTime? garantieende;
        [Column("garantieende")]
        public DateTime? Garantieende
        {
            get => garantieende;
            set { if (garantieende != value) { garantieende = value; OnPropertyChanged(nameof(Garantieende)); } }
        }

        private string wartungsfirma = "";
        [Column("wartungsfirma")]
        public string Wartungsfirma
        {
            get => wartungsfirma;
            set { if (wartungsfirma != value) { wartungsfirma = value; OnPropertyChanged(nameof(Wartungsfirma)); } }
        }

        private string qrCode = "";
        [Column("qr_code")]
        public string QrCode
        {
            get => qrCode;
            set { if (qrCode != value) { qrCode = value; OnPropertyChanged(nameof(QrCode)); } }
        }

        /// <summary>
        /// The default is Eigengebrauch, and the setter notifies the three derived members that
        /// read Verwendung.
        /// </summary>
        private MaschineVerwendung verwendung = MaschineVerwendung.Eigengebrauch;
        /// <summary>
        /// `MV_Maschinen.verwendung` smallint: 0 Eigengebrauch, 1 Kundenmaschine, 2 Arbeitsplatz, 3 Sonstiges.
        /// Bei 3 (<see cref="MaschineVerwendung.Sonstiges"/>): Freitext in <see cref="VerwendungNotiz"/> DB `verwendung_notiz`.
        /// </summary>
        [Column("verwendung")]
        public MaschineVerwendung Verwendung
        {
            get => verwendung;
            set
            {
                if (verwendung != value)
                {
                    verwendung = value;
                    // These four notifications belong together: VerwendungAnzeige,
                    // IstKundenmaschine and IstArbeitsplatz have no fields, so bindings re-read
                    // them only when they are announced.
                    OnPropertyChanged(nameof(Verwendung));
                    OnPropertyChanged(nameof(VerwendungAnzeige));
                    OnPropertyChanged(nameof(IstKundenmaschine));
                    OnPropertyChanged(nameof(IstArbeitsplatz));
                }
            }
        }

        /// <summary>
        /// The note feeds VerwendungAnzeige, so its setter announces that name as well.
        /// </summary>
        private string verwendungNotiz = "";
        /// <summary>DB: `MV_Maschinen.verwendung_notiz` — freie Anmerkung zur Verwendung, besonders bei <see cref="MaschineVerwendung.Sonstiges"/>.</summary>
        [Column("verwendung_notiz")]
        public string VerwendungNotiz
        {
            get => verwendungNotiz;
            set
            {
                if (verwendungNotiz != value)
                {
                    verwendungNotiz = value;
                    OnPropertyChanged(nameof(VerwendungNotiz));
                    // VerwendungAnzeige maps Kundenmaschine to "Kundenobjekt", Arbeitsplatz to
                    // "Arbeitsplatz", and Sonstiges to this note, or to "Sonstiges" when the note
                    // is blank. Every other value becomes "Eigengebrauch". The note only shows for
                    // Sonstiges, yet this event is raised on any change.
                    OnPropertyChanged(nameof(VerwendungAnzeige));
                }
            }
        }

        /// <summary>
        /// Holds the raw comma-separated id text as stored in the column, and
        /// BesetzungSchichtIdListe is its parsed view.
        /// </summary>
        private string besetzungSchichtIds = "";
        /// <summary>DB: `MV_Maschinen.besetzung_schicht_ids` — kommagetrennte `MV_Schichten.id`.</summary>
        [Column("besetzung_schicht_ids")]
        public string BesetzungSchichtIds
        {
            get => besetzungSchichtIds;
            set
            {
                if (besetzungSchichtIds != value)
                {
                    // A null assignment is stored as an empty string, which keeps the field
                    // non-null for the parser below.
                    besetzungSchichtIds = value ?? "";
                    OnPropertyChanged(nameof(BesetzungSchichtIds));
                    // The parsed list is rebuilt on each read, so this notification is what tells
                    // bindings that it changed.
                    OnPropertyChanged(nameof(BesetzungSchichtIdListe));
                }
            }
        }

        [JsonIgnore]
        public IReadOnlyList<int> BesetzungSchichtIdListe
        {
            get
            {
                // Null, empty or whitespace-only text returns the shared empty array without
                // parsing.
                if (string.IsNullOrWhiteSpace(besetzungSchichtIds))
                    return Array.Empty<int>();
                // Example: "3, 7,,x,7,-2,0" splits and trims to 3, 7, x, 7, -2, 0. The x fails to
                // parse and becomes 0, the >0 filter then drops 0 and -2, and Distinct leaves [3,
                // 7] in first-seen order. A new array is built on every read.
                return besetzungSchichtIds
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s => int.TryParse(s, out var n) ? n : 0)
                    .Where(n => n > 0)
                    .Distinct()
                    .ToArray();
            }
        }

        // --- Helper & Metadaten ---
        [JsonIgnore]
        public bool IstKundenmaschine
        {
            // Assigning true switches Verwendung to Kundenmaschine and so fires its notifications.
            // Assigning false does nothing, so unticking a bound box keeps the previous Verwendung
            // until another value is chosen.
            get => Verwendung == MaschineVerwendung.Kundenmaschine;
            set
            {
                if (value)
                    Verwendung = MaschineVerwendung.Kundenmaschine;
            }
        }

        [JsonIgnore]
        public bool IstArbeitsplatz
        {
            // This setter is one-way like IstKundenmaschine: true selects Arbeitsplatz and false
            // is ignored. Because both flags read the same Verwendung, setting one true makes the
            // other read false.
            get => Verwendung == MaschineVerwendung.Arbeitsplatz;
            set
            {
                if (value)
                    Verwendung = MaschineVerwendung.Arbeitsplatz;
            }
        }

        /// <summary>
        /// ErstelltAm and GeaendertAm start at the local time when the object is constructed, and
        /// they keep that value until assigned.
        /// </summary>
        private DateTime erstelltAm = DateTime.Now;
        [Column("erstellt_am")]
        public DateTime ErstelltAm
        {
            get => erstelltAm;
            set { if (erstelltAm != value) { erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } }
        }

        private DateTime geaendertAm = DateTime.Now;
        [Column("geaendert_am")]
        public DateTime GeaendertAm
        {
            get => geaendertAm;
            set { if (geaendertAm != value) { geaendertAm = value; OnPropertyChanged(nameof(GeaendertAm)); } }
        }

        // Calculated Properties
        [JsonIgnore]
        private int offeneStoerungen = 0;
        /// <summary>
        /// OffeneStoerungen and NaechsteWartung are figures with no Column attribute, and
        /// JsonIgnore keeps them out of the serialized row. They default to 0 and null.
        /// </summary>
        [JsonIgnore]
        public int OffeneStoerungen
        {
            get => offeneStoerungen;
            set { if (offeneStoerungen != value) { offeneStoerungen = value; OnPropertyChanged(nameof(OffeneStoerungen)); } }
        }

        [JsonIgnore]
        private DateTime? naechsteWartung;
        [JsonIgnore]
        public DateTime? NaechsteWartung
        {
            get => naechsteWartung;
            // Setting NaechsteWartung notifies only itself, because no other member here reads it.
            set { if (naechsteWartung != value) { naechsteWartung = value; OnPropertyChanged(nameof(NaechsteWartung)); } }
        }

        /// <summary>Kurztext für Listen/Filter (kein Datenbankfeld).</summary>
        [JsonIgnore]
        public string VerwendungAnzeige =>
            Verwendung switch
            {
                MaschineVerwendung.Kundenmaschine => "Kundenobjekt",
                MaschineVerwendung.Arbeitsplatz => "Arbeitsplatz",
                MaschineVerwendung.Sonstiges => string.IsNullOrWhiteSpace(VerwendungNotiz)
                    ? "Sonstiges"
                    : VerwendungNotiz,
                _ => "Eigengebrauch"
            };
    }
}
