using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Stabiler <c>SHA-256</c>-Fingerabdruck des AfA-Regelsatzes.
/// </summary>
/// <remarks>
/// Die Regeln gehören mit allen Eigenschaften (Quelle, Gültigkeitszeitraum,
/// Rechtsgrundlage) dazu: eine geänderte Regel ändert den Fingerabdruck.
/// <para>Die Zeilen werden sortiert und mit `\n` verbunden.</para>
/// </remarks>
public static class AfaRegelFingerabdruck
{
    /// <summary>
    /// Text escapes this character, so it only ever appears as a field boundary.
    /// </summary>
    private const char Feldtrenner = '|';

    /// <summary>
    /// Alle Eigenschaften der Regel in fester Feldfolge. Ein neues Feld gehört mit an
    /// diese Stelle, sonst unterscheiden sich zwei andere Gesetzeslagen im Fingerabdruck
    /// nicht.
    /// </summary>
    public static string Zeile(AfaRegel regel)
    {
        if (regel is null)
            return string.Empty;

        // The order is part of the fingerprint. Reordering fields, or renaming enum members
        // written via ToString, changes every hash.
        string[] felder =
        [
            Text(regel.RegelId),
            Text(regel.Bezeichnung),
            Zahl(regel.Wert),
            regel.Einheit.ToString(),
            Datum(regel.GueltigVon),
            Datum(regel.GueltigBis),
            Text(regel.Rechtsgrundlage),
            Text(regel.Quelle),
            regel.Wirkung.ToString()
        ];

        return string.Join(Feldtrenner.ToString(), felder);
    }

    public static string Bilde(IEnumerable<AfaRegel> regeln)
    {
        // Null rules are skipped and duplicates each count. Sorting makes the input order
        // irrelevant.
        var zeilen = (regeln ?? Enumerable.Empty<AfaRegel>())
            .Where(r => r is not null)
            .Select(Zeile)
            .OrderBy(z => z, StringComparer.Ordinal)
            .ToList();

        var rumpf = string.Join("\n", zeilen);
        // The result is always 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rumpf))).ToLowerInvariant();
    }

    /// <summary>
    /// The backslash is escaped first so that later escapes stay unambiguous. Null is written the
    /// same as empty.
    /// </summary>
    private static string Text(string wert)
        => (wert ?? string.Empty)
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("|", "\\|", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal);

    /// <summary>
    /// InvariantCulture ohne nachlaufende Nullen: `29.10` und `29.1` dürfen den
    /// Fingerabdruck nicht verschieben.
    /// </summary>
    private static string Zahl(decimal? wert)
        => wert is decimal v
            ? v.ToString("0.############################", CultureInfo.InvariantCulture)
            : string.Empty;

    /// <summary>
    /// The time of day is dropped, so only the calendar date affects the hash.
    /// </summary>
    private static string Datum(DateTime? tag)
        => tag is DateTime d
            ? d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : string.Empty;
}
