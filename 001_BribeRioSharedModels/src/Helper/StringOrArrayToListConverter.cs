using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BribeRio.SharedModels.Helper;

/// <summary>
/// Die ImpExp-API liefert Listen mal als null, mal als JSON-String, mal als Array.
/// Dieser Konverter normalisiert alle Varianten auf <see cref="List{T}"/>;
/// nicht lesbare Werte ergeben eine leere Liste.
/// </summary>
public class StringOrArrayToListConverter<T> : JsonConverter<List<T>>
{
    public override List<T> ReadJson(JsonReader reader, Type objectType, List<T> existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // Null, unreadable JSON, blank strings and mismatched shapes all give a new empty list,
        // never null.
        if (reader.TokenType == JsonToken.Null)
        {
            return new List<T>();
        }

        JToken token;
        try
        {
            token = JToken.Load(reader);
        }
        catch (JsonException)
        {
            return new List<T>();
        }

        if (token.Type == JTokenType.Null)
        {
            return new List<T>();
        }

        if (token.Type == JTokenType.String)
        {
            // A string token is parsed as embedded JSON, e.g. "[1,2]" becomes a two-item list;
            // this inner parse uses default settings, not the outer serializer.
            var rawStr = token.Value<string>()?.Trim();
            if (string.IsNullOrWhiteSpace(rawStr))
            {
                return new List<T>();
            }

            try
            {
                return JsonConvert.DeserializeObject<List<T>>(rawStr) ?? new List<T>();
            }
            catch (JsonException)
            {
                return new List<T>();
            }
        }

        // Jedes andere Token (Array, Objekt) versuchen, in die Liste zu verwandeln
        try
        {
            // Array and object tokens use the outer serializer and its settings; an object that is
            // not a list fails and gives an empty list.
            return token.ToObject<List<T>>(serializer) ?? new List<T>();
        }
        catch (JsonException)
        {
            return new List<T>();
        }
    }

    public override void WriteJson(JsonWriter writer, List<T> value, JsonSerializer serializer)
    {
        // A null list is written as "[]", not as null.
        serializer.Serialize(writer, value ?? new List<T>());
    }
}
