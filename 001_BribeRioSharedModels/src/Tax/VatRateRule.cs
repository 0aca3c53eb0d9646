/*
 * Holds one dated rate rule per country, product category and rate type. A lookup result either
 * carries the rule that was found or a code and reason for its absence.
 */
using System;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Zeitlich gültige, amtlich referenzierte Regelstruktur für abgeleitete Mehrwertsteuersätze.
/// </summary>
public sealed class VatRateRule
{
    public string Country { get; init; } = string.Empty;
    public ProductVatCategory VatCategory { get; init; }
    public VatRateType RateType { get; init; }
    public decimal Rate { get; init; }
    /// <summary>
    /// Defaults to a fixed early date, so a rule without an explicit start is valid from then on.
    /// </summary>
    public DateTime EffectiveFrom { get; init; } = new(1900, 1, 1);
    public DateTime? EffectiveUntil { get; init; }
    public string Source { get; init; } = string.Empty;
    public string RuleVersion { get; init; } = "EU_OSS_DE_2026";
    public string? SourceVersion { get; init; }
    public DateTime? ReviewedAt { get; init; }
    public string? ReviewedBy { get; init; }

    /// <summary>
    /// Built from country, category, rate type, start date as yyyyMMdd and version. Rate, end date
    /// and source do not change it.
    /// </summary>
    public string RuleId => $"{Country}:{VatCategory}:{RateType}:{EffectiveFrom:yyyyMMdd}:{RuleVersion}";

    public bool IstGueltigAm(DateTime stichtag)
        => stichtag.Date >= EffectiveFrom.Date && (!EffectiveUntil.HasValue || stichtag.Date <= EffectiveUntil.Value.Date);
}

public sealed class VatRateLookupResult
{
    public VatRateRule? Rule { get; init; }
    public string MissingReason { get; init; } = string.Empty;
    public string MissingCode { get; init; } = string.Empty;
    /// <summary>
    /// Derived from Rule, so Fehlt results report false and Treffer results report true.
    /// </summary>
    public bool Found => Rule != null;

    public static VatRateLookupResult Treffer(VatRateRule rule) => new() { Rule = rule };
    public static VatRateLookupResult Fehlt(string code, string reason) => new() { MissingCode = code, MissingReason = reason };
}
