using System.Collections.Generic;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.EnumExtensions;

namespace BribeRio.SharedModels.Helper;

/// <summary>
/// Findet den ISO-3166-1-Alpha-2-Code zu einem Land, wie es im Klartext steht („Deutschland") oder schon als
/// Code („DE"), über die Country-Enumeration und ihre deutschen Bezeichnungen.
/// </summary>
public static class CountryLookup
{
    /// <summary>Die Mitgliedstaaten der EU, Großbritannien gehört nicht dazu.</summary>
    private static readonly HashSet<string> EuLaender = new(StringComparer.OrdinalIgnoreCase)
    {
        "AT","BE","BG","CY","CZ","DE","DK","EE","ES","FI","FR","GR",
        "HR","HU","IE","IT","LT","LU","LV","MT","NL","PL","PT","RO","SE","SI","SK",
    };

    public static IReadOnlySet<string> GetEULanderIso2Codes() => EuLaender;

    /// <summary>Leerer oder unbekannter Text gibt false und einen leeren Code.</summary>
    public static bool TryGetCode(string? land, out string code)
    {
        code = string.Empty;
        var text = land?.Trim();
        if (string.IsNullOrEmpty(text))
            return false;

        foreach (Country c in Enum.GetValues(typeof(Country)))
        {
            if (string.Equals(c.ToString(), text, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.GetDescription(), text, StringComparison.OrdinalIgnoreCase))
            {
                code = c.ToString();
                return true;
            }
        }
        return false;
    }
}
