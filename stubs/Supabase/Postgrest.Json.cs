// Stand-in for the Supabase.Postgrest package: its serializer settings, contract resolver and date converter,
// which map a model's [Column]/[PrimaryKey] properties to the JSON that goes to and comes from the table.
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Supabase.Postgrest
{
    /// <summary>
    /// Names each property after its [Column]/[PrimaryKey]; in a request body (insert/update/upsert state) it leaves out
    /// the primary key (unless shouldInsert or upsert), ignoreOnInsert/ignoreOnUpdate columns and model properties without
    /// a column attribute. The state is read when writing, so cached contracts follow SetState.
    /// </summary>
    public class PostgrestContractResolver : DefaultContractResolver
    {
        private bool _insert, _update, _upsert;

        public void SetState(bool isInsert = false, bool isUpdate = false, bool isUpsert = false)
        {
            _insert = isInsert; _update = isUpdate; _upsert = isUpsert;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            var spalte = member.GetCustomAttribute<ColumnAttribute>();
            var schluessel = member.GetCustomAttribute<PrimaryKeyAttribute>();
            bool imModell = typeof(BaseModel).IsAssignableFrom(member.DeclaringType);
            if (member.GetCustomAttribute<ReferenceAttribute>() != null)
                property.Ignored = true;
            else if (spalte != null)
            {
                property.PropertyName = spalte.ColumnName;
                property.NullValueHandling = spalte.NullValueHandling;
                property.ShouldSerialize = _ => !(_insert && spalte.IgnoreOnInsert) && !(_update && spalte.IgnoreOnUpdate);
            }
            else if (schluessel != null)
            {
                property.PropertyName = schluessel.ColumnName;
                property.ShouldSerialize = _ => schluessel.ShouldInsert || _upsert;
            }
            else if (imModell)
                property.ShouldSerialize = _ => !(_insert || _update || _upsert);

            var typ = Nullable.GetUnderlyingType(property.PropertyType!) ?? property.PropertyType;
            if (typ == typeof(DateTime) && property.Converter == null)
                property.Converter = new Converters.DateTimeConverter();
            return property;
        }
    }

    public partial class Client
    {
        /// <summary>Fresh settings with a <see cref="PostgrestContractResolver"/>; read dates come back as UTC.</summary>
        public static JsonSerializerSettings SerializerSettings(ClientOptions? options = null) => new()
        {
            ContractResolver = new PostgrestContractResolver(),
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };
    }
}

namespace Supabase.Postgrest.Converters
{
    /// <summary>Reads ISO date/time text (or a parsed date) into DateTime (UTC) and writes DateTime as ISO-8601 round-trip text.</summary>
    public class DateTimeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
            => (Nullable.GetUnderlyingType(objectType) ?? objectType) == typeof(DateTime);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            switch (reader.Value)
            {
                case null: return null;
                case DateTime d: return d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d;
                case DateTimeOffset o: return o.UtcDateTime;
                default:
                    return DateTime.Parse(reader.Value.ToString()!, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value is DateTime d)
                writer.WriteValue((d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d).ToString("o", CultureInfo.InvariantCulture));
            else
                writer.WriteNull();
        }
    }
}
