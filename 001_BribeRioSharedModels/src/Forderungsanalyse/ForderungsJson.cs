using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Einheitliche JSON-Optionen für die Rohdaten (DatenJson).
///
/// Warum keine Standard-Optionen:
///   Umlaute, ß und Sonderzeichen sollen NICHT als \uXXXX-Escape abgelegt werden,
///   damit die gespeicherte JSON lesbar bleibt.
///
/// Feldnamen bleiben unverändert (kein CamelCase, keine Unterstriche). Gelesen wird
/// aber case-tolerant.
/// </summary>
public static class ForderungsJson
{
    /// <summary>
    /// Grundeinstellungen: unveränderte Feldnamen, Null-Werte werden beim Schreiben
    /// weggelassen, lesbare Zeichen ohne Escape, case-tolerantes Lesen, kompakte Ausgabe.
    /// </summary>
    private static JsonSerializerOptions BaueOptionen()
    {
        var optionen = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,              // Feldnamen bleiben so, wie sie heissen
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
        };
        // Freezing the shared instance keeps any caller from changing it later.
        // populateMissingResolver fills in the default reflection resolver a read-only instance
        // needs.
        optionen.MakeReadOnly(populateMissingResolver: true);
        return optionen;
    }

    /// <summary>Einziger fachlicher Weg für Forderungs-JSON.</summary>
    public static JsonSerializerOptions Optionen { get; } = BaueOptionen();

    public static string Schreibe<T>(T wert) => JsonSerializer.Serialize(wert, Optionen);

    /// <summary>
    /// Liest die JSON. Bei leerer oder unbrauchbarer JSON wird der Standardwert geliefert;
    /// die Entscheidung, wie damit umzugehen ist, trifft der Aufrufer.
    /// </summary>
    public static T? Lies<T>(string? json)
    {
        // For value types a failure yields default, e.g. 0, which cannot be told apart from a
        // stored 0; TryLies can.
        return TryLies<T>(json, out var wert) ? wert : default;
    }

    public static bool TryLies<T>(string? json, [MaybeNullWhen(false)] out T wert)
    {
        wert = default;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        // Only the exception types caught below become false; any other propagates to the caller.
        try
        {
            var ergebnis = JsonSerializer.Deserialize<T>(json, Optionen);
            // A JSON literal null deserializes to null and counts as failure, so true always comes
            // with a non-null value.
            if (ergebnis is null)
            {
                return false;
            }
            wert = ergebnis;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
