using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace BribeRio.SharedModels.Vorlagen;

/// <summary>
/// Ein Vorlagen-Muster: ein aus der Designvorlage erzeugtes Vollbeleg-Muster mit
/// lokaler Vorschau-Grafik (PNG) — gebunden an eines der Designs.
/// </summary>
public sealed record VorlagenMuster(
    string Schluessel,
    string Design,
    string Belegart,
    string Titel,
    string Beschreibung,
    string Pdf,
    string Vorschau,
    int Seiten,
    long Bytes,
    string ErzeugtAm,
    string? VorschauKlein = null);

/// <summary>Das Vorlagen-Manifest: Designs plus Muster unter einer Versionskennung.</summary>
public sealed record VorlagenManifest(
    string Stand,
    IReadOnlyList<VorlagenDesign> Designs,
    IReadOnlyList<VorlagenMuster> Muster);

/// <summary>
/// Lesen und Schreiben des Vorlagen-Manifests als JSON.
///
/// Versionsnummern   Stand und ErzeugtAm sind Freitext (Versionsnummer bzw.
///                   Zeitstempel) und gehen unverändert durch.
/// </summary>
public static class VorlagenManifestLeser
{
    /// <summary>
    /// Property names are written in camelCase but read case-insensitively. Null members such as
    /// VorschauKlein are still written. Umlauts and HTML-sensitive characters stay unescaped in the
    /// output.
    /// </summary>
    private static readonly JsonSerializerOptions Regeln = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// JSON text that is the literal null yields an empty manifest rather than null. Empty or
    /// malformed text still throws JsonException.
    /// </summary>
    public static VorlagenManifest Lesen(string json)
        => JsonSerializer.Deserialize<VorlagenManifest>(json, Regeln)
           ?? new VorlagenManifest("", new List<VorlagenDesign>(), new List<VorlagenMuster>());

    public static string Schreiben(VorlagenManifest manifest)
        => JsonSerializer.Serialize(manifest, Regeln);
}
