using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Helper;

/// <summary>
/// Zeigt einen Land-Code als lesbare Bezeichnung – auch beim Abruf aus der
/// Datenbank, wo nur „DE&quot; oder „US&quot; steht.
///
/// Die Sprache des Nutzers gewinnt: auf Deutsch steht der deutsche Name
/// da, nicht der englische.
///
/// Die Rückgabe steht nie leer da, solange ein Code übergeben wurde: ein neuer oder
/// unbekannter Landcode (auch „UK&quot;, das .NET ablehnt) erscheint als Code.
/// </summary>
public static class LandAnzeige
{
    /// <summary>
    /// Cache key is the two-letter UI language plus "|" plus the code exactly as passed, so "de"
    /// and "DE" are cached separately; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Speicher = new(StringComparer.Ordinal);

    /// <summary>
    /// Region → Name einer Kultur dieser Region, aus den .NET-Kulturdaten
    /// einmal berechnet, nicht je Aufruf.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> KulturJeRegion = new(
        BaueRegionskarte, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>Bezeichnung des Landes, passend zur Kultur.</summary>
    public static string Name(string? code, CultureInfo kultur)
    {
        // Null, empty or whitespace codes return an empty string and are never cached.
        if (string.IsNullOrWhiteSpace(code))
        {
            return string.Empty;
        }

        // A null culture falls back to the current UI culture of the calling thread.
        var kult = kultur ?? CultureInfo.CurrentUICulture;
        var schluessel = kult.TwoLetterISOLanguageName + "|" + code;
        // GetOrAdd may run Ermittle more than once for the same key under contention; only one
        // result is stored.
        return Speicher.GetOrAdd(schluessel, _ => Ermittle(code, kult));
    }

    private static string Ermittle(string code, CultureInfo kultur)
    {
        var sprache = kultur.TwoLetterISOLanguageName;

        // Auf Deutsch zuerst die Beschreibung aus der Country-Enumeration.
        if (string.Equals(sprache, "de", StringComparison.OrdinalIgnoreCase))
        {
            // German first tries the Country enum's Description and only then falls back to the
            // .NET region data.
            var deutsch = BeschreibungAusEnum(code);
            if (!string.IsNullOrWhiteSpace(deutsch))
            {
                return deutsch;
            }
        }

        var region = LandRegion.Finde(code);

        // Auf Englisch zählt der englische Regionsname.
        if (string.Equals(sprache, "en", StringComparison.OrdinalIgnoreCase))
        {
            // English never goes through the culture display name; an unknown code comes back
            // unchanged.
            return region?.EnglishName ?? code;
        }

        var ausKultur = AusKulturname(code, kultur);
        if (!string.IsNullOrWhiteSpace(ausKultur))
        {
            return ausKultur;
        }

        // Ohne eigenen Landnamen: der englische Name, sonst der Code.
        return region?.EnglishName ?? code;
    }

    /// <summary>
    /// Der Landname aus dem Anzeigenamen einer Kultur dieser Region, gebildet
    /// in der Sprache der übergebenen Kultur; er steht dort in der Klammer.
    /// </summary>
    private static string? AusKulturname(string code, CultureInfo kultur)
    {
        // Codes with no specific culture for their region, including those in OhneRegion's list
        // when .NET lacks them, skip the display-name path.
        if (!KulturJeRegion.Value.TryGetValue(code, out var neutral))
        {
            return null;
        }

        // DisplayName is localized by the thread's UI culture, so it is switched temporarily and
        // restored in finally even if an exception occurs.
        var aktuelle = System.Threading.Thread.CurrentThread.CurrentUICulture;
        try
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = kultur;
            return Klammerinhalt(new CultureInfo(neutral).DisplayName);
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = aktuelle;
        }
    }

    /// <summary>
    /// „Deutsch (Deutschland)&quot; → „Deutschland&quot;. Maßgeblich ist die letzte Klammer;
    /// enthält sie ein Komma, zählt der Teil nach dem letzten Komma.
    /// </summary>
    private static string? Klammerinhalt(string anzeige)
    {
        if (string.IsNullOrEmpty(anzeige))
        {
            return null;
        }

        // Only the last closing parenthesis counts, so text before an earlier pair is ignored.
        var ende = anzeige.LastIndexOf(')');
        if (ende < 0)
        {
            return null;
        }

        var beginn = anzeige.LastIndexOf('(', ende);
        if (beginn < 0)
        {
            return null;
        }

        var innen = anzeige[(beginn + 1)..ende];
        var komma = innen.LastIndexOf(',');
        // A value such as "Latin, Serbia" inside the brackets yields "Serbia".
        var wahl = (komma >= 0 ? innen[(komma + 1)..] : innen).Trim();
        return string.IsNullOrWhiteSpace(wahl) ? null : wahl;
    }

    private static Dictionary<string, string> BaueRegionskarte()
    {
        var karte = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The first specific culture seen for a region wins; later cultures for the same region
        // are skipped.
        foreach (var kultur in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            try
            {
                var region = new RegionInfo(kultur.Name).TwoLetterISORegionName;
                if (!karte.ContainsKey(region))
                {
                    karte[region] = kultur.Name;
                }
            }
            catch (ArgumentException)
            {
                // Kultur ohne Region
            }
        }

        return karte;
    }

    /// <summary>
    /// Deutsche Bezeichnung aus der Country-Enumeration – dort stehen die
    /// deutschen Namen in [Description].
    /// </summary>
    private static string? BeschreibungAusEnum(string code)
    {
        // Enum.TryParse also accepts numeric strings, so "49" can match a Country value by number.
        if (!Enum.TryParse(typeof(Country), code, ignoreCase: true, out var wert) || wert == null)
        {
            return null;
        }

        var mitglied = typeof(Country).GetMember(wert.ToString()!);
        if (mitglied.Length == 0)
        {
            return null;
        }

        return mitglied[0].GetCustomAttribute<DescriptionAttribute>()?.Description;
    }
}

/// <summary>
/// Die Region (ISO 3166-1) zu einem Land-Code – oder <c>null</c>, wenn .NET
/// den Code nicht kennt oder er bewusst ausgenommen ist.
/// </summary>
internal static class LandRegion
{
    /// <summary>Codes, die hier nicht als .NET-Region aufgelöst werden.</summary>
    private static readonly HashSet<string> OhneRegion = new(StringComparer.OrdinalIgnoreCase)
    {
        "UK", // Vereinigtes Königreich, anstatt „GB"
        "EH", // Westsahara
        
    };

    /// <summary>
    /// Codes in OhneRegion are rejected before .NET sees them, so they show as the raw code.
    /// </summary>
    internal static RegionInfo? Finde(string code)
    {
        if (string.IsNullOrWhiteSpace(code) || OhneRegion.Contains(code.Trim()))
        {
            return null;
        }

        try
        {
            return new RegionInfo(code);
        }
        catch (ArgumentException)
        {
            // Neuer, ungültiger oder nicht von .NET anerkannter Code.
            return null;
        }
    }
}
