namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Steuersatzregel eines Landes fuer eine Produktkategorie mit Gueltigkeitszeitraum.
/// </summary>
public sealed class VatRateRule
{
    /// <summary>Land (ISO-2).</summary>
    public string Country { get; init; } = string.Empty;

    /// <summary>
    /// Together with country and date this is the lookup key in the provider.
    /// </summary>
    public ProductVatCategory VatCategory { get; init; }
    public VatRateType RateType { get; init; }
    /// <summary>
    /// Percent value, in the same units as the UStVA rate, for example 19m.
    /// </summary>
    public decimal Rate { get; init; }

    /// <summary>Gilt die Regel ab diesem Datum?</summary>
    public DateTime EffectiveFrom { get; init; } = new DateTime(1900, 1, 1);
    /// <summary>Gilt die Regel bis zu diesem Datum? (null = offen)</summary>
    public DateTime? EffectiveUntil { get; init; }

    /// <summary>Amtliche oder sonstige Herkunft der Regel.</summary>
    public string Source { get; init; } = string.Empty;
    /// <summary>
    /// Audit data only; RuleId and the lookup ignore these fields.
    /// </summary>
    public string? SourceVersion { get; init; }
    public DateTime? ReviewedAt { get; init; }
    public string? ReviewedBy { get; init; }

    /// <summary>Version der Regelbasis.</summary>
    public string RuleVersion { get; init; } = "EU_OSS_DE_2026";

    /// <summary>Stabile Kennung aus Land, Kategorie, Satzart, Beginn und Regelversion.</summary>
    public string RuleId => $"{Country}:{VatCategory}:{RateType}:{EffectiveFrom:yyyyMMdd}:{RuleVersion}";

    /// <summary>Gilt die Regel am angegebenen Stichtag?</summary>
    public bool IstGueltigAm(DateTime stichtag)
    {
        // The default start of 1900-01-01 makes a rule with no start date valid for every
        // realistic date.
        if (stichtag.Date < EffectiveFrom.Date) return false;
        if (EffectiveUntil.HasValue && stichtag.Date > EffectiveUntil.Value.Date) return false;
        return true;
    }
}

/// <summary>
/// Steuerrechtliches Gebiet mit Gueltigkeitszeitraum und Postleitzahl-Praefixen.
/// </summary>
public sealed class VatTerritory
{
    /// <summary>LAND (ISO-2), z.B. "DE" fuer Deutschland oder "FR" fuer Frankreich.</summary>
    public string CountryCode { get; init; } = string.Empty;

    /// <summary>Gebietscode.</summary>
    public string TerritoryCode { get; init; } = string.Empty;

    /// <summary>Anzeigename, z.B. "Unionsgebiet Deutschland".</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Ist das Land Mitgliedstaat der Europaeischen Union?</summary>
    public bool IsEuMember { get; init; }

    /// <summary>Gehoert es zum Gebiet der Mehrwertsteuer in der EU?</summary>
    public bool IsEuVatTerritory { get; init; }

    /// <summary>Gehoert es zum Zollgebiet der EU?</summary>
    public bool IsEuCustomsTerritory { get; init; }

    /// <summary>Ist in der EU wie Warenbereich behandelt, aber nicht zum EU-Mehrwertsteuergebiet gehoerend (Andorra, San Marino)?</summary>
    public bool IsGoodsOnlyEuTreatment { get; init; }

    /// <summary>Seltene/ausgenommene Regionen, die eine manuelle Pruefung benoetigen (Livigno, Campione d'Italia, Helgoland).</summary>
    public bool RequiresManualCheck { get; init; }

    /// <summary>
    /// Empty means PasstZuPlz never matches, so the territory cannot be picked by postcode.
    /// </summary>
    public IReadOnlyList<string> PostalCodePrefixes { get; init; } = Array.Empty<string>();

    /// <summary>Gilt die Regel ab diesem Datum?</summary>
    public DateTime EffectiveFrom { get; init; } = new DateTime(1900, 1, 1);
    /// <summary>Gilt die Regel bis zu diesem Datum? (null = offen)</summary>
    public DateTime? EffectiveUntil { get; init; }

    /// <summary>Gilt die Regel am angegebenen Stichtag?</summary>
    public bool IstGueltigAm(DateTime stichtag)
    {
        // Same inclusive, date-only rule as VatRateRule.IstGueltigAm.
        if (stichtag.Date < EffectiveFrom.Date) return false;
        if (EffectiveUntil.HasValue && stichtag.Date > EffectiveUntil.Value.Date) return false;
        return true;
    }


    /// <summary>Version der Regelbasis.</summary>
    public string RuleVersion { get; init; } = "EU_OSS_DE_2026";
    /// <summary>Amtliche oder sonstige Herkunft der Regel.</summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>Prüft, ob eine Postleitzahl mit einem der Gebiets-Präfixe übereinstimmt.</summary>
    public bool PasstZuPlz(string? plz)
    {
        // An empty or whitespace postcode never matches.
        if (PostalCodePrefixes.Count == 0 || string.IsNullOrWhiteSpace(plz)) return false;
        // Spaces inside are removed so "75 001" matches the prefix "75"; other separators such as
        // hyphens stay.
        var normalized = plz.Replace(" ", string.Empty).Trim();
        // This is plain prefix matching, so overlapping prefixes let more than one territory match
        // the same postcode.
        return PostalCodePrefixes.Any(prefix => normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Territory may be null when nothing was resolved; both derived flags are then false.
/// </summary>
public sealed class VatTerritoryResolution
{
    /// <summary>
    /// Null means unresolved; callers should check RequiresManualCheck rather than read null as
    /// "outside the EU".
    /// </summary>
    public VatTerritory? Territory { get; init; }

    /// <summary>Liegt das Gebiet im EU-Umsatzsteuergebiet?</summary>
    public bool IstEuUmsatzsteuergebiet => Territory?.IsEuVatTerritory ?? false;

    /// <summary>Fuer den internen Warenverkehr: EU-Mehrwertsteuergebiet ODER Waren-EU (Andorra/San Marino)?</summary>
    public bool IstWarenEuGebiet => Territory is not null && (Territory.IsEuVatTerritory || Territory.IsGoodsOnlyEuTreatment);

    /// <summary>Begruendung der Entscheidung fuer nachvollziehbare Audit-Log-Eintraege.</summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>Manueller Prueffall, wenn die Entscheidung nicht automatisch getroffen werden kann.</summary>
    public bool RequiresManualCheck { get; init; }
}
