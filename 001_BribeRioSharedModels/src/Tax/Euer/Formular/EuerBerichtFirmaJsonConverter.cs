/*
 * Converts Firma to and from JSON through a private four-field shape, so only Id, Name,
 * Steuernummer and Rechtsform are read or written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Tax.Euer.Formular;

public sealed class EuerBerichtFirmaJsonConverter : JsonConverter<Firma>
{
    private sealed class Firmenbezug
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Steuernummer { get; set; }
        public string? Rechtsform { get; set; }
    }

    public override Firma? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Deserializing the private type instead of Firma keeps this converter from calling
        // itself; a JSON null gives null, and missing strings become empty.
        var f = JsonSerializer.Deserialize<Firmenbezug>(ref reader, options);
        return f is null ? null : new Firma
        {
            Id = f.Id,
            Name = f.Name ?? "",
            Steuernummer = f.Steuernummer ?? "",
            Rechtsform = f.Rechtsform ?? ""
        };
    }

    /// <summary>
    /// Writes the same four fields with the caller's options, so naming policies apply as for other
    /// types.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Firma value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, new Firmenbezug
        {
            Id = value.Id,
            Name = value.Name,
            Steuernummer = value.Steuernummer,
            Rechtsform = value.Rechtsform
        }, options);
}
