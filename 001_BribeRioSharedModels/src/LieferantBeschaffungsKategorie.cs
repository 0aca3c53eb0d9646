/*
 * Maps one row of LieferantBeschaffungsKategorien, which ties a keyword to a main category and a
 * subcategory for a supplier within a firm and profile. The same file holds the plain result
 * classes for category suggestions. Each mapped setter writes its backing field and raises
 * PropertyChanged, so bound views refresh. The origin and confidence columns are stored as
 * integers and also exposed as enum views and display labels, all excluded from JSON; their
 * setters announce those derived names too. KiKategorieVorschlag turns its free-text confidence
 * into the same KiConfidence enum that the row stores as an integer.
 */
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// The Table attribute names the database table, and each Column attribute below names the
    /// column its property is written to and read from.
    /// </summary>
    [Supabase.Postgrest.Attributes.Table("LieferantBeschaffungsKategorien")]
    public class LieferantBeschaffungsKategorie : Supabase.Postgrest.Models.BaseModel,
        INotifyPropertyChanged
    {
        private int _id;
        private int _firmaId;
        private int _profilId;
        private int _lieferantId;
        private string _hauptkategorie = "";
        private string _unterkategorie = "";
        private string _keyword = "";
        private bool _istNegativ = false;
        private int _datenherkunft = 0;
        private int _kiConfidence = 0;
        private bool _istBestaetigt = false;
        /// <summary>
        /// New rows start at 50, and the setter enforces no range.
        /// </summary>
        private int _gewichtung = 50;
        private DateTime _erstelltAm;
        private string _erstelltVon = "";

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// The false argument keeps Id out of inserted values, so the database supplies it.
        /// </summary>
        [PrimaryKey("Id", false)]
        public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }

        [Column("firma_id")]
        public int FirmaId { get => _firmaId; set { _firmaId = value; OnPropertyChanged(nameof(FirmaId)); } }

        [Column("ProfilId")]
        public int ProfilId { get => _profilId; set { _profilId = value; OnPropertyChanged(nameof(ProfilId)); } }

        [Column("LieferantId")]
        public int LieferantId { get => _lieferantId; set { _lieferantId = value; OnPropertyChanged(nameof(LieferantId)); } }

        [Column("Hauptkategorie")]
        public string Hauptkategorie { get => _hauptkategorie; set { _hauptkategorie = value; OnPropertyChanged(nameof(Hauptkategorie)); } }

        [Column("Unterkategorie")]
        public string Unterkategorie { get => _unterkategorie; set { _unterkategorie = value; OnPropertyChanged(nameof(Unterkategorie)); } }

        [Column("Keyword")]
        public string Keyword { get => _keyword; set { _keyword = value; OnPropertyChanged(nameof(Keyword)); } }

        /// <summary>
        /// This also raises TypAnzeige, because that label is computed from this flag and has no
        /// setter of its own.
        /// </summary>
        [Column("IstNegativ")]
        public bool IstNegativ { get => _istNegativ; set { _istNegativ = value; OnPropertyChanged(nameof(IstNegativ)); OnPropertyChanged(nameof(TypAnzeige)); } }

        /// <summary>
        /// The column holds the raw integer. Setting the Datenherkunft enum view also ends up here,
        /// so both names and HerkunftAnzeige always refresh together.
        /// </summary>
        [Column("Datenherkunft")]
        public int DatenherkunftValue { get => _datenherkunft; set { _datenherkunft = value; OnPropertyChanged(nameof(DatenherkunftValue)); OnPropertyChanged(nameof(Datenherkunft)); OnPropertyChanged(nameof(HerkunftAnzeige)); } }
        /// <summary>
        /// The cast is unchecked, so an integer that matches no enum member still passes through
        /// and shows as "?" in HerkunftAnzeige.
        /// </summary>
        [JsonIgnore] public BeschaffungsDatenherkunft Datenherkunft { get => (BeschaffungsDatenherkunft)_datenherkunft; set => DatenherkunftValue = (int)value; }

        [Column("KiConfidence")]
        public int KiConfidenceValue { get => _kiConfidence; set { _kiConfidence = value; OnPropertyChanged(nameof(KiConfidenceValue)); OnPropertyChanged(nameof(KiConfidenceEnum)); OnPropertyChanged(nameof(ConfidenceAnzeige)); } }
        /// <summary>
        /// The cast is unchecked, as with Datenherkunft; an integer that matches no named member
        /// makes ConfidenceAnzeige return an empty string.
        /// </summary>
        [JsonIgnore] public KiConfidence KiConfidenceEnum { get => (KiConfidence)_kiConfidence; set => KiConfidenceValue = (int)value; }

        [Column("IstBestaetigt")]
        public bool IstBestaetigt { get => _istBestaetigt; set { _istBestaetigt = value; OnPropertyChanged(nameof(IstBestaetigt)); } }

        [Column("Gewichtung")]
        public int Gewichtung { get => _gewichtung; set { _gewichtung = value; OnPropertyChanged(nameof(Gewichtung)); } }

        [Column("ErstelltAm")]
        public DateTime ErstelltAm { get => _erstelltAm; set { _erstelltAm = value; OnPropertyChanged(nameof(ErstelltAm)); } }

        [Column("ErstelltVon")]
        public string ErstelltVon { get => _erstelltVon; set { _erstelltVon = value; OnPropertyChanged(nameof(ErstelltVon)); } }

        [JsonIgnore] public string TypAnzeige => IstNegativ ? "❌ Negativ" : "✅ Positiv";
        [JsonIgnore] public string HerkunftAnzeige => Datenherkunft switch
        {
            BeschaffungsDatenherkunft.Manuell => "✋ Manuell",
            BeschaffungsDatenherkunft.KiWebsite => "🤖 KI (Website)",
            BeschaffungsDatenherkunft.ExcelCsvImport => "📄 Excel/CSV",
            BeschaffungsDatenherkunft.Gemischt => "🔀 Gemischt",
            _ => "?"
        };
        [JsonIgnore] public string ConfidenceAnzeige => KiConfidenceEnum switch
        {
            KiConfidence.SicherErkannt => "🟢 Sicher",
            KiConfidence.Wahrscheinlich => "🟡 Wahrscheinlich",
            KiConfidence.Unsicher => "🔴 Unsicher",
            _ => ""
        };
    }

    /// <summary>
    /// Plain holder with no table mapping or change notification: a summary text plus a list of
    /// suggestions, empty by default rather than null.
    /// </summary>
    public class KiAnalyseErgebnis
    {
        public string Zusammenfassung { get; set; } = "";
        public List<KiKategorieVorschlag> Vorschlaege { get; set; } = new();
    }

    public class KiKategorieVorschlag
    {
        public string Hauptkategorie { get; set; } = "";
        public string Unterkategorie { get; set; } = "";
        /// <summary>
        /// One suggestion carries many keywords and negative keywords as lists, whereas each
        /// LieferantBeschaffungsKategorie row stores one Keyword plus an IstNegativ flag.
        /// </summary>
        public List<string> Keywords { get; set; } = new();
        public List<string> NegativKeywords { get; set; } = new();
        public string Confidence { get; set; } = "Unsicher";
        /// <summary>
        /// The text is compared after invariant lowercasing, so "Sicher" and "SICHER ERKANNT" both
        /// give SicherErkannt. Null, any other text and text with surrounding spaces fall to
        /// Unsicher; for example, " wahrscheinlich" with a leading space gives Unsicher.
        /// </summary>
        public KiConfidence ConfidenceEnum => Confidence?.ToLowerInvariant() switch
        {
            "sicher" or "sicher erkannt" => KiConfidence.SicherErkannt,
            "wahrscheinlich" => KiConfidence.Wahrscheinlich,
            _ => KiConfidence.Unsicher
        };
    }
}
