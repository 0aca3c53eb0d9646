/*
 * Describes a company's establishments per country, with validity dates and OSS-related flags, and
 * answers OSS questions about them for a given day. Each rule first filters by IstGueltigAm, then
 * checks the country and the relevant flag. The questions are: is there a fixed establishment for
 * services in a country, how many distinct countries have a head office or fixed establishment,
 * and does a dispatch site exist there and is it declared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Landbezogene Niederlassung für den OSS.
/// </summary>
public sealed class VatEstablishment
{
    public int Id { get; init; }
    public int CompanyId { get; init; }
    public string Country { get; init; } = string.Empty;
    public string? Address { get; init; }
    public string? PostalCode { get; init; }
    public VatEstablishmentType Type { get; init; }
    public string? VatId { get; init; }
    public string? TaxNumber { get; init; }
    public DateTime? EffectiveFrom { get; init; }
    public DateTime? EffectiveUntil { get; init; }

    /// <summary>
    /// Feste Niederlassung für Dienstleistungen.
    /// </summary>
    public bool IsFixedEstablishmentForServices { get; init; }
    /// <summary>
    /// Warendisposition von diesem Ort aus.
    /// </summary>
    public bool CanDispatchGoods { get; init; }
    public bool IsDeclaredInOssRegistration { get; init; }
    public DateTime? OssRegistrationDeclarationDate { get; init; }

    /// <summary>
    /// Compares dates only; both bounds are inclusive and a missing bound is treated as open.
    /// </summary>
    public bool IstGueltigAm(DateTime stichtag)
    {
        if (EffectiveFrom.HasValue && stichtag.Date < EffectiveFrom.Value.Date)
            return false;
        return !EffectiveUntil.HasValue || stichtag.Date <= EffectiveUntil.Value.Date;
    }
}

/// <summary>Prüfregeln zu Niederlassungen für den OSS.</summary>
public static class VatEstablishmentRules
{
    public static bool HatFesteNiederlassungFuerDienstleistungen(
        IEnumerable<VatEstablishment>? establishments, string? countryIso2, DateTime stichtag)
    {
        if (establishments == null)
            return false;
        // A null country, or one that is not two characters after trimming, yields false rather
        // than an exception.
        var iso = (countryIso2 ?? string.Empty).Trim();
        if (iso.Length != 2)
            return false;
        return establishments.Any(e => e.IsFixedEstablishmentForServices
            && e.Country.Equals(iso, StringComparison.OrdinalIgnoreCase) && e.IstGueltigAm(stichtag));
    }

    public static int ZahlDerAnsaessigkeitsstaaten(IEnumerable<VatEstablishment>? establishments, DateTime stichtag)
    {
        if (establishments == null)
            return 0;
        // Countries are trimmed and uppercased before Distinct, so "de" and "DE " count once, and
        // entries that are not two letters are dropped. For example, a head office and a fixed
        // establishment in the same country give 1.
        return establishments
            .Where(e => e.IstGueltigAm(stichtag) && (e.Type == VatEstablishmentType.HeadOffice || e.IsFixedEstablishmentForServices))
            .Select(e => e.Country.Trim().ToUpperInvariant())
            .Where(c => c.Length == 2)
            .Distinct()
            .Count();
    }

    /// <summary>
    /// Prüft, ob im Abgangsland eine am Stichtag gültige, versandfähige Niederlassung besteht
    /// und ob sie in der OSS-Registrierung erklärt ist.
    /// </summary>
    /// <returns><c>null</c>, wenn die Lagernachweise fachlich hinreichend erscheinen; sonst ein stabiler Prüfcode.</returns>
    public static string? PruefeVersandlager(
        IEnumerable<VatEstablishment>? establishments, string? dispatchCountryIso2, DateTime stichtag)
    {
        var iso = (dispatchCountryIso2 ?? string.Empty).Trim();
        if (iso.Length != 2)
            return "OSS_DISPATCH_COUNTRY_UNKNOWN";

        var nachweise = establishments?
            .Where(e => e.Country.Equals(iso, StringComparison.OrdinalIgnoreCase) && e.CanDispatchGoods && e.IstGueltigAm(stichtag))
            .ToList() ?? [];
        // Codes are checked in this order: unknown country, no valid dispatch-capable site in that
        // country, none of those sites declared. One declared site among several is enough to
        // return null.
        if (nachweise.Count == 0)
            return "OSS_DISPATCH_FACILITY_NOT_REGISTERED";
        if (nachweise.All(e => !e.IsDeclaredInOssRegistration))
            return "OSS_DISPATCH_FACILITY_NOT_DECLARED";
        return null;
    }
}
