namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Steuerliches Gebiet -- ein EU-Mitgliedstaat, ein einem Staat zugeordnetes
/// Sondergebiet oder ein Drittland.
/// </summary>
/// <remarks>
/// Umsatzsteuergebiet und Zollgebiet werden getrennt gefuehrt, weil sie sich nicht decken.
/// Die Angaben sind ueber <see cref="RuleVersion"/> und den Gueltigkeitszeitraum versioniert,
/// damit eine spaetere Aenderung nicht rueckwirkend angewendet wird.
/// </remarks>
public sealed class VatTerritory
{
    public string CountryCode { get; init; } = string.Empty;

    /// <summary>Code des Gebiets; beim Kerngebiet der Landescode, sonst eigener Code (z.B. DE-HGL).</summary>
    public string TerritoryCode { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    /// <summary>Gebiet gehoert zu einem EU-Mitgliedstaat.</summary>
    public bool IsEuMember { get; init; }

    /// <summary>Gebiet gehoert dem EU-USt-Gebiet an -- dann wird OSS gelten.</summary>
    public bool IsEuVatTerritory { get; init; }

    /// <summary>Gebiet gehoert zur Zollunion -- Warenverkehr wie im EU-Inland.</summary>
    public bool IsEuCustomsTerritory { get; init; }

    /// <summary>
    /// Warenverkehr-EU (Nordirland nach Windsor Framework): Waren werden wie
    /// EU-Inlandsware behandelt, fuer die USt-Behandlung des Erwerbs aber wie
    /// ein Drittland.
    /// </summary>
    public bool IsGoodsOnlyEuTreatment { get; init; }

    /// <summary>
    /// Aus Land und PLZ allein nicht zuverlaessig bestimmbar; die Zuordnung ist
    /// dann fachlich zu pruefen.
    /// </summary>
    public bool RequiresManualCheck { get; init; }

    /// <summary>Vom Grundsteuersatz abweichender Sondersatz -- nur AT-MIT und AT-JUN.</summary>
    public bool HatRegionalenSteuersatz { get; init; }

    /// <summary>
    /// Prefixes match the start of the postcode, not the whole postcode.
    /// </summary>
    public IReadOnlyList<string> PostalCodePrefixes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// With this default, an entry without a start date applies to any realistic date.
    /// </summary>
    public DateTime EffectiveFrom { get; init; } = new(1900, 1, 1);

    /// <summary>Gilt bis einschliesslich, <c>null</c> = unbefristet.</summary>
    public DateTime? EffectiveUntil { get; init; }

    public string RuleVersion { get; init; } = "EU_OSS_DE_2026";

    /// <summary>Rechtsgrundlage der Zuordnung.</summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// Only the date parts are compared, so times of day are ignored and EffectiveUntil is
    /// inclusive. For example, an entry ending on 31.12. still applies to 31.12. at 18:00.
    /// </summary>
    public bool IstGueltigAm(DateTime stichtag)
        => stichtag.Date >= EffectiveFrom.Date
        && (EffectiveUntil == null || stichtag.Date <= EffectiveUntil.Value.Date);

    /// <summary>
    /// Prueft, ob eine PLZ in diesem Gebiet liegt. Eine leere Liste sagt ausdruecklich
    /// <b>nichts aus</b> -- sie ist nicht als "beliebige PLZ" zu lesen.
    /// </summary>
    public bool PasstZuPlz(string? plz)
    {
        // With no prefixes, this always returns false, whatever the postcode. Such a territory can
        // only be reached as the country's core entry.
        if (PostalCodePrefixes.Count == 0 || string.IsNullOrWhiteSpace(plz))
        {
            return false;
        }

        // Spaces are removed before comparing, so "27 498" matches the prefix "27498" and "BT7
        // 1NN" matches "BT".
        var p = plz.Replace(" ", string.Empty).Trim();
        foreach (var prefix in PostalCodePrefixes)
        {
            // OrdinalIgnoreCase: "BT" (Nordirland) muss auch bei Kleinschreibung greifen.
            if (p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>Ergebnis der Gebietszuordnung.</summary>
public sealed class VatTerritoryResolution
{
    /// <summary>Gefundenes Gebiet. Bei unbekanntem Land das Land selbst als Drittlandsgebiet.</summary>
    public VatTerritory? Territory { get; init; }

    /// <summary>Aus Land und PLZ allein nicht sicher bestimmbar -- Pruefhinweis setzen.</summary>
    public bool RequiresManualCheck { get; init; }

    public bool IstEuUmsatzsteuergebiet => Territory?.IsEuVatTerritory == true;

    /// <summary>
    /// Unlike IstEuUmsatzsteuergebiet, this is also true for goods-only territories such as XI and
    /// GB-NIR. Both are false when Territory is null.
    /// </summary>
    public bool IstWarenEuGebiet => Territory?.IsEuVatTerritory == true
                                 || Territory?.IsGoodsOnlyEuTreatment == true;

    /// <summary>Begruendung fuer Bearbeiter und Audit.</summary>
    public string Reason { get; init; } = string.Empty;
}
