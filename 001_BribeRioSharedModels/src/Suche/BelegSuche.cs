using System.Globalization;

namespace BribeRio.SharedModels.Suche;

/// <summary>
/// Baut eine Belegnummer aus Präfix, Datumsformat, laufender Nr. und Suffix.
/// Präfix kommt vor dem Datum (z.&#8202;B. "A-2026-0042"), das Suffix steht direkt vor der laufenden Nummer.
/// </summary>
public static class BelegNummerDruck
{
    /// <summary>
    /// Example: praefix "A", datum "JJJJ", suffix "S", laufendeNr "0042" and a 2026 date give
    /// "A-2026-S0042". Empty parts add no extra hyphen.
    /// </summary>
    public static string Formatieren(string praefix, string datum, string laufendeNr,
        string suffix, DateTime? belegDatum, DateTime jetzt)
    {
        // A null date, or a year of 1900 or earlier such as DateTime.MinValue, falls back to
        // jetzt.
        var datumEffektiv = belegDatum is { Year: > 1900 } bd ? bd : jetzt;
        // Unknown format codes produce no date part.
        var datumText = datum switch
        {
            "JJJJ" => datumEffektiv.ToString("yyyy", CultureInfo.InvariantCulture),
            "JJJJMM" => datumEffektiv.ToString("yyyyMM", CultureInfo.InvariantCulture),
            _ => string.Empty
        };
        var head = string.Join("-", new[] { praefix, datumText }.Where(p => !string.IsNullOrEmpty(p)));
        // A null suffix is treated as empty. The laufendeNr value is appended unchanged.
        var tail = (suffix ?? string.Empty) + laufendeNr;
        return string.IsNullOrEmpty(head) ? tail : (head + "-" + tail);
    }
}

/// <summary>
/// Eine Begriffsgruppe einer Belegsuche: innerhalb einer Gruppe müssen alle Begriffe (UND) passen.
/// </summary>
public sealed class BelegSuchGruppe
{
    public BelegSuchGruppe(IReadOnlyList<SuchBegriff> begriffe,
        Func<BelegSuchFeld, bool>? feldFilter = null)
    {
        // Null becomes an empty list, and BelegSuchAnfrage then drops the group.
        Begriffe = begriffe ?? Array.Empty<SuchBegriff>();
        FeldFilter = feldFilter;
    }

    /// <summary>Die UND-verbundenen Begriffe dieser Gruppe.</summary>
    public IReadOnlyList<SuchBegriff> Begriffe { get; }

    /// <summary>Filter je Feld (null = alle Felder).</summary>
    public Func<BelegSuchFeld, bool>? FeldFilter { get; }

    /// <summary>Optionaler Nummernbegriff für die Suche nach der Belegnummer.</summary>
    public SuchBegriff? Nummer { get; init; }

    public bool Erlaubt(BelegSuchFeld feld) => FeldFilter is null || FeldFilter(feld);
}

/// <summary>Eine ODER-verbundene Belegsuche.</summary>
public sealed class BelegSuchAnfrage
{
    public BelegSuchAnfrage(IEnumerable<BelegSuchGruppe> gruppen)
    {
        // Null groups and groups without terms are dropped, so a query made only of such groups
        // reports IstLeer.
        Gruppen = (gruppen ?? Array.Empty<BelegSuchGruppe>())
            .Where(g => g is not null && g.Begriffe.Count > 0).ToList();
    }

    public IReadOnlyList<BelegSuchGruppe> Gruppen { get; }

    public bool IstLeer => Gruppen.Count == 0;

    public bool HatNummer => Gruppen.Any(g => g.Nummer is not null);

    /// <summary>Einzel-Gruppe ohne Feldfilter aus einem Suchfeld-Text.</summary>
    public static BelegSuchAnfrage Aus(string? eingabe)
        => new(new[] { new BelegSuchGruppe(SuchBegriffe.Zerlege(eingabe))
            { Nummer = SuchBegriffe.AlsNummer(eingabe) } });
}
