/*
 * Reads a value of type T that arrives either as a JSON object or as a string holding JSON. It
 * returns null for null, blank or unparsable input. Writing emits the value as it is, so a value
 * that was read from a string is written back as an object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BribeRio.SharedModels.Helper;

/// <summary>
/// Die ImpExp-API liefert Objekte mal direkt, mal als JSON im String-Wert.
/// Normalisiert beides auf ein typisiertes Objekt <typeparamref name="T"/>;
/// bei null oder nicht parsebarem Wert wird <c>null</c> geliefert.
/// </summary>
public class StringOrObjectConverter<T> : JsonConverter<T> where T : class
{
    public override T? ReadJson(JsonReader reader, Type objectType, T? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return default;
        }

        JToken token;
        try
        {
            token = JToken.Load(reader);
        }
        catch (JsonException)
        {
            return default;
        }

        if (token.Type == JTokenType.Null)
        {
            return default;
        }

        if (token.Type == JTokenType.String)
        {
            var raw = token.Value<string>()?.Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return default;
            }

            // The string is parsed with a fresh default serializer, so the outer serializer's
            // converters and settings do not apply. Reading stops after the first value, so text
            // after it, as in "{...} rest", is ignored; any exception here yields null.
            try
            {
                // Nur der erste JSON-Wert im String zählt, nachfolgender Inhalt wird ignoriert
                using (var stringReader = new StringReader(raw))
                using (var textReader = new JsonTextReader(stringReader) { SupportMultipleContent = true })
                {
                    var innerSerializer = JsonSerializer.CreateDefault(new JsonSerializerSettings
                    {
                        CheckAdditionalContent = false
                    });

                    if (!textReader.Read())
                    {
                        return default;
                    }

                    return innerSerializer.Deserialize<T>(textReader);
                }
            }
            catch (Exception)
            {
                return default;
            }
        }

        // Objects and other tokens go through the outer serializer and keep its settings; any
        // exception yields null.
        try
        {
            return token.ToObject<T>(serializer);
        } catch (Exception)
        {
            return default;
        }
    }

    public override void WriteJson(JsonWriter writer, T? value, JsonSerializer serializer)
    {
        serializer.Serialize(writer, value);
    }
}
