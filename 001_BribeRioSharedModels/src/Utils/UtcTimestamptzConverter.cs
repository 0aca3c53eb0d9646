/*
 * Plugs into Newtonsoft.Json for DateTime and DateTime? members. ReadJson normalizes incoming
 * values to UTC, and WriteJson emits them through the same AlsUtc rule, so reading and writing
 * agree on the kind.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Liest und schreibt eine timestamptz-Spalte als UTC: gelesene Werte tragen
    /// <see cref="DateTimeKind.Utc"/>, geschrieben wird ISO 8601 mit "Z".
    /// Ein Wert ohne Zeitzone gilt als UTC, ein lokaler Wert wird nach UTC umgerechnet.
    /// </summary>
    public sealed class UtcTimestamptzConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
            => objectType == typeof(DateTime) || objectType == typeof(DateTime?);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                // A JSON null gives null for DateTime? and DateTime.MinValue for DateTime, instead
                // of an exception.
                return objectType == typeof(DateTime?) ? null : default(DateTime);
            }

            if (reader.Value is DateTime datum)
            {
                return AlsUtc(datum);
            }

            if (reader.Value is DateTimeOffset offset)
            {
                return offset.UtcDateTime;
            }

            // Reached for string tokens; blank text is treated like a JSON null.
            var text = reader.Value?.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                return objectType == typeof(DateTime?) ? null : default(DateTime);
            }

            // AssumeUniversal takes text without an offset as UTC, and AdjustToUniversal converts
            // text that has an offset, so the result has Kind Utc.
            return DateTime.Parse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value is not DateTime datum)
            {
                writer.WriteNull();
                return;
            }

            // For example, a local 12:00:00 on a machine two hours ahead of UTC is written with
            // time 10:00:00 and a trailing Z; the F digits drop zeros at the end of the fraction.
            writer.WriteValue(AlsUtc(datum).ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture));
        }

        private static DateTime AlsUtc(DateTime datum) => datum.Kind switch
        {
            DateTimeKind.Utc => datum,
            DateTimeKind.Local => datum.ToUniversalTime(),
            _ => DateTime.SpecifyKind(datum, DateTimeKind.Utc)
        };
    }
}
