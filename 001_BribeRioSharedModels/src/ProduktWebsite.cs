/*
 * Maps one row of the "Produkte" table for the Supabase Postgrest client and serves as a bindable
 * object, raising PropertyChanged whenever a column value actually changes. Every column setter
 * goes through SetField, which stores the value and notifies for that property. Changes to the
 * fifteen SEO text columns also refresh all the derived SEO flags and status texts, and changes to
 * Beschreibung refresh its preview. The JsonIgnore properties are computed views. The Web* ones
 * turn nullable columns into the plain values IWebKatalogProdukt expects, and the Seo* ones report
 * which language's SEO texts are filled in. JsonIgnore keeps all of these out of the Newtonsoft
 * JSON that is sent to the table.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels.Attributes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Table and Column attributes bind the class and its properties to database names, so a
    /// property name may differ from its column: firmaId maps to firma_id, and IsActive maps to
    /// isActive.
    /// </summary>
    [Table("Produkte")]
    public class ProduktWebsite : BaseModel, INotifyPropertyChanged, IWebKatalogProdukt
    {
        /// <summary>
        /// Backing fields are written only through SetField in the setters below; assigning one
        /// directly stores the value without raising PropertyChanged or any dependent SEO or
        /// preview notifications.
        /// </summary>
        private int _id;
        private DateTime? _created_at;
        private long _firmaId;
        private Guid? _user_id;
        private long? _kategorieId;
        private string _ImportFunction;
        private DateTime? _Erstelldatum;
        private DateTime? _Aenderungsdatum;
        private DateTime? _ImportDate;
        private string _Beschreibung;
        private string _BeschreibungDE;
        private string _BeschreibungEN;
        private string _BeschreibungPL;
        private short? _Rabatt;
        private string _Einheit;
        private string _ArtikelNr;
        private string _Bezeichnung;
        private string _BezeichnungDE;
        private string _BezeichnungEN;
        private string _BezeichnungPL;
        private string _VariationDetails;
        private string _CustomLabel;
        private string _Format;
        private string _Currency;
        private decimal? _StartPrice;
        private decimal? _BuyItNowPrice;
        private decimal? _ReservePrice;
        private int? _SoldQuantity;
        private int? _Views;
        private int? _Watchers;
        private int? _Bids;
        private decimal? _ShippingCosts;
        private int? _QuantityAvailable;
        private decimal? _EinkaufspreisNetto;
        private decimal? _VerkaufspreisNetto;
        private decimal? _UmsatzsteuerProzent;
        private decimal? _EinkaufspreisBrutto;
        private decimal? _VerkaufspreisBrutto;
        private long? _Meldebestand;
        private decimal? _preis_mit_marge;
        private long? _Anzahl;
        private DateTime? _StartDate;
        private DateTime? _EndDate;
        private string _Zustand;
        private string _EbayProductid;
        private string _AnmerkungWaren;
        private string _ViewItemUrl;
        private string _ViewItemUrlNaturalSearch;
        private DateTime? _ListingStartTime;
        private DateTime? _ListingEndTime;
        private bool? _EbayVorlageExists;
        /// <summary>
        /// Holds the raw JSON of the image column; GetFirstImageUrl accepts either an array of
        /// strings or a single string here.
        /// </summary>
        private JToken _ProduktImages;
        private string _seotitleDE;
        private string _seotitleEN;
        private string _seotitlePL;
        private string _seokeywordsDE;
        private string _seokeywordsEN;
        private string _seokeywordsPL;
        private string _seodescriptionDE;
        private string _seodescriptionEN;
        private string _seodescriptionPL;
        private string _seoFullBeschreibungDE;
        private string _seoFullBeschreibungEN;
        private string _seoFullBeschreibungPL;
        private string _seourlDE;
        private string _seourlEN;
        private string _seourlPL;
        private string _Hersteller;
        private string _HerstellerNummer;
        private string _EAN;
        private string _Location;
        private string _Country;
        private string _Postalcode;
        private string _EbaySite;
        private string _Barcode;
        private string _InterneBemerkung;
        /// <summary>
        /// Backs IsActive; the setter's CallerMemberName passes "IsActive", not the field or column
        /// name, to SetField.
        /// </summary>
        private bool isActive;

        /// <summary>
        /// Stays null until a listener subscribes, which is why OnPropertyChanged uses the
        /// null-conditional invoke.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When called from a property setter without an argument, the compiler fills propertyName
        /// with that property's name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the new value equals the stored one; otherwise it
        /// stores the value, notifies, and returns true. For example, setting Rabatt from 5 to 5
        /// raises no event, while setting it from null to 5 raises one.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Static object.Equals treats null on both sides as equal, so assigning null to a
            // column that is already null raises no event.
            if (Equals(field, value)) return false;
            field = value;
            // The property's own notification is raised before the dependent ones, so a listener
            // that handles both sees the new stored value first.
            OnPropertyChanged(propertyName);
            // These strings must match the SEO property names exactly, because propertyName comes
            // from CallerMemberName; a renamed SEO property would stop refreshing the derived
            // status properties.
            if (propertyName == "seotitleDE" || propertyName == "seokeywordsDE" || propertyName == "seodescriptionDE" || propertyName == "seourlDE" || propertyName == "seoFullBeschreibungDE"
                || propertyName == "seotitleEN" || propertyName == "seokeywordsEN" || propertyName == "seodescriptionEN" || propertyName == "seourlEN" || propertyName == "seoFullBeschreibungEN"
                || propertyName == "seotitlePL" || propertyName == "seokeywordsPL" || propertyName == "seodescriptionPL" || propertyName == "seourlPL" || propertyName == "seoFullBeschreibungPL")
            {
                // All thirteen derived SEO properties are raised for a change in any language. For
                // example, changing seotitleEN also raises SeoTitleOk, although that flag reads
                // only seotitleDE.
                OnPropertyChanged(nameof(SeoTitleOk));
                OnPropertyChanged(nameof(SeoKeywordsOk));
                OnPropertyChanged(nameof(SeoDescriptionOk));
                OnPropertyChanged(nameof(SeoUrlOk));
                OnPropertyChanged(nameof(SeoFullBeschreibungOk));
                OnPropertyChanged(nameof(SeoAllOk));
                OnPropertyChanged(nameof(SeoStatusText));
                OnPropertyChanged(nameof(SeoAllOkDE));
                OnPropertyChanged(nameof(SeoAllOkEN));
                OnPropertyChanged(nameof(SeoAllOkPL));
                OnPropertyChanged(nameof(SeoStatusTextDE));
                OnPropertyChanged(nameof(SeoStatusTextEN));
                OnPropertyChanged(nameof(SeoStatusTextPL));
            }
            // Only Beschreibung drives the preview; changes to BeschreibungDE, BeschreibungEN or
            // BeschreibungPL do not raise BeschreibungPreview.
            if (propertyName == "Beschreibung")
            {
                OnPropertyChanged(nameof(BeschreibungPreview));
            }
            return true;
        }

        /// <summary>
        /// In Postgrest the false argument marks the key as not inserted, so id is left out of
        /// insert payloads and the database supplies it.
        /// </summary>
        [PrimaryKey("id", false)]
        public int id { get => _id; set => SetField(ref _id, value); }

        [Column("created_at")]
        public DateTime? created_at { get => _created_at; set => SetField(ref _created_at, value); }

        /// <summary>
        /// Non-nullable, so a new instance holds 0 here until a firm id is assigned.
        /// </summary>
        [Column("firma_id")]
        public long firmaId { get => _firmaId; set => SetField(ref _firmaId, value); }

        [Column("user_id")]
        public Guid? user_id { get => _user_id; set => SetField(ref _user_id, value); }

        [Column("kategorieId")]
        public long? kategorieId { get => _kategorieId; set => SetField(ref _kategorieId, value); }

        [Column("ImportFunction")]
        public string ImportFunction { get => _ImportFunction; set => SetField(ref _ImportFunction, value); }

        [Column("Erstelldatum")]
        public DateTime? Erstelldatum { get => _Erstelldatum; set => SetField(ref _Erstelldatum, value); }

        [Column("Aenderungsdatum")]
        public DateTime? Aenderungsdatum { get => _Aenderungsdatum; set => SetField(ref _Aenderungsdatum, value); }

        [Column("ImportDate")]
        public DateTime? ImportDate { get => _ImportDate; set => SetField(ref _ImportDate, value); }

        [Column("Beschreibung")]
        public string Beschreibung { get => _Beschreibung; set => SetField(ref _Beschreibung, value); }

        [Column("BeschreibungDE")]
        public string BeschreibungDE { get => _BeschreibungDE; set => SetField(ref _BeschreibungDE, value); }

        [Column("BeschreibungEN")]
        public string BeschreibungEN { get => _BeschreibungEN; set => SetField(ref _BeschreibungEN, value); }

        [Column("BeschreibungPL")]
        public string BeschreibungPL { get => _BeschreibungPL; set => SetField(ref _BeschreibungPL, value); }

        [Column("Rabatt")]
        public short? Rabatt { get => _Rabatt; set => SetField(ref _Rabatt, value); }

        [Column("Einheit")]
        public string Einheit { get => _Einheit; set => SetField(ref _Einheit, value); }

        [Column("ArtikelNr")]
        public string ArtikelNr { get => _ArtikelNr; set => SetField(ref _ArtikelNr, value); }

        [Column("Bezeichnung")]
        public string Bezeichnung { get => _Bezeichnung; set => SetField(ref _Bezeichnung, value); }

        [Column("BezeichnungDE")]
        public string BezeichnungDE { get => _BezeichnungDE; set => SetField(ref _BezeichnungDE, value); }

        [Column("BezeichnungEN")]
        public string BezeichnungEN { get => _BezeichnungEN; set => SetField(ref _BezeichnungEN, value); }

        [Column("BezeichnungPL")]
        public string BezeichnungPL { get => _BezeichnungPL; set => SetField(ref _BezeichnungPL, value); }

        [Column("VariationDetails")]
        public string VariationDetails { get => _VariationDetails; set => SetField(ref _VariationDetails, value); }

        [Column("CustomLabel")]
        public string CustomLabel { get => _CustomLabel; set => SetField(ref _CustomLabel, value); }

        [Column("Format")]
        public string Format { get => _Format; set => SetField(ref _Format, value); }

        [Column("Currency")]
        public string Currency { get => _Currency; set => SetField(ref _Currency, value); }

        /// <summary>
        /// SqlDecimal records precision 18 and scale 4 for the price columns; ShippingCosts below
        /// uses scale 2 and UmsatzsteuerProzent uses (5, 2).
        /// </summary>
        [Column("StartPrice")]
        [SqlDecimal(18, 4)]
        public decimal? StartPrice { get => _StartPrice; set => SetField(ref _StartPrice, value); }

        [Column("BuyItNowPrice")]
        [SqlDecimal(18, 4)]
        public decimal? BuyItNowPrice { get => _BuyItNowPrice; set => SetField(ref _BuyItNowPrice, value); }

        [Column("ReservePrice")]
        [SqlDecimal(18, 4)]
        public decimal? ReservePrice { get => _ReservePrice; set => SetField(ref _ReservePrice, value); }

        [Column("SoldQuantity")]
        public int? SoldQuantity { get => _SoldQuantity; set => SetField(ref _SoldQuantity, value); }

        [Column("Views")]
        public int? Views { get => _Views; set => SetField(ref _Views, value); }

        [Column("Watchers")]
        public int? Watchers { get => _Watchers; set => SetField(ref _Watchers, value); }

        [Column("Bids")]
        public int? Bids { get => _Bids; set => SetField(ref _Bids, value); }

        [Column("ShippingCosts")]
        [SqlDecimal(18, 2)]
        public decimal? ShippingCosts { get => _ShippingCosts; set => SetField(ref _ShippingCosts, value); }

        [Column("QuantityAvailable")]
        public int? QuantityAvailable { get => _QuantityAvailable; set => SetField(ref _QuantityAvailable, value); }

        [Column("EinkaufspreisNetto")]
        [SqlDecimal(18, 4)]
        public decimal? EinkaufspreisNetto { get => _EinkaufspreisNetto; set => SetField(ref _EinkaufspreisNetto, value); }

        [Column("VerkaufspreisNetto")]
        [SqlDecimal(18, 4)]
        public decimal? VerkaufspreisNetto { get => _VerkaufspreisNetto; set => SetField(ref _VerkaufspreisNetto, value); }

        /// <summary>
        /// With precision 5 and scale 2, values up to 999.99 fit; a rate such as 19 is stored as
        /// 19.00.
        /// </summary>
        [Column("UmsatzsteuerProzent")]
        [SqlDecimal(5, 2)]
        public decimal? UmsatzsteuerProzent { get => _UmsatzsteuerProzent; set => SetField(ref _UmsatzsteuerProzent, value); }

        [Column("EinkaufspreisBrutto")]
        [SqlDecimal(18, 4)]
        public decimal? EinkaufspreisBrutto { get => _EinkaufspreisBrutto; set => SetField(ref _EinkaufspreisBrutto, value); }

        [Column("VerkaufspreisBrutto")]
        [SqlDecimal(18, 4)]
        public decimal? VerkaufspreisBrutto { get => _VerkaufspreisBrutto; set => SetField(ref _VerkaufspreisBrutto, value); }

        [Column("Meldebestand")]
        public long? Meldebestand { get => _Meldebestand; set => SetField(ref _Meldebestand, value); }

        [Column("preis_mit_marge")]
        [SqlDecimal(18, 4)]
        public decimal? preis_mit_marge { get => _preis_mit_marge; set => SetField(ref _preis_mit_marge, value); }

        [Column("Anzahl")]
        public long? Anzahl { get => _Anzahl; set => SetField(ref _Anzahl, value); }

        [Column("StartDate")]
        public DateTime? StartDate { get => _StartDate; set => SetField(ref _StartDate, value); }

        [Column("EndDate")]
        public DateTime? EndDate { get => _EndDate; set => SetField(ref _EndDate, value); }

        [Column("Zustand")]
        public string Zustand { get => _Zustand; set => SetField(ref _Zustand, value); }

        [Column("EbayProductid")]
        public string EbayProductid { get => _EbayProductid; set => SetField(ref _EbayProductid, value); }

        [Column("AnmerkungWaren")]
        public string AnmerkungWaren { get => _AnmerkungWaren; set => SetField(ref _AnmerkungWaren, value); }

        [Column("ViewItemUrl")]
        public string ViewItemUrl { get => _ViewItemUrl; set => SetField(ref _ViewItemUrl, value); }

        [Column("ViewItemUrlNaturalSearch")]
        public string ViewItemUrlNaturalSearch { get => _ViewItemUrlNaturalSearch; set => SetField(ref _ViewItemUrlNaturalSearch, value); }

        [Column("ListingStartTime")]
        public DateTime? ListingStartTime { get => _ListingStartTime; set => SetField(ref _ListingStartTime, value); }

        [Column("ListingEndTime")]
        public DateTime? ListingEndTime { get => _ListingEndTime; set => SetField(ref _ListingEndTime, value); }

        [Column("EbayVorlageExists")]
        public bool? EbayVorlageExists { get => _EbayVorlageExists; set => SetField(ref _EbayVorlageExists, value); }

        /// <summary>
        /// A JToken column keeps whatever JSON shape the row holds, so readers must check its Type
        /// before casting, as GetFirstImageUrl does.
        /// </summary>
        [Column("ProduktImages")]
        public JToken ProduktImages { get => _ProduktImages; set => SetField(ref _ProduktImages, value); }

        /// <summary>
        /// Each of the fifteen seo* setters below triggers the SEO refresh branch in SetField
        /// through its property name.
        /// </summary>
        [Column("seotitleDE")]
        public string seotitleDE { get => _seotitleDE; set => SetField(ref _seotitleDE, value); }

        [Column("seotitleEN")]
        public string seotitleEN { get => _seotitleEN; set => SetField(ref _seotitleEN, value); }

        [Column("seotitlePL")]
        public string seotitlePL { get => _seotitlePL; set => SetField(ref _seotitlePL, value); }

        [Column("seokeywordsDE")]
        public string seokeywordsDE { get => _seokeywordsDE; set => SetField(ref _seokeywordsDE, value); }

        [Column("seokeywordsEN")]
        public string seokeywordsEN { get => _seokeywordsEN; set => SetField(ref _seokeywordsEN, value); }

        [Column("seokeywordsPL")]
        public string seokeywordsPL { get => _seokeywordsPL; set => SetField(ref _seokeywordsPL, value); }

        [Column("seodescriptionDE")]
        public string seodescriptionDE { get => _seodescriptionDE; set => SetField(ref _seodescriptionDE, value); }

        [Column("seodescriptionEN")]
        public string seodescriptionEN { get => _seodescriptionEN; set => SetField(ref _seodescriptionEN, value); }

        [Column("seodescriptionPL")]
        public string seodescriptionPL { get => _seodescriptionPL; set => SetField(ref _seodescriptionPL, value); }

        [Column("seoFullBeschreibungDE")]
        public string seoFullBeschreibungDE { get => _seoFullBeschreibungDE; set => SetField(ref _seoFullBeschreibungDE, value); }

        [Column("seoFullBeschreibungEN")]
        public string seoFullBeschreibungEN { get => _seoFullBeschreibungEN; set => SetField(ref _seoFullBeschreibungEN, value); }

        [Column("seoFullBeschreibungPL")]
        public string seoFullBeschreibungPL { get => _seoFullBeschreibungPL; set => SetField(ref _seoFullBeschreibungPL, value); }

        [Column("seourlDE")]
        public string seourlDE { get => _seourlDE; set => SetField(ref _seourlDE, value); }

        [Column("seourlEN")]
        public string seourlEN { get => _seourlEN; set => SetField(ref _seourlEN, value); }

        [Column("seourlPL")]
        public string seourlPL { get => _seourlPL; set => SetField(ref _seourlPL, value); }

        [Column("Hersteller")]
        public string Hersteller { get => _Hersteller; set => SetField(ref _Hersteller, value); }

        [Column("HerstellerNummer")]
        public string HerstellerNummer { get => _HerstellerNummer; set => SetField(ref _HerstellerNummer, value); }

        [Column("EAN")]
        public string EAN { get => _EAN; set => SetField(ref _EAN, value); }

        [Column("Location")]
        public string Location { get => _Location; set => SetField(ref _Location, value); }

        [Column("Country")]
        public string Country { get => _Country; set => SetField(ref _Country, value); }

        [Column("Postalcode")]
        public string Postalcode { get => _Postalcode; set => SetField(ref _Postalcode, value); }

        [Column("EbaySite")]
        public string EbaySite { get => _EbaySite; set => SetField(ref _EbaySite, value); }

        [Column("Barcode")]
        public string Barcode { get => _Barcode; set => SetField(ref _Barcode, value); }

        [Column("InterneBemerkung")]
        public string InterneBemerkung { get => _InterneBemerkung; set => SetField(ref _InterneBemerkung, value); }

        /// <summary>
        /// Non-nullable, so a new instance is inactive (false) until the property is set.
        /// </summary>
        [Column("isActive")]
        public bool IsActive { get => isActive; set => SetField(ref isActive, value); }

        /// <summary>
        /// Widens the int key to the long the catalog interface uses; no value is lost.
        /// </summary>
        [JsonIgnore]
        public long WebId => id;

        /// <summary>
        /// The string adapters replace null with "" so catalog consumers never receive null text.
        /// </summary>
        [JsonIgnore]
        public string WebArtikelNr => ArtikelNr ?? "";

        [JsonIgnore]
        public string WebBezeichnung => Bezeichnung ?? "";

        [JsonIgnore]
        public string WebBeschreibung => Beschreibung ?? "";

        /// <summary>
        /// A missing gross price is reported as 0 rather than null.
        /// </summary>
        [JsonIgnore]
        public decimal WebVerkaufspreisBrutto => VerkaufspreisBrutto.GetValueOrDefault();

        [JsonIgnore]
        public long? WebAnzahl => Anzahl;

        /// <summary>
        /// Yields the category id as text, not a category name; when kategorieId is null the result
        /// is "".
        /// </summary>
        [JsonIgnore]
        public string WebKategorie => kategorieId?.ToString() ?? "";

        [JsonIgnore]
        public string WebHersteller => Hersteller ?? "";

        [JsonIgnore]
        public string WebHerstellerNummer => HerstellerNummer ?? "";

        [JsonIgnore]
        public DateTime? WebErstelldatum => Erstelldatum;

        [JsonIgnore]
        public DateTime? WebAenderungsdatum => Aenderungsdatum;

        /// <summary>
        /// Null, empty and whitespace-only strings all count as missing, so a field of three spaces
        /// fails every SEO check below.
        /// </summary>
        private static bool HasText(string s) => !string.IsNullOrWhiteSpace(s);

        /// <summary>
        /// The five single-field flags check only the German (DE) columns.
        /// </summary>
        [JsonIgnore]
        public bool SeoTitleOk => HasText(seotitleDE);

        [JsonIgnore]
        public bool SeoKeywordsOk => HasText(seokeywordsDE);

        [JsonIgnore]
        public bool SeoDescriptionOk => HasText(seodescriptionDE);

        [JsonIgnore]
        public bool SeoUrlOk => HasText(seourlDE);

        [JsonIgnore]
        public bool SeoFullBeschreibungOk => HasText(seoFullBeschreibungDE);

        /// <summary>
        /// Requires title, keywords, description and URL; the full description column is not part
        /// of any SeoAllOk check.
        /// </summary>
        [JsonIgnore]
        public bool SeoAllOkDE => HasText(seotitleDE) && HasText(seokeywordsDE) && HasText(seodescriptionDE) && HasText(seourlDE);

        [JsonIgnore]
        public bool SeoAllOkEN => HasText(seotitleEN) && HasText(seokeywordsEN) && HasText(seodescriptionEN) && HasText(seourlEN);

        [JsonIgnore]
        public bool SeoAllOkPL => HasText(seotitlePL) && HasText(seokeywordsPL) && HasText(seodescriptionPL) && HasText(seourlPL);

        /// <summary>
        /// True only when all three languages pass their four-field check.
        /// </summary>
        [JsonIgnore]
        public bool SeoAllOk => SeoAllOkDE && SeoAllOkEN && SeoAllOkPL;

        /// <summary>
        /// Arguments are passed as title, description, keywords, url, which matches
        /// BuildLangStatus's parameter order, not the order of the SeoAllOk checks.
        /// </summary>
        [JsonIgnore]
        public string SeoStatusTextDE => BuildLangStatus("DE", seotitleDE, seodescriptionDE, seokeywordsDE, seourlDE);

        [JsonIgnore]
        public string SeoStatusTextEN => BuildLangStatus("EN", seotitleEN, seodescriptionEN, seokeywordsEN, seourlEN);

        [JsonIgnore]
        public string SeoStatusTextPL => BuildLangStatus("PL", seotitlePL, seodescriptionPL, seokeywordsPL, seourlPL);

        [JsonIgnore]
        public string SeoStatusText
        {
            get
            {
                // When every language is complete the text is a single summary. Otherwise each
                // language gets a mark, e.g. "DE ✓  EN ✗  PL ✗" when only DE is complete, with two
                // spaces as the separator.
                if (SeoAllOk) return "SEO OK (DE/EN/PL)";
                List<string> parts = new List<string>();
                if (SeoAllOkDE) parts.Add("DE ✓"); else parts.Add("DE ✗");
                if (SeoAllOkEN) parts.Add("EN ✓"); else parts.Add("EN ✗");
                if (SeoAllOkPL) parts.Add("PL ✓"); else parts.Add("PL ✗");
                return string.Join("  ", parts);
            }
        }

        /// <summary>
        /// Returns one of three forms: "&lt;lang&gt;: leer" when all four fields are blank,
        /// "&lt;lang&gt;: OK" when all four have text, or "&lt;lang&gt; fehlt: " followed by the
        /// missing names in the fixed order Title, Desc, Keywords, URL.
        /// </summary>
        private static string BuildLangStatus(string lang, string title, string desc, string keywords, string url)
        {
            // The blank check comes first, so a language with nothing entered reads "leer" rather
            // than listing all four fields as missing.
            if (!HasText(title) && !HasText(desc) && !HasText(keywords) && !HasText(url)) return $"{lang}: leer";
            if (HasText(title) && HasText(desc) && HasText(keywords) && HasText(url)) return $"{lang}: OK";
            // Example: title "Bohrer" and url "bohrer" with blank description and keywords gives
            // "DE fehlt: Desc, Keywords".
            var missing = new List<string>();
            if (!HasText(title)) missing.Add("Title");
            if (!HasText(desc)) missing.Add("Desc");
            if (!HasText(keywords)) missing.Add("Keywords");
            if (!HasText(url)) missing.Add("URL");
            return $"{lang} fehlt: " + string.Join(", ", missing);
        }

        [JsonIgnore]
        public string BeschreibungPreview
        {
            get
            {
                // Trimming first means leading and trailing whitespace neither counts toward the
                // 120-character limit nor appears in the preview.
                var s = (Beschreibung ?? "").Trim();
                if (s.Length == 0) return "";
                // A 150-character text becomes its first 120 characters plus "…" (121 characters);
                // a text of exactly 120 characters is returned unchanged.
                if (s.Length > 120) return s.Substring(0, 120) + "…";
                return s;
            }
        }

        /// <summary>
        /// Despite its Get prefix this is a read-only property, computed from ProduktImages on
        /// every read.
        /// </summary>
        [JsonIgnore]
        public string GetFirstImageUrl
        {
            get
            {
                // A missing column value gives an empty URL rather than null.
                if (ProduktImages == null) return "";
                if (ProduktImages.Type == JTokenType.Array)
                {
                    var arr = (JArray)ProduktImages;
                    // Only the first element is examined. If it is not a string token (an object,
                    // for example), the result is "" even when later elements are strings, and an
                    // empty array also gives "".
                    if (arr.Count > 0 && arr[0]?.Type == JTokenType.String)
                        return arr[0]?.ToString() ?? "";
                }
                else if (ProduktImages.Type == JTokenType.String)
                {
                    // A single string token is treated as the only image and returned as the
                    // token's string.
                    return ProduktImages.ToString() ?? "";
                }
                // Any other token type, such as an object or a number, gives an empty URL.
                return "";
            }
        }
    }
}
