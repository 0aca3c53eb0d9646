namespace BribeRio.SharedModels.Aenderungen;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Schreibt und liest die geänderten Felder einer Änderung als <b>JSON</b> im Text
/// <c>details</c> und bildet daraus eine lesbare Kurzfassung.
/// </summary>
public static class AenderungsDetails
{
    /// <summary>Versions-Nr. des JSON-Formats, Fassung 1.</summary>
    public const int Fassung = 1;

    /// <summary>Standard-Höchstlänge der Kurzfassung in Zeichen.</summary>
    public const int KurzfassungHoechstens = 1000;

    public static string AlsJson(IReadOnlyList<AenderungsFeld> felder)
    {
        // Entries with a null or blank field name are dropped. Null values are stored as "", so
        // reading them back yields "" rather than null.
        Huelle huelle = new()
        {
            V = Fassung,
            Felder = (felder ?? Array.Empty<AenderungsFeld>())
                     .Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Feld))
                     .Select(f => new Zeile { F = f.Feld, A = f.Vorher ?? "", N = f.Nachher ?? "", T = f.Art })
                     .ToList(),
        };
        return JsonSerializer.Serialize(huelle, Optionen);
    }

    /// <summary>
    /// Liest die Zeilen aus <c>details</c>. Kein JSON-Objekt mit <c>"felder"</c>, ungültiges JSON
    /// oder keine gültige Fassung ⇒ leer.
    /// </summary>
    public static IReadOnlyList<AenderungsFeld> Lies(string? details)
    {
        string t = (details ?? "").Trim();
        // Quick pre-check, so plain-text details return empty without a parse attempt. The match
        // is ordinal and case-sensitive, so a "Felder" key alone is rejected.
        if (t.Length == 0 || t[0] != '{' || !t.Contains("\"felder\"", StringComparison.Ordinal))
        {
            return Array.Empty<AenderungsFeld>();
        }
        try
        {
            Huelle? huelle = JsonSerializer.Deserialize<Huelle>(t, Optionen);
            // A missing "v" reads as 0 and counts as invalid. Any version of 1 or higher is
            // accepted.
            if (huelle?.Felder is null || huelle.V < 1)
            {
                return Array.Empty<AenderungsFeld>();
            }
            return huelle.Felder
                         .Where(z => z is not null && !string.IsNullOrWhiteSpace(z.F))
                         .Select(z => new AenderungsFeld(z.F, z.A ?? "", z.N ?? "",
                                                         string.IsNullOrWhiteSpace(z.T) ? null : z.T))
                         .ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<AenderungsFeld>();
        }
    }

    /// <summary>
    /// "Feld: vorher → nachher; …", bei Art <c>namen</c> nur "Feld: nachher".
    ///
    /// <paramref name="feldname"/> übersetzt die Kennung in den Anzeigenamen; fehlt er, steht die
    /// rohe Kennung da. <paramref name="wert"/> formatiert die Werte; fehlt er, wird ein leerer
    /// Wert als "–" gezeigt. Länger als <paramref name="hoechstens"/> ⇒ gekürzt mit "…".
    /// </summary>
    public static string Kurzfassung(IReadOnlyList<AenderungsFeld> felder,
                                     Func<string, string>? feldname = null,
                                     int hoechstens = KurzfassungHoechstens,
                                     Func<AenderungsFeld, string, string>? wert = null)
    {
        Func<string, string> name = feldname ?? (n => n);
        // A custom formatter receives "" for a null value, and no trimming or "–" is applied.
        string W(AenderungsFeld f, string? w) => wert is null ? Wert(w) : wert(f, w ?? "");

        IEnumerable<string> zeilen = (felder ?? Array.Empty<AenderungsFeld>())
                                    .Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Feld))
                                    .Select(f => f.Art == "namen"
                                                 ? name(f.Feld) + ": " + W(f, f.Nachher)
                                                 : $"{name(f.Feld)}: "
                                                   + $"{W(f, f.Vorher)}"
                                                   + $" → {W(f, f.Nachher)}");
        string satz = string.Join("; ", zeilen);
        // Cuts to hoechstens - 1 characters plus "…", so the result never exceeds hoechstens when
        // it is at least 1; with 1000, 999 characters are kept. For 0 or less the result is just
        // "…".
        return satz.Length <= hoechstens ? satz : satz[..Math.Max(0, hoechstens - 1)] + "…";
    }

    /// <summary>Leerer Wert ⇒ "–", sonst der getrimmte Wert.</summary>
    private static string Wert(string? wert)
    {
        string t = (wert ?? "").Trim();
        return t.Length == 0 ? "–" : t;
    }

    private static readonly JsonSerializerOptions Optionen = new()
    {
        // Null-Werte (etwa t) werden nicht geschrieben.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed class Huelle
    {
        /// <summary>
        /// These JSON names are the stored format; renaming any of them makes existing records
        /// unreadable.
        /// </summary>
        [JsonPropertyName("v")]
        public int V { get; set; }

        [JsonPropertyName("felder")]
        public List<Zeile>? Felder { get; set; }
    }

    private sealed class Zeile
    {
        [JsonPropertyName("f")]
        public string? F { get; set; }

        [JsonPropertyName("a")]
        public string? A { get; set; }

        [JsonPropertyName("n")]
        public string? N { get; set; }

        [JsonPropertyName("t")]
        public string? T { get; set; }
    }
}
