/*
 * Looks up a VAT rate rule for a country, product category and tax point date in a list held in
 * memory, and wraps the outcome in a result that carries either the rule or a missing code and
 * reason. Resolve checks its inputs before searching, so an unusable country or an unset category
 * never reaches the rule list.
 */
namespace BribeRio.SharedModels.Tax;

public sealed class VatRateLookupResult
{
    /// <summary>Die gefundene (oder fehlende) Regel.</summary>
    public VatRateRule? Rule { get; init; }

    /// <summary>Ist eine passende Regel vorhanden?</summary>
    public bool Found => Rule is not null;

    /// <summary>Erzeugt ein erfolgreiches Lookup-Ergebnis mit Regel.</summary>
    public static VatRateLookupResult Treffer(VatRateRule rule) => new() { Rule = rule };

    /// <summary>Erzeugt ein fehlgeschlagenes Lookup-Ergebnis mit Fehlercode und -begruendung.</summary>
    public static VatRateLookupResult Fehlt(string code, string reason) => new()
    {
        MissingCode = code,
        MissingReason = reason
    };

    /// <summary>
    /// Both stay empty on a hit; Found looks only at Rule, not at these fields.
    /// </summary>
    public string MissingReason { get; init; } = string.Empty;
    public string MissingCode { get; init; } = string.Empty;
}

/// <summary>
/// Speicherinterner Satzlieferant fuer Tests und Simulation.
/// </summary>
public sealed class InMemoryVatRateProvider : IVatRateProvider
{
    private readonly List<VatRateRule> _rules;

    public InMemoryVatRateProvider(IEnumerable<VatRateRule>? rules = null)
    {
        // Copies the given rules into a new list, so later changes to the caller's collection
        // don't affect lookups; null yields an empty provider.
        _rules = rules?.ToList() ?? new List<VatRateRule>();
    }

    /// <summary>Gesamtanzahl der vorhandenen Regeln.</summary>
    public int Count => _rules.Count;

    public VatRateLookupResult Resolve(string countryIso2, ProductVatCategory category, DateTime taxPointDate)
    {
        // Normalizes case and surrounding whitespace, so " de " becomes "DE"; anything not two
        // characters long after that is rejected.
        var iso = (countryIso2 ?? string.Empty).Trim().ToUpperInvariant();
        if (iso.Length != 2)
            return VatRateLookupResult.Fehlt("OSS_RATE_COUNTRY_UNKNOWN", "Ohne Bestimmungsland kann kein Steuersatz ermittelt werden.");
        if (category == ProductVatCategory.Nicht_angegeben)
            return VatRateLookupResult.Fehlt("OSS_MISSING_PRODUCT_VAT_CATEGORY", $"Fuer {iso} ist keine steuerliche Produktkategorie gepflegt. Aus dem deutschen Steuersatz darf die auslaendische Kategorie nicht abgeleitet werden.");

        // When several rules are valid on the date, the one with the latest EffectiveFrom wins.
        var rule = _rules
            .Where(r => r.Country.Equals(iso, StringComparison.OrdinalIgnoreCase)
                        && r.VatCategory == category
                        && r.IstGueltigAm(taxPointDate))
            .OrderByDescending(r => r.EffectiveFrom)
            .FirstOrDefault();

        // A miss always reports the same code, but the reason distinguishes an empty directory
        // from a missing rule for this country, category and date.
        return rule is not null
            ? VatRateLookupResult.Treffer(rule)
            : VatRateLookupResult.Fehlt(
                "OSS_MISSING_FOREIGN_VAT_RATE",
                _rules.Count == 0
                    ? "Das Steuersatzverzeichnis ist noch nicht gepflegt. Vor dem produktiven OSS-Einsatz muessen die Saetze der Verbrauchsmitgliedstaaten aus amtlicher Quelle eingetragen werden."
                    : $"Fuer {iso}, Kategorie {category}, Stichtag {taxPointDate:dd.MM.yyyy} ist keine gueltige Steuersatzregel hinterlegt.");
    }

    /// <summary>Alle Regeln fuer ein bestimmtes Land (ISO-2).</summary>
    public IReadOnlyList<VatRateRule> ForCountry(string countryIso2)
    {
        var iso = (countryIso2 ?? string.Empty).Trim().ToUpperInvariant();
        return _rules.Where(r => r.Country.Equals(iso, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
