/*
 * Works out which special VAT treatment an original document carries so that a correction document
 * can inherit it, then applies that treatment to correction lines, line snapshots, the header rule
 * code and a corrected tax decision snapshot. Aus collects candidate categories in a fixed
 * priority order: a manual decision, then the decision's rule, then the calculation breakdown,
 * then the lines, then the document's tax case column. The first candidate wins, and disagreement
 * marks the context unclear. The instance methods only read the resulting immutable state, while
 * the static helpers derive categories from rule codes, tax cases or rates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Calculation;
using BribeRio.SharedModels.ERechnung;
using BribeRio.SharedModels.Tax;

namespace BribeRio.SharedModels.Services;

public sealed class KorrekturSteuerkontext
{
    /// <summary>
    /// Keys stored in UnklarSchluessel; Aus picks Widerspruch on conflicting sources, and Manuell
    /// or OhneGrund when nothing is found but zero-rate amount lines lack a category.
    /// </summary>
    public const string SchluesselUnklarOhneGrund = "Correction.Steuer.Unklar.OhneGrund";
    public const string SchluesselUnklarWiderspruch = "Correction.Steuer.Unklar.Widerspruch";
    public const string SchluesselUnklarManuell = "Correction.Steuer.Unklar.Manuell";

    /// <summary>
    /// Context with no category and source Keine, not unclear; Aus returns it for a null document.
    /// </summary>
    public static readonly KorrekturSteuerkontext Leer = new(null, null, KorrekturSteuerQuelle.Keine, false, null, null, null, null, null);

    KorrekturSteuerkontext(
        TaxCategory? kategorie,
        string? befreiungsgrund,
        KorrekturSteuerQuelle quelle,
        bool unklar,
        string? unklarSchluessel,
        string? ruleCode,
        string? kundeUstIdNrSnapshot,
        string? leistungsortIso2,
        DocumentTaxSnapshot? steuerentscheidung)
    {
        Kategorie = kategorie;
        Befreiungsgrund = befreiungsgrund;
        Quelle = quelle;
        Unklar = unklar;
        UnklarSchluessel = unklarSchluessel;
        RuleCode = ruleCode;
        KundeUstIdNrSnapshot = kundeUstIdNrSnapshot;
        LeistungsortIso2 = leistungsortIso2;
        Steuerentscheidung = steuerentscheidung;
    }
    public TaxCategory? Kategorie { get; }

    public string? Befreiungsgrund { get; }

    public KorrekturSteuerQuelle Quelle { get; }

    public bool Unklar { get; }

    public string? UnklarSchluessel { get; }

    public string? RuleCode { get; }

    public string? KundeUstIdNrSnapshot { get; }

    public string? LeistungsortIso2 { get; }

    public DocumentTaxSnapshot? Steuerentscheidung { get; }

    /// <summary>
    /// Only the exemption-style categories listed here let SetzeBelegkategorieAufNullsatzZeilen
    /// stamp the document category onto zero-rate lines.
    /// </summary>
    public bool IstReverseCharge => Kategorie == TaxCategory.ReverseCharge;

    public bool IstBefreiteBehandlung => Kategorie is TaxCategory.IntraCommunity
        or TaxCategory.Export or TaxCategory.SmallBusiness or TaxCategory.TravelAgency
        or TaxCategory.PrivateUse or TaxCategory.Export;

    public static KorrekturSteuerkontext Aus(Dokument? original)
    {
        if (original is null) return Leer;

        var rechenzeilen = (original.Positionen ?? new())
            .Where(IstRechenzeile)
            .ToList();

        var kandidaten = new List<(KorrekturSteuerQuelle Quelle, TaxCategory? Kategorie, string? Befreiungsgrund)>();
        var uneinig = false;
        var manuell = false;

        // A decision snapshot contributes at most one candidate, and it always comes first. A
        // manual category beats the rule, and a rate-type manual category is kept as null, meaning
        // no special treatment.
        var entscheidung = TaxDecisionSnapshotMapper.Deserialize(original.SteuerentscheidungSnapshotJson);
        if (entscheidung is not null)
        {
            if (entscheidung.ManualTaxCategory is { } manuelleKategorie)
            {
                kandidaten.Add((KorrekturSteuerQuelle.Manuell,
                    IstSatzkategorie(manuelleKategorie) ? null : manuelleKategorie,
                    Leer2Null(entscheidung.ManualTaxExemptionReason)));
            }
            else if (KategorieAusRegel(entscheidung.RuleCode, entscheidung.TaxCase) is (true, var ausRegel))
            {
                kandidaten.Add((KorrekturSteuerQuelle.Steuerentscheidung, ausRegel,
                    ausRegel is not null ? Leer2Null(entscheidung.PdfTaxNote) : null));
            }
            else
            {
                // Records a manual rule so that an incomplete result can later report the Manuell
                // key instead of OhneGrund.
                manuell = IstManuell(entscheidung.RuleCode);
            }
        }

        // Rate-type categories are ignored. Two or more distinct special categories in the
        // breakdown make the result contradictory without adding a candidate.
        var rechenzeilenKategorien = (original.CalculationSnapshot?.TaxBreakdown ?? new())
            .Where(b => b is not null && !IstSatzkategorie(b.Category))
            .GroupBy(b => b.Category)
            .ToList();
        if (rechenzeilenKategorien.Count == 1)
        {
            var erste = rechenzeilenKategorien[0].First();
            kandidaten.Add((KorrekturSteuerQuelle.Rechenspur, erste.Category,
                Leer2Null(erste.TaxExemptionReason) ?? Leer2Null(erste.LegalNote)));
        }
        else if (rechenzeilenKategorien.Count > 1) uneinig = true;

        var positionskategorien = rechenzeilen
            .Where(p => p.TaxCategory is not null && !IstSatzkategorie(p.TaxCategory.Value))
            .GroupBy(p => p.TaxCategory!.Value)
            .ToList();
        if (positionskategorien.Count == 1)
        {
            var erste = positionskategorien[0].First();
            kandidaten.Add((KorrekturSteuerQuelle.Positionen, erste.TaxCategory, Leer2Null(erste.TaxExemptionReason)));
        }
        else if (positionskategorien.Count > 1) uneinig = true;

        // The stored tax case code only counts when no decision snapshot exists, so it cannot
        // compete with a decision's rule.
        if (entscheidung is null && !string.IsNullOrWhiteSpace(original.SteuerfallCode)
            && Enum.TryParse<TaxCase>(original.SteuerfallCode.Trim(), ignoreCase: true, out var steuerfall)
            && KategorieAusRegel(null, steuerfall) is (true, var ausSteuerfall))
        {
            kandidaten.Add((KorrekturSteuerQuelle.Belegspalten, ausSteuerfall, null));
        }

        // The first candidate wins even when its category is null. For example, rule DE_STD adds
        // (Steuerentscheidung, null) and a breakdown holding IntraCommunity adds a second
        // candidate; IntraCommunity != null, so widerspruch is true.
        var gewinner = kandidaten.Count > 0
            ? kandidaten[0]
            : (KorrekturSteuerQuelle.Keine, (TaxCategory?)null, (string?)null);
        var widerspruch = uneinig || kandidaten.Skip(1).Any(k => k.Kategorie.HasValue
            && k.Kategorie != gewinner.Item2);

        // Incomplete means no source gave any candidate, yet some line at exactly 0% with a
        // quantity and a price has no category of its own.
        var unvollstaendig = kandidaten.Count == 0 && rechenzeilen.Any(p =>
            p.UmsatzsteuerProzent == 0m && TraegtBetrag(p) && p.TaxCategory is null);

        var unklar = widerspruch || unvollstaendig;
        var grund = widerspruch
            ? SchluesselUnklarWiderspruch
            : unvollstaendig
                ? (manuell ? SchluesselUnklarManuell : SchluesselUnklarOhneGrund)
                : null;

        return new KorrekturSteuerkontext(
            gewinner.Item2,
            gewinner.Item2 is null ? null : gewinner.Item3,
            gewinner.Item1,
            unklar,
            grund,
            Leer2Null(entscheidung?.RuleCode),
            Leer2Null(original.KundeUstIdNrSnapshot) ?? Leer2Null(entscheidung?.KundeUstIdNr),
            Leer2Null(original.LeistungsortIso2) ?? Leer2Null(entscheidung?.LeistungsortIso2),
            entscheidung);
    }

    /// <summary>
    /// Returns whether the treatment is known, plus the special category or null for normal rates.
    /// A recognised rule code (trimmed, case-insensitive) decides alone, so "eu_rc " gives (true,
    /// IntraCommunity). MANUAL codes return unknown without consulting the tax case. Any other code
    /// falls through to the tax case, and an unlisted or null case gives (false, null).
    /// </summary>
    public static (bool Bekannt, TaxCategory? Kategorie) KategorieAusRegel(string? ruleCode, TaxCase? taxCase)
    {
        switch ((ruleCode ?? string.Empty).Trim().ToUpperInvariant())
        {
            case "RC_SERVICE":
                return (true, TaxCategory.ReverseCharge);
            case "EU_IGL":
            case "EU_RC":
                return (true, TaxCategory.IntraCommunity);
            case "EXPORT":
            case "EXPORT_MANUAL":
                return (true, TaxCategory.Export);
            case "DE_KU":
                return (true, TaxCategory.SmallBusiness);
            case "EU_OSS":
            case "EU_DEST_NATIONAL":
                return (true, TaxCategory.OssDestination);
            case "DE_STD":
            case "DE_RED":
            case "EU_B2C":
                return (true, null);
            case "MANUAL":
            case "MANUAL_CHECK":
                return (false, null);
        }

        return taxCase switch
        {
            TaxCase.ReverseChargeService => (true, TaxCategory.ReverseCharge),
            TaxCase.EuB2BIntraCommunitySupply => (true, TaxCategory.IntraCommunity),
            TaxCase.ThirdCountryExport => (true, TaxCategory.Export),
            TaxCase.SmallBusiness => (true, TaxCategory.SmallBusiness),
            TaxCase.DomesticGermany or TaxCase.DomesticReduced or TaxCase.DomesticWithForeignCustomer or TaxCase.EuB2C
                => (true, null),
            _ => (false, null)
        };
    }

    /// <summary>
    /// A line's own category always wins; otherwise the document category applies only when
    /// PasstZumSatz accepts the line's rate.
    /// </summary>
    public TaxCategory? KategorieFuer(DokumentPositionSnapshot? position)
    {
        if (position is null) return null;
        if (position.TaxCategory is { } eigene) return eigene;
        if (Kategorie is { } fuerBeleg && InvoiceLineMapper.PasstZumSatz(fuerBeleg, position.UmsatzsteuerProzent)) return fuerBeleg;
        return null;
    }

    public TaxCategory? KategorieFuerSatz(decimal satz)
    {
        if (Kategorie is { } k && InvoiceLineMapper.PasstZumSatz(k, satz)) return k;
        return null;
    }

    public string? BefreiungsgrundFuer(DokumentPositionSnapshot? position)
    {
        if (position is null) return null;
        // A line with its own category keeps only its own reason, even if that is empty; the
        // document reason is used only where the document category was applied.
        if (position.TaxCategory is not null) return Leer2Null(position.TaxExemptionReason);
        return KategorieFuer(position) is not null ? Befreiungsgrund : null;
    }

    public void UebertrageAuf(Produkt zeile, DokumentPositionSnapshot? original)
    {
        if (zeile is null || original is null) return;
        // An existing category on the target line is never overwritten.
        if (zeile.PositionTaxCategory is not null) return;
        var kategorie = KategorieFuer(original);
        if (kategorie is null) return;
        zeile.PositionTaxCategory = kategorie;
        zeile.PositionTaxExemptionReason = BefreiungsgrundFuer(original);
    }

    public void UebertrageAuf(IList<Produkt>? zeilen, IReadOnlyList<DokumentPositionSnapshot>? quellen)
    {
        if (zeilen is null || quellen is null) return;

        var quellenListe = quellen.Where(q => q is not null).ToList();
        // Sources are matched by PositionId with ordinal comparison, and the first of any
        // duplicate ids wins.
        var nachId = quellenListe.Where(q => !string.IsNullOrWhiteSpace(q.PositionId))
            .GroupBy(q => q.PositionId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var gleicheReihenfolge = quellenListe.Count == zeilen.Count;

        for (var i = 0; i < zeilen.Count; i++)
        {
            var zeile = zeilen[i];
            if (zeile is null) continue;

            // The reference id is preferred over the line's own id. A line with an id that matches
            // no source receives nothing rather than falling back to its position.
            var verweis = !string.IsNullOrWhiteSpace(zeile.BezugsDokumentPositionId)
                ? zeile.BezugsDokumentPositionId
                : zeile.DokumentPositionId;
            if (!string.IsNullOrWhiteSpace(verweis))
            {
                if (nachId.TryGetValue(verweis!, out var quelle)) UebertrageAuf(zeile, quelle);
            }
            else if (gleicheReihenfolge && string.IsNullOrWhiteSpace(quellenListe[i].PositionId))
            {
                UebertrageAuf(zeile, quellenListe[i]);
            }
        }
    }

    public List<DokumentPositionSnapshot> MitKategorien(IEnumerable<DokumentPositionSnapshot>? positionen)
        => (positionen ?? Enumerable.Empty<DokumentPositionSnapshot>())
            .Where(p => p is not null)
            .Select(p =>
            {
                // The category is added to the copy, leaving the caller's snapshot objects
                // unchanged; the category is looked up on the original p.
                var kopie = p.Clone();
                if (kopie.TaxCategory is null && KategorieFuer(p) is { } k)
                {
                    kopie.TaxCategory = k;
                    kopie.TaxExemptionReason = BefreiungsgrundFuer(p);
                }
                return kopie;
            })
            .ToList();

    public string? RegelcodeFuerKopf()
    {
        // The stored rule code is kept unless it is blank or manual, or the decision carries a
        // manual category. Otherwise the code is rebuilt from the winning category, and
        // normal-rate categories give null.
        if (!string.IsNullOrWhiteSpace(RuleCode)
            && !string.Equals(RuleCode, "MANUAL", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(RuleCode, "MANUAL_CHECK", StringComparison.OrdinalIgnoreCase)
            && Steuerentscheidung?.ManualTaxCategory is null)
        {
            return RuleCode;
        }

        return Kategorie switch
        {
            TaxCategory.ReverseCharge => "RC_SERVICE",
            TaxCategory.IntraCommunity => "EU_IGL",
            TaxCategory.Export => "EXPORT",
            TaxCategory.SmallBusiness => "DE_KU",
            TaxCategory.OssDestination => "EU_OSS",
            _ => null
        };
    }

    public static void SetzeNullsatzKategorie(IEnumerable<DokumentPositionSnapshot>? positionen,
        TaxCategory kategorie, string? befreiungsgrund)
    {
        foreach (var position in positionen ?? Enumerable.Empty<DokumentPositionSnapshot>())
        {
            if (position is null) continue;
            // Only lines at exactly 0% with no category are changed; the list's own objects are
            // mutated.
            if (position.TaxCategory is not null || position.UmsatzsteuerProzent != 0m) continue;

            position.TaxCategory = kategorie;
            position.TaxExemptionReason = Leer2Null(befreiungsgrund);
        }
    }

    public static string? KaeuferUstIdFuerERechnung(bool reverseCharge, string? snapshotUstId,
        string? belegUstId, string? kundeUmsatzsteuerId, string? kundeUstIdNr)
        => !reverseCharge
            ? kundeUmsatzsteuerId
            : Leer2Null(snapshotUstId) ?? Leer2Null(belegUstId) ?? Leer2Null(kundeUmsatzsteuerId) ?? Leer2Null(kundeUstIdNr);

    public void SetzeBelegkategorieAufNullsatzZeilen(IEnumerable<DokumentPositionSnapshot>? positionen)
    {
        if (!IstBefreiteBehandlung || Kategorie is not { } kategorie) return;
        SetzeNullsatzKategorie(positionen, kategorie, Befreiungsgrund);
    }

    public static DocumentTaxSnapshot? ErbeFuerKorrektur(Dokument? original, SteuerkorrekturDokumentation? steuerkorrektur,
        string benutzer, DateTime zeitpunktUtc)
    {
        // Without a stored decision there is nothing to inherit, so the correction gets no
        // snapshot.
        var wiederhergestellt = TaxDecisionSnapshotMapper.Deserialize(original?.SteuerentscheidungSnapshotJson);
        if (wiederhergestellt is null) return null;

        if (steuerkorrektur?.IstVollstaendig != true || steuerkorrektur.NeuBehandlung?.Steuersatz is not { } satz)
            return wiederhergestellt;

        var kontext = Aus(original);
        // Category precedence: the correction's explicit category, then the document category if
        // it fits the new rate, then the category derived from the rate alone.
        var kategorie = steuerkorrektur.NeuBehandlung.Kategorie is { } korrekturKategorie
            ? korrekturKategorie
            : kontext.Kategorie is { } belegKategorie && InvoiceLineMapper.PasstZumSatz(belegKategorie, satz)
                ? belegKategorie
                : InvoiceLineMapper.ResolveCategoryFromRate(satz);
        // If the rate is unchanged and the category matches what the original already implied, the
        // restored snapshot is returned as is instead of recording an override.
        if ((decimal)wiederhergestellt.MwStSatz == satz
            && (kontext.Kategorie ?? InvoiceLineMapper.ResolveCategoryFromRate(satz)) == kategorie)
        {
            return wiederhergestellt;
        }

        // The override reason is "Steuerkorrektur", with the correction case appended when one is
        // given.
        var grund = string.IsNullOrWhiteSpace(steuerkorrektur.Fall)
            ? "Steuerkorrektur"
            : "Steuerkorrektur: " + steuerkorrektur.Fall;
        return TaxDecisionSnapshotMapper.MitUebersteuerung(
            wiederhergestellt, (double)satz, kategorie, steuerkorrektur.NeuBehandlung.Befreiungsgrund,
            grund, benutzer, zeitpunktUtc);
    }

    public static bool NeuentscheidungWeichtAb(DocumentTaxSnapshot? wiederhergestellt, TaxDecisionResult? neu)
    {
        if (wiederhergestellt is null || neu is null) return false;
        // A rate change beyond 0.0001 counts as a deviation before categories are compared.
        if (Math.Abs(wiederhergestellt.MwStSatz - neu.MwStSatz) > 0.0001) return true;

        // Categories are compared only when both sides are known. For example, at 19% an old
        // RC_SERVICE gives ReverseCharge and a new DE_STD gives null, so this returns true. An old
        // MANUAL rule without a manual category is unknown, so it returns false.
        var (bekanntAlt, katAlt) = wiederhergestellt.ManualTaxCategory is { } manuellAlt
            ? (true, IstSatzkategorie(manuellAlt) ? (TaxCategory?)null : manuellAlt)
            : KategorieAusRegel(wiederhergestellt.RuleCode, wiederhergestellt.TaxCase);
        var (bekanntNeu, katNeu) = KategorieAusRegel(neu.RuleCode, neu.TaxCase);

        return bekanntAlt && bekanntNeu && katAlt != katNeu;
    }

    /// <summary>
    /// The rule or tax case decides first; the rate is consulted only when they yield no special
    /// category.
    /// </summary>
    public static TaxCategory? KategorieFuerAnzeige(string? ruleCode, TaxCase taxCase, double satz)
    {
        var (_, kategorie) = KategorieAusRegel(ruleCode, taxCase);
        return kategorie ?? InvoiceLineMapper.ResolveCategoryFromRate((decimal)satz);
    }

    static bool IstSatzkategorie(TaxCategory kategorie) => InvoiceLineMapper.IstSatzkategorie(kategorie);

    static bool IstManuell(string? ruleCode)
        => string.Equals(ruleCode?.Trim(), "MANUAL", StringComparison.OrdinalIgnoreCase)
           || string.Equals(ruleCode?.Trim(), "MANUAL_CHECK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lines typed "Leerzeile" (any case) are not calculation lines and are skipped when looking
    /// for categories and incomplete lines.
    /// </summary>
    static bool IstRechenzeile(DokumentPositionSnapshot p)
        => p is not null && !string.Equals(p.Zeilentyp, "Leerzeile", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A line carries an amount when its quantity is non-zero and either its net or gross unit
    /// price is non-zero.
    /// </summary>
    static bool TraegtBetrag(DokumentPositionSnapshot p)
        => p.Anzahl != 0m && (p.EinzelpreisNetto != 0m || p.EinzelpreisBrutto != 0m);

    /// <summary>
    /// Blank or whitespace becomes null, and any other value is trimmed.
    /// </summary>
    static string? Leer2Null(string? wert) => string.IsNullOrWhiteSpace(wert) ? null : wert.Trim();
}
