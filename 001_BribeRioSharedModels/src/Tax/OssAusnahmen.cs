/*
 * Holds one persisted OSS ledger row per document position, a pre-save check on that row, and the
 * rules that classify a position's tax category and supply type before a foreign rate is used.
 * Ermittle reads the category and supply type from a position snapshot, while FuerBeleg combines
 * already-classified positions into one verdict for the whole document. Uebersteuere runs
 * PruefeUebersteuerung first and only then writes the new category onto the snapshot it was given,
 * returning an audit entry. Every result type carries a review flag with a code and reason, so
 * callers can route a position to review instead of failing. The remaining helpers judge where a
 * foreign rate came from and whether a date is usable.
 */
using Newtonsoft.Json;
using BribeRio.SharedModels.Attributes;
using BribeRio.SharedModels.Buchhaltung;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Tax;

/// <summary>Eintrag des OSS-Ledgers, eine Zeile je Belegposition</summary>
[Table("oss_transaktionen")]
public class OssTransaction : BaseModel
{
    /// <summary>
    /// With the Supabase Postgrest attribute, passing false means the id is left out of inserts, so
    /// the value comes from the database rather than from this object.
    /// </summary>
    [PrimaryKey("id", false)]
    public long Id { get; set; }

    [Column("firma_id")]
    public int FirmaId { get; set; }

    [Column("position_nr")]
    public int PositionNr { get; set; }

    [Column("dokument_id")]
    public int? DokumentId { get; set; }

    [Column("quelle_id")]
    public string QuelleId { get; set; }

    [Column("transaktionsdatum")]
    public DateTime TransaktionsDatum { get; set; }

    /// <summary>
    /// Pruefe rejects a row whose value here is still the DateTime default.
    /// </summary>
    [Column("steuerstichtag")]
    public DateTime SteuerStichtag { get; set; }

    [Column("oss_jahr")]
    public int OssJahr { get; set; }

    /// <summary>
    /// Pruefe accepts only 1 to 4 here, together with a positive OssJahr.
    /// </summary>
    [Column("oss_quartal")]
    public int OssQuartal { get; set; }

    [Column("kunden_land")]
    public string KundenLand { get; set; }

    [Column("abgangsland")]
    public string Abgangsland { get; set; }

    [Column("bestimmungsland")]
    public string Bestimmungsland { get; set; }

    [Column("beschreibung")]
    public string Beschreibung { get; set; }

    [SqlDecimal(18, 3)]
    [Column("menge")]
    public decimal Menge { get; set; }

    [SqlDecimal(18, 2)]
    [Column("original_netto")]
    public decimal OriginalNetto { get; set; }

    [SqlDecimal(18, 2)]
    [Column("original_ust")]
    public decimal OriginalUst { get; set; }

    [SqlDecimal(18, 2)]
    [Column("original_brutto")]
    public decimal OriginalBrutto { get; set; }

    [SqlDecimal(5, 2)]
    [Column("vat_satz")]
    public decimal VatSatz { get; set; }

    [Column("vat_regel_id")]
    public string VatRegelId { get; set; }

    [SqlDecimal(18, 2)]
    [Column("melde_netto")]
    public decimal MeldeNetto { get; set; }

    [SqlDecimal(18, 2)]
    [Column("melde_ust")]
    public decimal MeldeUst { get; set; }

    [Column("melde_kurs_datum")]
    public DateTime? MeldeKursDatum { get; set; }

    [Column("registrierung_id")]
    public int? RegistrierungId { get; set; }

    [Column("regel_version")]
    public string RegelVersion { get; set; }

    /// <summary>
    /// The Ursprung fields and KorrekturGrund refer back to an earlier row and its reporting
    /// period; they stay null on a row that refers to nothing.
    /// </summary>
    [Column("ursprung_transaktion_id")]
    public long? UrsprungTransaktionId { get; set; }

    [Column("ursprung_jahr")]
    public int? UrsprungJahr { get; set; }

    [Column("ursprung_quartal")]
    public int? UrsprungQuartal { get; set; }

    [Column("korrektur_grund")]
    public string KorrekturGrund { get; set; }

    [Column("zahlung_datum")]
    public DateTime? ZahlungDatum { get; set; }

    [SqlDecimal(18, 2)]
    [Column("zahlung_betrag")]
    public decimal? ZahlungBetrag { get; set; }

    [Column("versand_beginn_land")]
    public string VersandBeginnLand { get; set; }

    [Column("versand_ende_land")]
    public string VersandEndeLand { get; set; }

    [Column("rechnung_vorhanden")]
    public bool RechnungVorhanden { get; set; }

    [Column("art_warenlieferer")]
    public int? ArtWarenlieferer { get; set; }

    [Column("niederlassung_land")]
    public string NiederlassungLand { get; set; }

    [Column("niederlassung_ust_id")]
    public string NiederlassungUstId { get; set; }

    [Column("niederlassung_steuernummer")]
    public string NiederlassungSteuernummer { get; set; }

    [Column("pruef_code")]
    public string PruefCode { get; set; }

    [Column("pruef_grund")]
    public string PruefGrund { get; set; }

    [Column("satz_herkunft")]
    public string SatzHerkunft { get; set; }

    [Column("entscheidung_hash")]
    public string EntscheidungHash { get; set; }

    [Column("erstellt_von")]
    public string ErstelltVon { get; set; }

    /// <summary>Fachlicher Schluessel aus Firma, Belegtyp, Belegnummer und Position</summary>
    [JsonIgnore]
    public string FachlicherSchluessel => $"{FirmaId}|{BelegTyp}|{BelegNummer}|{PositionNr}";

    /// <summary>
    /// Empty by default, which Pruefe rejects, so a caller must set it and BelegNummer before
    /// saving. Together they form FachlicherSchluessel: firm 7, type "RE", number "1001", position
    /// 2 gives "7|RE|1001|2".
    /// </summary>
    [Column("beleg_typ")]
    public string BelegTyp { get; set; } = string.Empty;

    [Column("beleg_nummer")]
    public string BelegNummer { get; set; } = string.Empty;

    [Column("quelle")]
    public string Quelle { get; set; } = "Dokument";

    [Column("kunden_typ")]
    public string KundenTyp { get; set; } = "Unknown";

    [Column("verbrauchsland")]
    public string Verbrauchsland { get; set; } = string.Empty;

    [Column("original_waehrung")]
    public string OriginalWaehrung { get; set; } = "EUR";

    /// <summary>
    /// The default text matches the name of ProductVatCategory.Unclassified, so an unset row reads
    /// as unclassified.
    /// </summary>
    [Column("vat_kategorie")]
    public string VatKategorie { get; set; } = "Unclassified";

    [Column("vat_satzart")]
    public string VatSatzart { get; set; } = "Unknown";

    [Column("melde_waehrung")]
    public string MeldeWaehrung { get; set; } = "EUR";

    /// <summary>
    /// Defaults to 1 alongside the EUR defaults for both currencies; MeldeKursDatum stays null
    /// unless a caller sets it.
    /// </summary>
    [SqlDecimal(18, 6)]
    [Column("melde_kurs")]
    public decimal MeldeKurs { get; set; } = 1m;

    [Column("transaktionsart")]
    public string TransaktionsArt { get; set; } = "Unknown";

    [Column("meldeweg")]
    public string Meldeweg { get; set; } = "Unknown";

    [Column("status")]
    public string Status { get; set; } = "Offen";

    /// <summary>
    /// Filled in UTC when the object is constructed, not when the row is saved.
    /// </summary>
    [Column("erstellt_am")]
    public DateTime ErstelltAm { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Prueft einen Ledger-Eintrag vor dem Speichern: ohne steuerlichen Stichtag, Transaktionsdatum,
/// Belegtyp, Belegnummer oder gueltiges Meldequartal darf er nicht gespeichert werden.
/// </summary>
public static class OssLedgerEintragPruefung
{
    /// <summary>
    /// Runs the checks in a fixed order and throws on the first one that fails. A row that returns
    /// without throwing has a stichtag, a transaction date, a non-blank document key and a quarter
    /// in range.
    /// </summary>
    public static void Pruefe(OssTransaction transaktion)
    {
        if (transaktion == null) throw new ArgumentNullException(nameof(transaktion));
        // An unset DateTime equals DateTime.MinValue, so a field that was never assigned fails
        // this comparison.
        if (transaktion.SteuerStichtag == default)
            throw new InvalidOperationException(
                "Ein Ledger-Eintrag ohne steuerlichen Stichtag wird nicht gespeichert: er bestimmt Steuersatz und " +
                "Meldequartal, und der Eintrag wird spaeter nie neu berechnet (Auftrag §33).");

        if (transaktion.TransaktionsDatum == default)
            throw new InvalidOperationException("Ein Ledger-Eintrag ohne Transaktionsdatum wird nicht gespeichert.");

        // IsNullOrWhiteSpace also rejects a number made only of spaces, and either part being
        // blank is enough to throw.
        if (string.IsNullOrWhiteSpace(transaktion.BelegTyp) || string.IsNullOrWhiteSpace(transaktion.BelegNummer))
            throw new InvalidOperationException(
                "Belegtyp und Belegnummer sind der fachliche Schluessel des Ledgers und duerfen nicht leer sein.");

        // The pattern requires a quarter from 1 to 4. Year 0 is rejected, and so is quarter 5 in
        // any year.
        if (transaktion.OssJahr <= 0 || transaktion.OssQuartal is < 1 or > 4)
            throw new InvalidOperationException(
                $"Ungueltiges Meldequartal {transaktion.OssJahr}/Q{transaktion.OssQuartal}. " +
                $"Der Eintrag waere ueber keine Quartalsmeldung mehr auffindbar.");
    }
}

/// <summary>
/// Ergebnis der Steuerkategorie einer Position: die Kategorie selbst, wie sie zustande kam
/// und ob die Position in die Pruefung gehoert.
/// </summary>
public sealed class SteuerKategorieErgebnis
{
    /// <summary>
    /// Lies falls back to the enum default when the snapshot text does not parse, and the
    /// null-snapshot path never sets this property.
    /// </summary>
    public ProductVatCategory Kategorie { get; init; }
    public OssSupplyType Leistungsart { get; init; }
    public SteuerKategorieQuelle Quelle { get; init; }

    /// <summary>Bei Uebersteuerung die vom Programm ermittelte Kategorie</summary>
    public ProductVatCategory? Original { get; init; }

    /// <summary>
    /// When this is false, Code and Grund stay null in every path of Ermittle.
    /// </summary>
    public bool PruefungNoetig { get; init; }
    public string Code { get; init; }
    public string Grund { get; init; }
}

/// <summary>
/// Steuerkategorie der Position.
/// </summary>
public static class PositionSteuerKategorie
{
    public const string CodeKeinUebersteuerungsrecht = "OSS_OVERRIDE_NO_PERMISSION";
    public const string CodeFehlendeKategorie = "OSS_MISSING_PRODUCT_VAT_CATEGORY";
    public const string CodeFehlendeLeistungsart = "OSS_MISSING_SUPPLY_KIND";
    public const string CodeFreiePosition = "OSS_FREE_POSITION_UNCLASSIFIED";
    public const string CodeUneinheitlich = "OSS_MIXED_PRODUCT_VAT_CATEGORIES";

    /// <summary>
    /// Kategorie aus dem Position-Snapshot.
    ///
    /// Gilt fuer freie Positionen genauso wie fuer artikelbezogene.
    /// </summary>
    public static SteuerKategorieErgebnis Ermittle(DokumentPositionSnapshot snapshot, bool auslandsentscheidung)
    {
        // A missing snapshot yields default category and supply type. It is flagged for review
        // only when the decision concerns a foreign rate, and that flag is what sets both code and
        // reason.
        if (snapshot == null)
            return new SteuerKategorieErgebnis
            {
                PruefungNoetig = auslandsentscheidung,
                Code = auslandsentscheidung ? CodeFehlendeKategorie : null,
                Grund = auslandsentscheidung ? "Zu dieser Position liegt kein Beleg-Snapshot vor." : null
            };

        // Lies turns null or unknown text into the enum default instead of throwing, so corrupt
        // snapshot values end up in the Unclassified and Unknown checks below.
        ProductVatCategory kategorie = Lies<ProductVatCategory>(snapshot.SteuerKategorie);
        OssSupplyType leistungsart = Lies<OssSupplyType>(snapshot.OssLeistungsart);
        SteuerKategorieQuelle quelle = SteuerKategorieQuelle.Snapshot;
        ProductVatCategory? original = null;

        // A flagged override changes the reported source and exposes the value that was replaced.
        if (snapshot.SteuerKategorieIstUebersteuert)
        {
            quelle = SteuerKategorieQuelle.Uebersteuerung;
            original = Lies<ProductVatCategory>(snapshot.SteuerKategorieOriginal);
        }

        // An Unclassified category outranks the override, so the source becomes Fehlt even for an
        // overridden position.
        if (kategorie == ProductVatCategory.Unclassified)
            quelle = SteuerKategorieQuelle.Fehlt;

        // For a domestic decision the result is returned as read. Nothing is flagged, not even an
        // unclassified category or an unknown supply type.
        if (!auslandsentscheidung)
            return new SteuerKategorieErgebnis
            {
                Kategorie = kategorie, Leistungsart = leistungsart, Quelle = quelle, Original = original
            };

        if (kategorie == ProductVatCategory.Unclassified)
        {
            // A ProduktID of zero or less means the position has no article, which selects the
            // free-position code and message instead of the missing-article-category one.
            bool freieBezeichnung = snapshot.ProduktID <= 0;
            return new SteuerKategorieErgebnis
            {
                Leistungsart = leistungsart, Quelle = SteuerKategorieQuelle.Fehlt, PruefungNoetig = true,
                Code = freieBezeichnung ? CodeFreiePosition : CodeFehlendeKategorie,
                Grund = freieBezeichnung
                    ? $"Die freie Position \"{snapshot.Bezeichnung}\" hat keinen Artikelbezug und keine eigene " +
                      "steuerliche Kategorie. Aus Text oder Preis wird keine Kategorie abgeleitet."
                    : $"Fuer den Artikel \"{snapshot.ArtikelNr}\" ist keine steuerliche Produktkategorie gepflegt. " +
                      "Aus dem deutschen Steuersatz darf die auslaendische Kategorie nicht abgeleitet werden."
            };
        }

        // Reached only with a known category, so a position that lacks both values reports the
        // missing category, never the supply type.
        if (leistungsart == OssSupplyType.Unknown)
            return new SteuerKategorieErgebnis
            {
                Kategorie = kategorie, Quelle = quelle, Original = original, PruefungNoetig = true,
                Code = CodeFehlendeLeistungsart,
                Grund = $"Fuer \"{snapshot.Bezeichnung}\" ist nicht hinterlegt, ob es sich um eine Warenlieferung " +
                        "oder eine (elektronische) Dienstleistung handelt. Davon haengen Leistungsort und " +
                        "Schwellenrelevanz ab; aus Dateiformat oder Artikelnamen wird das nicht geschlossen."
            };

        // Reached only when a foreign decision has both a category and a known supply type.
        return new SteuerKategorieErgebnis
        {
            Kategorie = kategorie, Leistungsart = leistungsart, Quelle = quelle, Original = original,
            PruefungNoetig = false
        };
    }

    /// <summary>
    /// Zulaessig is false on every rejecting path, and Code and Grund stay empty when it is true.
    /// </summary>
    public sealed class UebersteuerungsPruefung
    {
        /// <summary>Nur gesetzt, wenn die Uebersteuerung zulaessig ist</summary>
        public bool Zulaessig { get; init; }
        public string Code { get; init; } = string.Empty;
        public string Grund { get; init; } = string.Empty;
    }

    /// <summary>
    /// Ist die Uebersteuerung zulaessig? Reine Regel, damit sie ohne Datenbank und UI geprueft
    /// werden kann.
    /// </summary>
    public static UebersteuerungsPruefung PruefeUebersteuerung(
        ProductVatCategory original,
        ProductVatCategory neu,
        string benutzer,
        string grund,
        bool hatRecht)
    {
        // The checks run in this order: permission, user, reason, target value, unchanged. Only
        // the first failure is reported.
        if (!hatRecht)
            return new UebersteuerungsPruefung
            {
                Code = CodeKeinUebersteuerungsrecht,
                Grund = "Fuer das Uebersteuern einer Steuerkategorie fehlt die Berechtigung Oss.OverrideTaxDecision."
            };

        if (string.IsNullOrWhiteSpace(benutzer))
            return new UebersteuerungsPruefung
            {
                Code = "OSS_OVERRIDE_NO_USER",
                Grund = "Eine Uebersteuerung ohne nachvollziehbaren Benutzer ist nicht zulaessig."
            };

        // The reason must have at least three characters after trimming. "ab" fails, while "  abc
        // " passes because it trims to "abc".
        if (string.IsNullOrWhiteSpace(grund) || grund.Trim().Length < 3)
            return new UebersteuerungsPruefung
            {
                Code = "OSS_OVERRIDE_NO_REASON",
                Grund = "Eine Uebersteuerung braucht eine fachliche Begruendung. Ohne Grund bliebe im Pruefpfad " +
                        "nur ein veraenderter Wert ohne Erklaerung."
            };

        // Resetting to Unclassified is refused even when the current value differs.
        if (neu == ProductVatCategory.Unclassified)
            return new UebersteuerungsPruefung
            {
                Code = "OSS_OVERRIDE_TO_UNCLASSIFIED",
                Grund = "Eine Uebersteuerung auf \"nicht klassifiziert\" ist keine Entscheidung. Wenn die " +
                        "Einstufung offen ist, gehoert die Position in die Pruefung."
            };

        // Compares against the value passed as original. Uebersteuere passes the current, possibly
        // already overridden category, so repeating the last override is refused.
        if (neu == original)
            return new UebersteuerungsPruefung
            {
                Code = "OSS_OVERRIDE_UNCHANGED", Grund = "Der uebersteuerte Wert entspricht dem urspruenglichen."
            };

        return new UebersteuerungsPruefung { Zulaessig = true };
    }

    /// <summary>
    /// Uebersteuert die Steuerkategorie einer Position und liefert den fachlichen Auditeintrag.
    ///
    /// Der urspruenglich ermittelte Wert bleibt im Snapshot stehen, denn ohne ihn zeigte der
    /// Pruefpfad nicht, dass eine Entscheidung geaendert wurde.
    /// </summary>
    public static OssAuditEintrag Uebersteuere(
        DokumentPositionSnapshot snapshot,
        ProductVatCategory neu,
        string benutzer,
        string grund,
        bool hatRecht,
        int firmaId,
        DateTime jetztUtc)
    {
        // Throws before validation, so a null snapshot never reaches PruefeUebersteuerung.
        if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

        // Validates against the category currently on the snapshot, not the stored original.
        UebersteuerungsPruefung pruefung = PruefeUebersteuerung(
            Lies<ProductVatCategory>(snapshot.SteuerKategorie), neu, benutzer, grund, hatRecht);

        // A rejected override throws with code and reason joined as "CODE: reason", and the
        // snapshot is left untouched.
        if (!pruefung.Zulaessig)
            throw new InvalidOperationException($"{pruefung.Code}: {pruefung.Grund}");

        // Only the first override records the original. After A to B and then B to C, the original
        // still reads A. A null category is stored as the text "Unclassified".
        if (!snapshot.SteuerKategorieIstUebersteuert)
            snapshot.SteuerKategorieOriginal = snapshot.SteuerKategorie ?? ProductVatCategory.Unclassified.ToString();

        // The enum name is stored as text, which is what Lies parses back in Ermittle.
        snapshot.SteuerKategorie = neu.ToString();
        snapshot.SteuerKategorieUebersteuertVon = benutzer;
        // The timestamp comes from the caller, so the snapshot and the audit entry carry the same
        // instant.
        snapshot.SteuerKategorieUebersteuertAm = jetztUtc;
        snapshot.SteuerKategorieUebersteuerungsGrund = grund.Trim();

        // The old value passed to the audit entry is the stored original, not the value just
        // replaced. On a second override from B to C it reads A.
        return OssAuditProtokoll.Eintrag(
            firmaId, OssAuditAktion.SteuerentscheidungUebersteuert, "DokumentPosition", snapshot.PositionId,
            jetztUtc, benutzer, "SteuerKategorie", snapshot.SteuerKategorieOriginal, snapshot.SteuerKategorie,
            grund.Trim(), null, "UI");
    }

    /// <summary>
    /// Kategorie und Leistungsart eines Belegs aus seinen Positionen.
    ///
    /// Alle Positionen muessen dieselbe Einstufung tragen: mischt ein Beleg Kategorien oder
    /// Warenlieferung und Dienstleistung, gehoert er in die Pruefung.
    /// </summary>
    public static BelegEinstufung FuerBeleg(IEnumerable<(ProductVatCategory Kategorie, OssSupplyType Leistungsart)> positionen)
    {
        // A null sequence is treated like an empty one, and the list is built once so the checks
        // below do not enumerate the input again.
        List<(ProductVatCategory Kategorie, OssSupplyType Leistungsart)> liste =
            positionen?.ToList() ?? new List<(ProductVatCategory, OssSupplyType)>();

        // With no positions, a default verdict comes back: no review, no code, default category
        // and supply type.
        if (liste.Count == 0)
            return new BelegEinstufung();

        // A single unclassified position flags the whole document, before any mix of categories is
        // examined.
        if (liste.Any(p => p.Kategorie == ProductVatCategory.Unclassified))
            return new BelegEinstufung
            {
                PruefungNoetig = true, Code = CodeFehlendeKategorie,
                Grund = "Mindestens eine Position des Belegs hat keine steuerliche Produktkategorie. " +
                        "Aus dem deutschen Steuersatz wird sie nicht abgeleitet."
            };

        // Distinct collapses repeats, so positions with categories A, A and B give two entries,
        // and the document is flagged as mixed.
        List<ProductVatCategory> kategorien =
            liste.Select(p => p.Kategorie).Distinct().ToList();

        if (kategorien.Count > 1)
            return new BelegEinstufung
            {
                PruefungNoetig = true, Code = CodeUneinheitlich,
                Grund = $"Der Beleg enthaelt Positionen verschiedener Steuerkategorien " +
                        $"({string.Join(", ", kategorien)}). Ein gemeinsamer auslaendischer Satz waere fuer " +
                        "einen Teil der Positionen falsch."
            };

        // Past the category checks, every position shares kategorien[0], which the next returns
        // reuse.
        List<OssSupplyType> leistungsarten = liste.Select(p => p.Leistungsart).Distinct().ToList();

        // Unknown is checked before mixing, so Goods and Unknown report the missing supply type,
        // not the mix.
        if (leistungsarten.Any(a => a == OssSupplyType.Unknown))
            return new BelegEinstufung
            {
                Kategorie = kategorien[0], PruefungNoetig = true, Code = CodeFehlendeLeistungsart,
                Grund = "Mindestens eine Position des Belegs hat keine hinterlegte Leistungsart."
            };

        // Two or more known supply types, such as a goods line beside a service line, are flagged
        // with the same mixed code used for categories.
        if (leistungsarten.Count > 1)
            return new BelegEinstufung
            {
                Kategorie = kategorien[0], PruefungNoetig = true, Code = CodeUneinheitlich,
                Grund = $"Der Beleg mischt Warenlieferung und Dienstleistung " +
                        $"({string.Join(", ", leistungsarten)}). Leistungsort und Schwellenrelevanz sind dafuer " +
                        "verschieden."
            };

        // One category and one known supply type remain, so both are taken from the single
        // distinct entry.
        return new BelegEinstufung { Kategorie = kategorien[0], Leistungsart = leistungsarten[0], PruefungNoetig = false };
    }

    /// <summary>Alle Steuerkategorien</summary>
    public static IReadOnlyList<ProductVatCategory> Katalog()
        => Enum.GetValues(typeof(ProductVatCategory)).Cast<ProductVatCategory>().ToList();

    /// <summary>Leistungsarten fuer die Auswahl an der Position</summary>
    public static IReadOnlyList<OssSupplyType> LeistungsartKatalog()
        => Enum.GetValues(typeof(OssSupplyType)).Cast<OssSupplyType>().ToList();

    /// <summary>
    /// Enum.TryParse returns false for null or unknown text, and the method then yields default(T)
    /// instead of an error.
    /// </summary>
    private static T Lies<T>(string wert) where T : struct, Enum
        => Enum.TryParse(wert, out T ergebnis) ? ergebnis : default;

    /// <summary>
    /// Has the same shape as the per-position result, minus source and original, because a document
    /// verdict does not carry override history.
    /// </summary>
    public sealed class BelegEinstufung
    {
        public ProductVatCategory Kategorie { get; init; }
        public OssSupplyType Leistungsart { get; init; }
        public bool PruefungNoetig { get; init; }
        public string Code { get; init; }
        public string Grund { get; init; }
    }
}

/// <summary>Regeln zur Herkunft des auslaendischen Satzes</summary>
public static class SteuersatzHerkunftRegel
{
    /// <summary>
    /// Darf diese Herkunft eine Auslandsentscheidung speisen? Reine Regel, eigenstaendig
    /// pruefbar.
    /// </summary>
    public static bool TraegtEntscheidung(SteuersatzHerkunft herkunft)
    {
        // Only these two origins can carry a foreign decision; every other origin, marketplace
        // values included, returns false.
        return herkunft == SteuersatzHerkunft.Entscheidung || herkunft == SteuersatzHerkunft.ManuellUebersteuert;
    }

    /// <summary>
    /// Angaben, die ein Marktplatz liefert, tragen die Entscheidung nicht, obwohl sie ein Wert sind.
    /// </summary>
    public static bool IstMarktplatzangabe(SteuersatzHerkunft herkunft)
    {
        // Covers three marketplace-related origins. ImportVoreinstellung and unlisted values are
        // neither decision-bearing nor marketplace data here.
        return herkunft == SteuersatzHerkunft.MarktplatzRohdaten
            || herkunft == SteuersatzHerkunft.MarktplatzEinbehalten
            || herkunft == SteuersatzHerkunft.FiktiverLieferer;
    }

    /// <summary>Darf diese Herkunft eine Auslandsentscheidung speisen?</summary>
    public static bool DarfAuslandsentscheidungSpeisen(SteuersatzHerkunft herkunft)
        => TraegtEntscheidung(herkunft);

    /// <summary>
    /// Befundcode, wenn ein Fremdsatz ohne verwertbare Herkunft vorliegt; null, wenn die Herkunft
    /// die Entscheidung traegt.
    /// </summary>
    public static string? Befund(SteuersatzHerkunft herkunft)
    {
        // Returns null exactly for the two origins TraegtEntscheidung accepts. Any value not
        // listed falls to the unknown-origin code, so a newly added origin gets a finding until it
        // is mapped.
        return herkunft switch
        {
            SteuersatzHerkunft.Entscheidung => null,
            SteuersatzHerkunft.ManuellUebersteuert => null,
            SteuersatzHerkunft.MarktplatzRohdaten => "OSS_RATE_FROM_MARKETPLACE_RAW",
            SteuersatzHerkunft.MarktplatzEinbehalten => "OSS_RATE_MARKETPLACE_COLLECTED",
            SteuersatzHerkunft.FiktiverLieferer => "OSS_RATE_DEEMED_SUPPLIER",
            SteuersatzHerkunft.ImportVoreinstellung => "OSS_RATE_IMPORT_DEFAULT",
            _ => "OSS_RATE_ORIGIN_UNKNOWN"
        };
    }
}

/// <summary>
/// Ein Datum, fuer das es wirklich einen Wert gibt.
/// </summary>
public static class TaxDatum
{
    /// <summary>Gibt es einen brauchbaren Wert?</summary>
    public static bool IstGesetzt(DateTime? datum) => BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(datum);

    /// <summary>
    /// Das Datum oder null, wenn es keinen brauchbaren Wert hat.
    /// </summary>
    public static DateTime? OderNull(DateTime? datum)
        => IstGesetzt(datum) ? datum : null;

    /// <summary>
    /// Ableitung: aus Belegdatum und Zahlungsziel.
    ///
    /// Ohne Belegdatum oder ohne Ziel gibt es keine ermittelte Faelligkeit.
    /// </summary>
    public static DateTime? AusZahlungsziel(DateTime? belegdatum, int zahlungszielInTagen)
    {
        // A term of zero or fewer days yields no due date, even when a document date exists.
        if (zahlungszielInTagen <= 0)
            return null;

        // The computed date is passed through OderNull again, so it must itself count as usable.
        // For example, a usable document date plus 14 days gives a date 14 days later. AddDays
        // throws ArgumentOutOfRangeException if the result would leave the DateTime range.
        return IstGesetzt(belegdatum)
            ? OderNull(belegdatum!.Value.AddDays(zahlungszielInTagen))
            : null;
    }
}
