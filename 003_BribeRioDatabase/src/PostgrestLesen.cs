using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Converters;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;

namespace BribeRio.Database
{
    /// <summary>
    /// Lesender PostgREST-Zugriff, dessen Deserialisierer <c>null</c> in Datumsspalten zulässt.
    /// </summary>
    public static class PostgrestLesen
    {
        /// <summary>Die Serialisierungseinstellungen des Clients mit einem Contract-Resolver, der <c>null</c>-Datumswerte durchlässt.</summary>
        public static JsonSerializerSettings Einstellungen(ClientOptions optionen = null)
        {
            // Starts from the client's own settings so its other converters and options stay in
            // effect; only the resolver is replaced.
            JsonSerializerSettings einstellungen = Client.SerializerSettings(optionen);
            // The resolver derives from PostgrestContractResolver, so the package's property
            // handling still applies.
            einstellungen.ContractResolver = new NullDatumContractResolver();
            return einstellungen;
        }

        /// <summary>PostgREST-Tabelle mit den Einstellungen aus <see cref="Einstellungen"/> und den Kopfzeilen des übergebenen Clients.</summary>
        public static IPostgrestTable<T> Tabelle<T>(IPostgrestClient postgrest) where T : BaseModel, new()
        {
            // Checked here because BaseUrl and Options are read before any query runs.
            if (postgrest == null) throw new ArgumentNullException(nameof(postgrest));
            // Built directly so the table uses these settings instead of the client's defaults.
            // The client must also implement IGettableHeaders, otherwise the cast throws
            // InvalidCastException; requests then carry the client's own headers.
            return new Table<T>(postgrest.BaseUrl, Einstellungen(postgrest.Options), postgrest.Options)
            {
                GetHeaders = ((Supabase.Core.Interfaces.IGettableHeaders)postgrest).GetHeaders
            };
        }

        private sealed class NullDatumContractResolver : PostgrestContractResolver
        {
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                // Only properties the package gave its DateTimeConverter are wrapped; all others
                // keep their converter.
                if (property.Converter is DateTimeConverter inner)
                    property.Converter = new NullDatumConverter(inner);
                return property;
            }
        }

        /// <summary>
        /// Umhüllt den Datums-Konverter des Pakets und liefert bei einem JSON-<c>null</c> einfach <c>null</c>.
        /// </summary>
        private sealed class NullDatumConverter : JsonConverter
        {
            private readonly DateTimeConverter _original;

            public NullDatumConverter(DateTimeConverter original)
            {
                _original = original;
            }

            public override bool CanRead => _original.CanRead;
            public override bool CanWrite => _original.CanWrite;
            /// <summary>
            /// Attached only to properties that already had the date converter, so no type check is
            /// needed here.
            /// </summary>
            public override bool CanConvert(Type objectType) => true;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // JSON null returns before the package converter sees the token; any other value
                // goes through it unchanged.
                if (reader.TokenType == JsonToken.Null)
                    return null;
                return _original.ReadJson(reader, objectType, existingValue, serializer);
            }

            /// <summary>
            /// Writing is passed through, so outgoing dates keep the package's format.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => _original.WriteJson(writer, value, serializer);
        }

    }

    /// <summary>Seitenweise Navigation für PostgREST-Tabellen.</summary>
    public static class PostgrestSeiten
    {
        /// <summary>
        /// Schränkt die Abfrage auf Zeilen ein, deren <c>id</c> größer als <paramref name="letzteId"/> ist.
        /// </summary>
        public static IPostgrestTable<T> NachId<T>(this IPostgrestTable<T> tabelle, long letzteId) where T : BaseModel, new()
            => tabelle.Filter("id", Operator.GreaterThan, letzteId.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Umrechnung von Zeitpunkten nach UTC und von Datumswerten für PostgREST.
    /// </summary>
    public static class PostgrestZeit
    {
        /// <summary>Wandelt einen Zeitpunkt nach UTC um; ein Wert ohne Angabe der Zeitzone gilt als lokale Zeit.</summary>
        public static DateTime AlsUtc(DateTime wert) => wert.Kind switch
        {
            DateTimeKind.Utc => wert,
            DateTimeKind.Local => wert.ToUniversalTime(),
            _ => DateTime.SpecifyKind(wert, DateTimeKind.Local).ToUniversalTime(),
        };

        /// <summary>Pendant zu <see cref="AlsUtc(DateTime)"/> für optionale Spaltenwerte.</summary>
        public static DateTime? AlsUtc(DateTime? wert) => wert.HasValue ? AlsUtc(wert.Value) : null;

        /// <summary>Der Zeitpunkt als UTC-<see cref="DateTime"/>.</summary>
        public static DateTime AlsUtc(DateTimeOffset wert) => wert.UtcDateTime;

        /// <summary>Pendant zu <see cref="AlsUtc(DateTimeOffset)"/> für optionale Spaltenwerte.</summary>
        public static DateTime? AlsUtc(DateTimeOffset? wert) => wert.HasValue ? wert.Value.UtcDateTime : null;

        /// <summary>
        /// Für eine Spalte vom Typ <c>date</c>: nur das Datum, ohne Uhrzeit, als UTC gekennzeichnet.
        /// </summary>
        public static DateTime AlsDatum(DateTime wert) => DateTime.SpecifyKind(wert.Date, DateTimeKind.Utc);

        /// <inheritdoc cref="AlsDatum(DateTime)"/>
        public static DateTime? AlsDatum(DateTime? wert) => wert.HasValue ? AlsDatum(wert.Value) : null;
    }
}
