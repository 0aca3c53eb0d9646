/*
 * Converts a list of Anlagegut objects to and from a JSON array with one object per asset, using a
 * converter registered in shared options. Serialisieren and Deserialisieren both go through those
 * options, so the converter's field list decides which properties appear. That list holds the
 * public, declared, readable and writable properties except Inventarnummer and Standort, keyed by
 * their C# names in ordinal order. Reading fills a new Anlagegut per element from the names
 * present, and writing skips four optional fields when they are null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Tax.Euer.Formular;

/// <summary>
/// Das Register als JSON-Auszug: die Anlagengüter mit ihren Feldern.
/// Inventarnummer und Standort stehen nicht im Auszug.
/// </summary>
public static class AveuerRegisterJson2026
{
    /// <summary>
    /// Both entry points must pass these options; without them the default serializer would handle
    /// the list and would not leave out Inventarnummer and Standort.
    /// </summary>
    private static readonly JsonSerializerOptions Optionen = new()
    {
        Converters = { new AveuerRegisterJsonConverter2026() }
    };

    /// <summary>
    /// ToList turns any sequence into the List&lt;Anlagegut&gt; type the converter is registered
    /// for.
    /// </summary>
    public static string Serialisieren(IEnumerable<Anlagegut> register) =>
        JsonSerializer.Serialize(register.ToList(), Optionen);

    /// <summary>
    /// A JSON literal null makes Read return null, which becomes this exception.
    /// </summary>
    public static List<Anlagegut> Deserialisieren(string json) =>
        JsonSerializer.Deserialize<List<Anlagegut>>(json, Optionen)
        ?? throw new JsonException("Der Registerauszug muss eine Anlagenliste enthalten.");
}

/// <summary>
/// Liest und schreibt die les- und schreibbaren Felder eines Anlageguts,
/// ohne Inventarnummer und Standort.
/// </summary>
public sealed class AveuerRegisterJsonConverter2026 : JsonConverter<List<Anlagegut>>
{
    /// <summary>
    /// Ordinal comparison means names match exactly, case included.
    /// </summary>
    private static readonly HashSet<string> NieImAuszug = new(StringComparer.Ordinal)
    {
        "Inventarnummer", "Standort"
    };

    // Nur gesetzt, wenn die Zeile sie hat — sonst bleibt das Feld außen vor
    private static readonly HashSet<string> NurGesetzt = new(StringComparer.Ordinal)
    {
        "AnlageSteuerdatenJson", "AfaSatz", "WechselLinearAb", "AbgangArt"
    };

    /// <summary>
    /// Computed once; the ordinal sort gives a fixed output order regardless of reflection order,
    /// e.g. AbgangArt is written before AfaSatz. DeclaredOnly leaves out properties inherited from
    /// base classes.
    /// </summary>
    private static readonly PropertyInfo[] Felder = typeof(Anlagegut).GetProperties(
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                    && !NieImAuszug.Contains(p.Name))
        .OrderBy(p => p.Name, StringComparer.Ordinal)
        .ToArray();

    public override List<Anlagegut>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }
        // ParseValue consumes the whole array from the reader so that each element can be searched
        // by property name.
        using var dokument = JsonDocument.ParseValue(ref reader);
        if (dokument.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("Der Registerauszug muss eine Liste sein.");
        }
        var liste = new List<Anlagegut>();
        foreach (var element in dokument.RootElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("Leere oder ungültige Registerzeile.");
            }
            var gut = new Anlagegut();
            foreach (var feld in Felder)
            {
                // The lookup is case-sensitive; absent fields keep whatever value a new Anlagegut
                // has, and JSON names not in Felder, such as Inventarnummer, are ignored.
                if (!element.TryGetProperty(feld.Name, out var wert))
                {
                    continue;
                }
                // Each value is deserialized with the same options, so nested values see the same
                // registered converters.
                feld.SetValue(gut, JsonSerializer.Deserialize(wert.GetRawText(), feld.PropertyType, options));
            }
            liste.Add(gut);
        }
        return liste;
    }

    public override void Write(Utf8JsonWriter writer, List<Anlagegut> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var gut in value)
        {
            if (gut == null)
            {
                throw new JsonException("Leere Registerzeile.");
            }
            writer.WriteStartObject();
            foreach (var feld in Felder)
            {
                // Only these four are omitted when null; any other null property is written as an
                // explicit JSON null.
                if (NurGesetzt.Contains(feld.Name) && feld.GetValue(gut) == null)
                {
                    continue;
                }
                writer.WritePropertyName(feld.Name);
                JsonSerializer.Serialize(writer, feld.GetValue(gut), feld.PropertyType, options);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
}
