/*
 * Collects typed payload fields as invariant-culture strings in insertion order and hands them to
 * EingangIdempotenzLogik.BerechnePayloadHash. Each method returns the builder for chaining.
 */
using System.Globalization;

namespace BribeRio.SharedModels.Eingang;

public sealed class EingangPayloadBuilder
{
    /// <summary>
    /// A list keeps duplicate keys, so they are only rejected when BerechneHash runs.
    /// </summary>
    private readonly List<KeyValuePair<string, string?>> _felder = [];

    public EingangPayloadBuilder MitString(string schluessel, string? wert)
    {
        return FuegeHinzu(schluessel, wert);
    }

    public EingangPayloadBuilder MitInt(string schluessel, int? wert)
    {
        return FuegeHinzu(
            schluessel,
            wert?.ToString(CultureInfo.InvariantCulture));
    }

    public EingangPayloadBuilder MitDecimal(string schluessel, decimal? wert)
    {
        // G29 drops trailing zeros, so 1.50m and 1.5m both become "1.5" and hash alike.
        return FuegeHinzu(
            schluessel,
            wert?.ToString("G29", CultureInfo.InvariantCulture));
    }

    public EingangPayloadBuilder MitBool(string schluessel, bool? wert)
    {
        // Null stays null instead of "false", so an unknown value hashes differently from false.
        return FuegeHinzu(schluessel, wert switch
        {
            true => "true",
            false => "false",
            _ => null
        });
    }

    public EingangPayloadBuilder MitUtcDateTime(string schluessel, DateTime? wert)
    {
        // Null passes; only a present non-UTC value throws. The round-trip "O" format keeps full
        // precision.
        if (wert is { Kind: not DateTimeKind.Utc })
        {
            throw new ArgumentException(
                "Payload-Zeitpunkte muessen UTC sein.",
                nameof(wert));
        }

        return FuegeHinzu(
            schluessel,
            wert?.ToString("O", CultureInfo.InvariantCulture));
    }

    public EingangPayloadBuilder MitGuid(string schluessel, Guid? wert)
    {
        return FuegeHinzu(schluessel, wert?.ToString("D"));
    }

    public EingangPayloadBuilder MitEnum<TEnum>(string schluessel, TEnum wert)
        where TEnum : struct, Enum
    {
        // Enums are hashed by numeric value, so renaming a member keeps the hash while renumbering
        // changes it.
        return FuegeHinzu(
            schluessel,
            Convert.ToInt64(wert, CultureInfo.InvariantCulture)
                .ToString(CultureInfo.InvariantCulture));
    }

    public EingangPayloadBuilder MitOptionalemEnum<TEnum>(
        string schluessel,
        TEnum? wert) where TEnum : struct, Enum
    {
        return FuegeHinzu(
            schluessel,
            wert.HasValue
                ? Convert.ToInt64(wert.Value, CultureInfo.InvariantCulture)
                    .ToString(CultureInfo.InvariantCulture)
                : null);
    }

    public string BerechneHash()
    {
        return EingangIdempotenzLogik.BerechnePayloadHash(_felder);
    }

    /// <summary>
    /// Keys are not checked here; blank or duplicate keys only fail in BerechnePayloadHash.
    /// </summary>
    private EingangPayloadBuilder FuegeHinzu(string schluessel, string? wert)
    {
        _felder.Add(new KeyValuePair<string, string?>(schluessel, wert));
        return this;
    }
}
