namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Amtliche Registrierung des leistenden Unternehmers in einem Mitgliedstaat.
/// Diese Klasse kennt keine Datenbank.
/// </summary>
public sealed class VatEstablishment
{
    public int Id { get; init; }
    public int CompanyId { get; init; }

    /// <summary>ISO 3166-1 alpha-2.</summary>
    public string Country { get; init; } = string.Empty;

    public string? Address { get; init; }
    public string? PostalCode { get; init; }
    public VatEstablishmentType Type { get; init; }
    public string? VatId { get; init; }
    public string? TaxNumber { get; init; }

    public DateTime? EffectiveFrom { get; init; }
    public DateTime? EffectiveUntil { get; init; }

    public bool IsFixedEstablishmentForServices { get; init; }
    public bool CanDispatchGoods { get; init; }
    public bool IsDeclaredInOssRegistration { get; init; }
    public DateTime? OssRegistrationDeclarationDate { get; init; }

    /// <summary>
    /// Compares calendar dates only, and both ends are inclusive. A missing bound leaves that side
    /// open, so with neither bound set the entry is always valid.
    /// </summary>
    public bool IstGueltigAm(DateTime stichtag)
    {
        if (EffectiveFrom.HasValue && stichtag.Date < EffectiveFrom.Value.Date) return false;
        if (EffectiveUntil.HasValue && stichtag.Date > EffectiveUntil.Value.Date) return false;
        return true;
    }
}

/// <summary>Reine Fachregeln fuer die Geschaeftsstaettenentscheidung.</summary>
public static class VatEstablishmentRules
{
    /// <summary>Prueft, ob eine wirksame feste Niederlassung fuer Dienstleistungen im angegebenen Land vorliegt (§3a Abs. 2 UStG).</summary>
    public static bool HatFesteNiederlassungFuerDienstleistungen(
        IEnumerable<VatEstablishment>? establishments,
        string? countryIso2,
        DateTime stichtag)
    {
        var iso = (countryIso2 ?? string.Empty).Trim();
        // A null, empty or non-two-letter code never matches.
        if (iso.Length != 2 || establishments is null) return false;
        // Head office alone does not count here; only entries flagged as a fixed establishment for
        // services count.
        return establishments.Any(e => e.IsFixedEstablishmentForServices
            && e.Country.Equals(iso, StringComparison.OrdinalIgnoreCase)
            && e.IstGueltigAm(stichtag));
    }

    /// <summary>Zaehlt die wirksamen Ansaessigkeitsstaaten (Hauptsitz und feste Niederlassungen fuer Dienstleistungen).</summary>
    public static int ZahlDerAnsaessigkeitsstaaten(
        IEnumerable<VatEstablishment>? establishments, DateTime stichtag)
    {
        // Head office and fixed establishments count together; the country is trimmed and
        // upper-cased before Distinct, so "de" and "DE " are one state. Entries whose code is not
        // two letters are dropped.
        if (establishments is null) return 0;
        return establishments
            .Where(e => e.IstGueltigAm(stichtag) && (e.Type == VatEstablishmentType.HeadOffice || e.IsFixedEstablishmentForServices))
            .Select(e => e.Country.Trim().ToUpperInvariant())
            .Where(c => c.Length == 2)
            .Distinct()
            .Count();
    }

    /// <summary>
    /// Prueft, ob im Versandland ein wirksames, in der OSS-Registrierung erklaertes
    /// Versandlager besteht. Liefert null, wenn ja, sonst den Blockgrund.
    /// </summary>
    public static string? PruefeVersandlager(
        IEnumerable<VatEstablishment>? establishments, string? dispatchCountryIso2, DateTime stichtag)
    {
        var iso = (dispatchCountryIso2 ?? string.Empty).Trim();
        // Unknown country is checked first, so this code wins even when no establishments exist.
        if (iso.Length != 2) return "OSS_DISPATCH_COUNTRY_UNKNOWN";
        var lager = establishments?
            .Where(e => e.Country.Equals(iso, StringComparison.OrdinalIgnoreCase)
                        && e.CanDispatchGoods && e.IstGueltigAm(stichtag))
            .ToList() ?? new List<VatEstablishment>();
        // No active dispatching facility in that country is reported before the OSS-declaration
        // check.
        if (lager.Count == 0) return "OSS_DISPATCH_FACILITY_NOT_REGISTERED";
        // One declared facility is enough to pass; the block is raised only when every matching
        // facility is undeclared.
        return lager.All(e => !e.IsDeclaredInOssRegistration)
            ? "OSS_DISPATCH_FACILITY_NOT_DECLARED" : null;
    }
}
