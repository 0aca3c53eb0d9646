/*
 * Builds Postgrest JSON settings and table clients whose date properties accept a JSON null.
 * Einstellungen starts from the library's serializer settings and swaps in a contract resolver
 * that wraps each property's DateTimeConverter; Tabelle creates a table with these settings, the
 * client's base URL and options, and its header delegate.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Supabase.Postgrest;
using Supabase.Postgrest.Converters;
using System;
using System.Reflection;

namespace BribeRio.Database
{
    public static class PostgrestLesen
    {
        public static JsonSerializerSettings Einstellungen(ClientOptions optionen = null)
        {
            var st = Client.SerializerSettings(optionen);
            // Only through this resolver do date properties get NullDatumConverter.
            st.ContractResolver = new NullDatumContractResolver();
            return st;
        }


        /// <summary>
        /// Tabellen-Client mit der eigenen, fehlertoleranten Lese-Einstellung
        /// und denselben Kopfzeilen wie der Supabase-Client.
        /// </summary>
        public static Supabase.Postgrest.Interfaces.IPostgrestTable<T> Tabelle<T>(
            Supabase.Postgrest.Interfaces.IPostgrestClient postgrest)
            where T : Supabase.Postgrest.Models.BaseModel, new()
        {
            if (postgrest == null) throw new ArgumentNullException(nameof(postgrest));

            var tabelle = new Table<T>(postgrest.BaseUrl, Einstellungen(postgrest.Options), postgrest.Options);
            // Assigns the client's delegate itself rather than a copy of its current headers.
            tabelle.GetHeaders = postgrest.GetHeaders;
            return tabelle;
        }

        private sealed class NullDatumContractResolver : PostgrestContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);

                // Properties with any other converter, or none, keep what the base resolver
                // produced.
                if (property.Converter is DateTimeConverter original)
                {
                    property.Converter = new NullDatumConverter(original);
                }

                return property;
            }
        }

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
            /// Returns true for any type because, in this code, it is only attached to properties
            /// that already had a DateTimeConverter.
            /// </summary>
            public override bool CanConvert(Type objectType) => true;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // A JSON null becomes a null result, for example for an empty date column, and
                // never reaches the wrapped converter; every other token is passed to it.
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }

                return _original.ReadJson(reader, objectType, existingValue, serializer);
            }

            /// <summary>
            /// Writing is passed through unchanged, so outgoing dates are serialized as the wrapped
            /// converter does.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                _original.WriteJson(writer, value, serializer);
            }
        }
    }
}
