namespace BribeRio.Database.Analyse.Ki;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// JSON-Format fuer eine AnalyseKiTabelle - das Format, in dem Werkzeug, Engine und
/// Markdown-Karte die Tabelle miteinander austauschen.
///
/// Typinformation lebt als Wrapper <c>{ "s": "...", "i": 1, "m": 12.5, "f": 1.5, "d": "iso", "b": true }</c>:
/// JSON kennt kein Datum, und ohne Wrapper wuerde ein Datum beim zweiten Lesen als Text landen.
/// </summary>
public static class AnalyseKiTabelleJson
{
    /// <summary>
    /// Each non-null cell becomes a one-key object whose key selects the type on reading. Small
    /// integer types are widened to long, so an int comes back as long. A float comes back as
    /// double. Any other type, including ulong, is stored as its ToString text.
    /// </summary>
    private static JsonNode? SchreibeZelle(object? wert) => wert switch
    {
        null => null,
        bool b => new JsonObject { ["b"] = b },
        decimal m => new JsonObject { ["m"] = m },
        double f => new JsonObject { ["f"] = f },
        float f => new JsonObject { ["f"] = (double)f },
        sbyte or byte or short or ushort or int or uint or long => new JsonObject { ["i"] = Convert.ToInt64(wert, CultureInfo.InvariantCulture) },
        DateTime d => new JsonObject { ["d"] = d.ToString("o", CultureInfo.InvariantCulture) },
        string s => new JsonObject { ["s"] = s },
        _ => new JsonObject { ["s"] = wert.ToString() ?? "" },
    };

    /// <summary>Schreibt eine Tabelle als JSON-Text.</summary>
    public static string Schreibe(AnalyseKiTabelle t) => new JsonObject
    {
        ["quelle"] = t.Quelle,
        ["spalten"] = new JsonArray(t.Spalten.Select(s => (JsonNode)JsonValue.Create(s)!).ToArray()),
        ["stand"] = t.Stand.ToString("o", CultureInfo.InvariantCulture),
        ["filter"] = t.FilterBeschreibung,
        ["zeilen"] = new JsonArray(t.Zeilen.Select(z =>
            (JsonNode)new JsonArray(z.Select(SchreibeZelle).ToArray())).ToArray()),
    }.ToJsonString();

    private static object? LeseZelle(JsonNode? zelle)
    {
        if (zelle is not JsonObject o)
            return null;
        // Keys are tried in this order. A non-object cell or an unknown key yields null.
        if (o.TryGetPropertyValue("b", out var b)) return (bool)b!;
        if (o.TryGetPropertyValue("m", out var m)) return (decimal)m!;
        if (o.TryGetPropertyValue("f", out var f)) return (double)f!;
        if (o.TryGetPropertyValue("i", out var i)) return (long)i!;
        // RoundtripKind together with the "o" format restores the DateTimeKind that was written.
        if (o.TryGetPropertyValue("d", out var d))
            return DateTime.Parse((string)d!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (o.TryGetPropertyValue("s", out var s)) return (string?)s;
        return null;
    }

    /// <summary>
    /// Liest eine Tabelle aus JSON-Text. <c>null</c> bei leerem oder unlesbarem JSON.
    /// </summary>
    public static AnalyseKiTabelle? Lese(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o)
                return null;
            var zeilen = new List<IReadOnlyList<object?>>();
            // A missing "zeilen" or "spalten" throws here, and the catch turns that into a null
            // result.
            foreach (var z in o["zeilen"]!.AsArray())
                zeilen.Add(z!.AsArray().Select(LeseZelle).ToArray());
            return new AnalyseKiTabelle
            {
                Quelle = (string?)o["quelle"] ?? "",
                Spalten = o["spalten"]!.AsArray().Select(n => (string?)n ?? "").ToArray(),
                Zeilen = zeilen,
                Stand = DateTime.Parse((string)o["stand"]!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                FilterBeschreibung = (string?)o["filter"] ?? "",
            };
        }
        catch
        {
            return null;   // kaputtes JSON (oder fehlendes Feld) -> kein Ergebnis statt Absturz
        }
    }
}
