using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Der stabile Fingerabdruck der vom <see cref="AfaRegelwerk"/> gelesenen Regeln.
/// </summary>
/// <remarks>
/// Abgedeckt werden Kennung und Bezeichnung, der Wert, Einheit und Wirkung, die Zeitscheibe,
/// die Rechtsgrundlage und die Herkunft einer Regel. Die Zeilen werden ordinal sortiert, so
/// dass die Reihenfolge der Regeln den Fingerabdruck nicht verändert.
/// </remarks>
public static class AfaRegelFingerabdruck
{
    /// <summary>
    /// Text fields escape this separator, so field boundaries in a line stay unambiguous.
    /// </summary>
    private const char Feldtrenner = '|';

    /// <summary>Die kanonische Zeile einer Regel — nach Schlüssel sortbar.</summary>
    public static string Zeile(AfaRegel? regel)
    {
        if (regel is null)
        {
            // Bilde filters out null rules before calling this, so the empty line never reaches
            // the hash there.
            return string.Empty;
        }

        // Field order is part of the fingerprint; reordering, adding or removing a field changes
        // every hash.
        var merkmale = new[]
        {
            Text(regel.RegelId),
            Text(regel.Bezeichnung),
            Zahl(regel.Wert),
            regel.Einheit.ToString(),
            Datum(regel.GueltigVon),
            Datum(regel.GueltigBis),
            Text(regel.Rechtsgrundlage),
            Text(regel.Quelle),
            regel.Wirkung.ToString(),
        };

        // Enum fields are written by name, so renaming an enum member changes the fingerprint.
        return string.Join(Feldtrenner.ToString(), merkmale);
    }

    /// <summary>
    /// Der Fingerabdruck einer Regelmenge — unabhängig von der Reihenfolge.
    /// </summary>
    public static string Bilde(IEnumerable<AfaRegel> regeln)
    {
        var zeilen = (regeln ?? Enumerable.Empty<AfaRegel>())
            .Where(r => r is not null)
            .Select(Zeile)
            .OrderBy(z => z, StringComparer.Ordinal)
            .ToList();

        var kanonisch = string.Join("\n", zeilen);
        // SHA-256 over UTF-8, written as lowercase hex: always 64 characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(kanonisch));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// The backslash is escaped first so that escapes added later are not doubled.
    /// </summary>
    private static string Text(string? wert) => (wert ?? string.Empty)
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("|", "\\|", StringComparison.Ordinal)
        .Replace("\r", "\\r", StringComparison.Ordinal)
        .Replace("\n", "\\n", StringComparison.Ordinal);

    // Festes Format ohne Endnullen: zwei Darstellungen desselben Wertes ergeben dieselbe Zeile.
    private static string Zahl(decimal? wert) =>
        wert is decimal d ? d.ToString("0.############################", CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>
    /// Only the date part is kept, so the time of day never changes the fingerprint.
    /// </summary>
    private static string Datum(DateTime? tag) =>
        tag is DateTime d ? d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;
}
