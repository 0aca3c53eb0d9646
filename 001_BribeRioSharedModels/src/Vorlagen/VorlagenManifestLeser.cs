/*
 * Converts manifests to and from indented camel-case JSON, with reading and writing sharing one
 * set of serializer options.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Vorlagen;

/// <summary>
/// Liest und schreibt Manifeste im Camel-Case-JSON-Schema.
/// </summary>
public static class VorlagenManifestLeser
{
    /// <summary>
    /// Both directions use these options, so names round-trip, while reading also accepts property
    /// names in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions Regeln = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static VorlagenManifest Lesen(string json)
    {
        // A JSON null literal yields an empty manifest instead of null; malformed JSON still
        // throws.
        return JsonSerializer.Deserialize<VorlagenManifest>(json, Regeln)
            ?? new VorlagenManifest("", [], []);
    }

    public static string Schreiben(VorlagenManifest manifest)
    {
        return JsonSerializer.Serialize(manifest, Regeln);
    }
}
