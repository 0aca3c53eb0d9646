/*
 * Looks up a VAT rate in an in-memory list of rules by country, product category and tax point
 * date. Resolve trims and upper-cases the country code. It rejects codes that are not two letters
 * and the Unclassified category with their own error codes. Among the rules valid on the date, it
 * returns the one with the latest EffectiveFrom. The rule list is copied once in the constructor
 * and not modified by any shown member, so Count, ForCountry and Resolve all read the same rules.
 */
namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Steuersatzverzeichnis im Speicher.
/// </summary>
public sealed class InMemoryVatRateProvider : IVatRateProvider
{
    private readonly List<VatRateRule> _rules;

    public InMemoryVatRateProvider(IEnumerable<VatRateRule>? rules = null)
    {
        // A null argument gives an empty list; every otherwise valid lookup then fails with
        // OSS_MISSING_FOREIGN_VAT_RATE and the "not yet maintained" message.
        _rules = rules?.ToList() ?? new List<VatRateRule>();
    }

    /// <summary>Anzahl hinterlegter Regeln ueber alle Laender.</summary>
    public int Count => _rules.Count;

    public VatRateLookupResult Resolve(string? countryIso2, ProductVatCategory category, DateTime taxPointDate)
    {
        // " de " becomes "DE"; null becomes an empty string and fails the length check below.
        var iso = (countryIso2 ?? string.Empty).Trim().ToUpperInvariant();
        if (iso.Length != 2)
        {
            return VatRateLookupResult.Fehlt(
                "OSS_RATE_COUNTRY_UNKNOWN",
                "Ohne Bestimmungsland kann kein Steuersatz ermittelt werden.");
        }

        if (category == ProductVatCategory.Unclassified)
        {
            return VatRateLookupResult.Fehlt(
                "OSS_MISSING_PRODUCT_VAT_CATEGORY",
                $"Fuer {iso} ist keine steuerliche Produktkategorie gepflegt. Aus dem deutschen Steuersatz darf die auslaendische Kategorie nicht abgeleitet werden.");
        }

        // When rules overlap, e.g. one effective from 2024-01-01 and one from 2025-01-01 both
        // valid on 2025-03-01, the 2025 rule wins; on equal dates the stable sort keeps the one
        // added first.
        var treffer = _rules
            .Where(r => r.Country.Equals(iso, StringComparison.OrdinalIgnoreCase)
                     && r.VatCategory == category
                     && r.IstGueltigAm(taxPointDate))
            .OrderByDescending(r => r.EffectiveFrom)
            .FirstOrDefault();

        if (treffer is not null)
        {
            return VatRateLookupResult.Treffer(treffer);
        }

        return VatRateLookupResult.Fehlt(
            "OSS_MISSING_FOREIGN_VAT_RATE",
            _rules.Count == 0
                ? "Das Steuersatzverzeichnis ist noch nicht gepflegt. Vor dem produktiven OSS-Einsatz muessen die Saetze der Verbrauchsmitgliedstaaten aus amtlicher Quelle eingetragen werden."
                : $"Fuer {iso}, Kategorie {category}, Stichtag {taxPointDate:dd.MM.yyyy} ist keine " +
                  $"gueltige Steuersatzregel hinterlegt.");
    }

    /// <summary>Alle hinterlegten Regeln eines Landes (fuer Pruefungen).</summary>
    public IReadOnlyList<VatRateRule> ForCountry(string? countryIso2)
    {
        var iso = (countryIso2 ?? string.Empty).Trim().ToUpperInvariant();
        // Unlike Resolve, there is no length check here, so an empty or malformed code yields an
        // empty new list.
        return _rules.Where(r => r.Country.Equals(iso, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
