namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>Die Summe eines Treffersatzes in einer Währung — in der vereinheitlichten Schreibweise.</summary>
public sealed record RadarWaehrungsSumme(string Waehrung, decimal Summe);

/// <summary>
/// Die Summen des Radar-Dialogs, je Währung zusammengezählt über die Dokumente, die als Rechnung
/// zählen und einen Betrag haben.
/// </summary>
public static class RadarSummen
{
    /// <summary>Die Summe je Währung, EUR zuerst, dann nach Code, ohne Währung zuletzt. Ohne
    /// Rechnung ist das Ergebnis leer.</summary>
    public static IReadOnlyList<RadarWaehrungsSumme> JeWaehrung(IEnumerable<RadarKandidat> dokumente)
    {
        // Documents without an amount are left out of every sum and are counted only by
        // OhneBetrag. Grouping by the normalised code makes "€", " eur" and "EUR" add up together.
        return dokumente
            .Where(k => k.AlsRechnung && k.Felder?.Betrag is not null)
            .GroupBy(k => Waehrung(k.Felder!.Waehrung))
            .OrderBy(g => g.Key == "EUR" ? 0 : g.Key.Length == 0 ? 2 : 1)
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new RadarWaehrungsSumme(g.Key, g.Sum(k => k.Felder!.Betrag!.Value)))
            .ToList();
    }

    /// <summary>Die Dokumente, deren Betrag keine Zahl ist — sie stehen neben der Summe, nicht in
    /// ihr.</summary>
    public static int OhneBetrag(IEnumerable<RadarKandidat> dokumente)
        => dokumente.Count(k => k.Felder?.Betrag is null);

    /// <summary>
    /// Die Währung so, wie Summe und Zusammenfassen sie vergleichen: die Zeichen € $ £ werden zu
    /// ihren ISO-Codes, alles andere großgeschrieben.
    /// </summary>
    public static string Waehrung(string? roh)
    {
        // Null and whitespace become "", which forms the no-currency group sorted last.
        var w = (roh ?? "").Trim();
        return w switch
        {
            "€" => "EUR",
            "$" => "USD",
            "£" => "GBP",
            _ => w.ToUpperInvariant(),
        };
    }
}
