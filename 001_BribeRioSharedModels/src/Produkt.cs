using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Positionen;
using BribeRio.SharedModels.Tax;
using Newtonsoft.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Row of the "Produkte" table. Id, the price getters and the JsonIgnore flags carry no Column
    /// attribute and are computed or held in memory only.
    /// </summary>
    [Table("Produkte")]
    public class Produkt : BaseModel
    {
        /// <summary>
        /// A missing database key reads as 0, so an unsaved product has Id 0. Setting Id always
        /// stores a non-null key, even 0.
        /// </summary>
        public int Id { get => ProduktID ?? 0; set => ProduktID = value; }

        /// <summary>
        /// Computed on read from the stored string (the unit's description); without a known unit it is Stunde, the
        /// enum's value for a position without a set unit.
        /// </summary>
        [JsonIgnore]
        public AbrechnungsEinheit AbrechnungsEinheitEnum => Enum.GetValues<AbrechnungsEinheit>()
            .FirstOrDefault(e => string.Equals(e.GetDescription(), AbrechnungsEinheitString?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// AbrechnungsEinheitEnum matches this string trimmed and case-insensitively against each
        /// unit's description, so surrounding spaces and letter case do not change the result.
        /// </summary>
        [Column("AbrechnungsEinheitString")]
        public string? AbrechnungsEinheitString { get; set; }

        [Column("Aenderungsdatum")]
        public DateTime Aenderungsdatum { get; set; }

        [Column("ArtikelNr")]
        public string? ArtikelNr { get; set; }

        [Column("ArtikelTyp")]
        public string? ArtikelTypString { get; set; }

        /// <summary>
        /// Non-nullable strings start as empty rather than null, so callers can read them without a
        /// null check.
        /// </summary>
        [Column("Barcode")]
        public string Barcode { get; set; } = string.Empty;

        /// <summary>
        /// BelegZeilenAnker is excluded from JSON serialization, so it never reaches the stored row
        /// and is lost on reload.
        /// </summary>
        [JsonIgnore]
        public BelegZeilenAnker BelegZeilenAnker { get; set; }

        [Column("Beschreibung")]
        public string? Beschreibung { get; set; }

        [Column("BeschreibungImBeleg")]
        public bool BeschreibungImBeleg { get; set; }

        [Column("Bezeichnung")]
        public string? Bezeichnung { get; set; }

        [Column("BezugsDokumentPositionId")]
        public string BezugsDokumentPositionId { get; set; } = string.Empty;

        [Column("BreiteCm")]
        public double? BreiteCm { get; set; }

        [Column("Country")]
        public string? Country { get; set; }

        [Column("CustomLabel")]
        public string? CustomLabel { get; set; }

        [Column("DokumentPositionId")]
        public string DokumentPositionId { get; set; } = string.Empty;

        [Column("EAN")]
        public string EAN { get; set; } = string.Empty;

        [Column("EbayProductid")]
        public string EbayProductid { get; set; } = string.Empty;

        [Column("EbayVorlageExists")]
        public bool EbayVorlageExists { get; set; }

        [Column("Einheit")]
        public string? Einheit { get; set; }

        [Column("EinkaufspreisNetto")]
        public decimal EinkaufspreisNetto { get; set; }

        [Column("Erstelldatum")]
        public DateTime Erstelldatum { get; set; }

        [Column("firma_id")]
        public int FirmaID { get; set; }

        [Column("FuerWebsite")]
        public bool FuerWebsite { get; set; }

        /// <summary>
        /// Each read maps the product to an invoice line tagged "Produkt" and runs the full line
        /// calculation again. Cache the value inside loops. GetBruttoPreis passes false as the
        /// second argument to Berechne; GetNettoPreis passes true.
        /// </summary>
        public decimal GetBruttoPreis => BelegZeilenRechner.Berechne(InvoiceLineMapper.FromProdukt(this, "Produkt", false), false).Brutto;

        public decimal GetNettoPreis => BelegZeilenRechner.Berechne(InvoiceLineMapper.FromProdukt(this, "Produkt", false), true).Netto;

        [Column("GewichtKg")]
        public double? GewichtKg { get; set; }

        [Column("HauptBildName")]
        public string? HauptBildName { get; set; }

        [Column("Hersteller")]
        public string? Hersteller { get; set; }

        [Column("HerstellerNummer")]
        public string? HerstellerNummer { get; set; }

        [Column("HoeheCm")]
        public double? HoeheCm { get; set; }

        [Column("ImportDate")]
        public DateTime ImportDate { get; set; }

        [Column("ImportFunction")]
        public string? ImportFunction { get; set; }

        [Column("IsSelected")]
        public bool IsSelected { get; set; }

        [Column("IstAktiv")]
        public bool IstAktiv { get; set; }

        [JsonIgnore]
        public bool IstDienstleistung => IstDienstleistungsTyp(ArtikelTypString);

        /// <summary>
        /// Only a parent id above 0 makes a child article. Null, 0 and negative ids all count as
        /// having no parent.
        /// </summary>
        [JsonIgnore]
        public bool IstKindArtikel => VaterProduktId is > 0;

        [Column("IstLagerProdukt")]
        public bool IstLagerProdukt { get; set; }

        /// <summary>
        /// IstLeerzeile, IstVersand and ZeilentypEnum all judge ZeilentypString through
        /// PositionsArtRegel, so they agree for the same stored string.
        /// </summary>
        [JsonIgnore]
        public bool IstLeerzeile => PositionsArtRegel.IstZeilentyp(ZeilentypString, Zeilentyp.Leerzeile);

        [Column("IstLvSnapshot")]
        public bool IstLvSnapshot { get; set; }

        [Column("IstMarkiert")]
        public bool IstMarkiert { get; set; }

        [Column("IstRueckgabe")]
        public bool IstRueckgabe { get; set; }

        /// <summary>
        /// A child article is never a parent, whatever its KindArtikelAnzahl. A parent needs at
        /// least one counted child.
        /// </summary>
        [JsonIgnore]
        public bool IstVaterArtikel => !IstKindArtikel && KindArtikelAnzahl > 0;

        [JsonIgnore]
        public bool IstVersand => PositionsArtRegel.IstZeilentyp(ZeilentypString, Zeilentyp.Versand);

        [Column("Kategorie")]
        public string? Kategorie { get; set; }

        [Column("kategorieId")]
        public int? KategorieId { get; set; }

        [Column("KategoriePfadText")]
        public string KategoriePfadText { get; set; } = string.Empty;

        [Column("KindArtikelAnzahl")]
        public int KindArtikelAnzahl { get; set; }

        [Column("LaengeCm")]
        public double? LaengeCm { get; set; }

        [JsonIgnore]
        public Lagerbestand? Lagerbestand { get; set; }

        [Column("ListingEndTime")]
        public DateTime ListingEndTime { get; set; }

        [Column("Location")]
        public string Location { get; set; } = string.Empty;

        [Column("MengeZurueck")]
        public decimal MengeZurueck { get; set; }

        [Column("OssLeistungsartString")]
        public string OssLeistungsartString { get; set; } = string.Empty;

        [Column("PacklisteMasse")]
        public string? PacklisteMasse { get; set; }

        [Column("PacklisteMasseVonHand")]
        public string? PacklisteMasseVonHand { get; set; }

        [Column("PacklisteTyp")]
        public string? PacklisteTyp { get; set; }

        [Column("PositionArtString")]
        public string? PositionArtString { get; set; }

        [Column("PositionIstLieferbar")]
        public bool? PositionIstLieferbar { get; set; }

        [Column("PositionLagerortVorgabeId")]
        public int? PositionLagerortVorgabeId { get; set; }

        [Column("PositionRabattProzent")]
        public decimal PositionRabattProzent { get; set; }

        [Column("PositionTaxCategory")]
        public TaxCategory? PositionTaxCategory { get; set; }

        [Column("PositionTaxExemptionReason")]
        public string? PositionTaxExemptionReason { get; set; }

        [Column("Postalcode")]
        public string Postalcode { get; set; } = string.Empty;

        /// <summary>
        /// Nullable so a new product can exist before it has a key. The false argument to
        /// PrimaryKey leaves the key out of insert payloads.
        /// </summary>
        [PrimaryKey("id", false)]
        public int? ProduktID { get; set; }

        [Column("QuellPositionId")]
        public string QuellPositionId { get; set; } = string.Empty;

        [Column("RabattStaffelId")]
        public Guid? RabattStaffelId { get; set; }

        [Column("SelectedAnzahl")]
        public decimal SelectedAnzahl { get; set; }

        [Column("Seriennummer")]
        public string? Seriennummer { get; set; }

        [Column("StandardDauer")]
        public decimal? StandardDauer { get; set; }

        [Column("SteuerKategorieEnum")]
        public ProductVatCategory SteuerKategorieEnum { get; set; }

        [Column("SteuerKategorieOriginalSnapshot")]
        public string SteuerKategorieOriginalSnapshot { get; set; } = string.Empty;

        [Column("SteuerKategorieString")]
        public string? SteuerKategorieString { get; set; }

        [Column("SteuerKategorieUebersteuertAm")]
        public DateTime? SteuerKategorieUebersteuertAm { get; set; }

        [Column("SteuerKategorieUebersteuertVon")]
        public string? SteuerKategorieUebersteuertVon { get; set; }

        [Column("SteuerKategorieUebersteuerungsGrund")]
        public string SteuerKategorieUebersteuerungsGrund { get; set; } = string.Empty;

        [Column("Steuerschluesselname")]
        public string Steuerschluesselname { get; set; } = string.Empty;

        [Column("Stundenpreis")]
        public decimal? Stundenpreis { get; set; }

        [Column("UmsatzsteuerProzent")]
        public decimal UmsatzsteuerProzent { get; set; }

        [Column("Unterkategorie")]
        public string? Unterkategorie { get; set; }

        [Column("user_id")]
        public Guid User_Id { get; set; }

        [Column("VariationDetails")]
        public string? VariationDetails { get; set; }

        [Column("VaterArtikelNrText")]
        public string VaterArtikelNrText { get; set; } = string.Empty;

        [Column("VaterProduktId")]
        public int? VaterProduktId { get; set; }

        /// <summary>
        /// Gross and net selling prices are stored independently. Nothing in this class derives one
        /// from the other or keeps them in step with UmsatzsteuerProzent.
        /// </summary>
        [Column("VerkaufspreisBrutto")]
        public decimal VerkaufspreisBrutto { get; set; }

        [Column("VerkaufspreisNetto")]
        public decimal VerkaufspreisNetto { get; set; }

        [Column("ViewItemUrl")]
        public string ViewItemUrl { get; set; } = string.Empty;

        [Column("WebsiteAktiv")]
        public bool WebsiteAktiv { get; set; }

        [Column("WebsiteStandAm")]
        public DateTime WebsiteStandAm { get; set; }

        /// <summary>Over the stored string: its member by name, Normal for a blank or unknown one.</summary>
        [JsonIgnore]
        public Zeilentyp ZeilentypEnum
        {
            // Members are tried in declaration order and the first accepted one wins. Reordering
            // the enum can change the result for a string that several members accept.
            get => Enum.GetValues<Zeilentyp>().FirstOrDefault(z => PositionsArtRegel.IstZeilentyp(ZeilentypString, z));
            // Stores the member name. Reading it back depends on PositionsArtRegel accepting that
            // name for the same member.
            set => ZeilentypString = value.ToString();
        }

        [Column("ZeilentypString")]
        public string? ZeilentypString { get; set; }

        [Column("Zolltarifnummer")]
        public string? Zolltarifnummer { get; set; }

        [Column("Zustand")]
        public string? Zustand { get; set; }

        /// <summary>
        /// Only "Dienstleistung" counts, trimmed and in any letter case. Null, blank and every
        /// other type are not a service.
        /// </summary>
        public static bool IstDienstleistungsTyp(string? artikelTyp)
            => string.Equals(artikelTyp?.Trim(), "Dienstleistung", StringComparison.OrdinalIgnoreCase);
    }
}
