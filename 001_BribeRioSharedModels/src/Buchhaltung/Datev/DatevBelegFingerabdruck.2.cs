/*
 * Computes a SHA-256 fingerprint of a document together with its line items and allocation lines.
 * Bilde writes the header as one pipe-separated "K" line, each line item as a "P" line and each
 * allocation as an "L" line. It sorts the P and L lines, joins everything with '\n', encodes it as
 * UTF-8 and hashes it through Sha256Hex. Zahl and Text normalise numbers and strings, so equal
 * values always produce equal bytes.
 */
using System.Security.Cryptography;
using System.Text;
using BribeRio.SharedModels.Kontierung;

namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Fachlicher Fingerabdruck eines Belegs für die revisionsfeste Speicherung.
/// </summary>
/// <remarks>
/// Bildet ausschließlich auf <b>Felder</b> ab, die der Export tatsächlich mitschreibt
/// (siehe <see cref="KopfFelder"/>, <see cref="PositionsFelder"/>,
/// <see cref="KontierungsFelder"/>).
///
/// <para><b>Achtung:</b> Eine Änderung an diesem Fingerabdruck ändert den Prüfwert von
/// <i>jeder</i> bereits gespeicherten Sicherung.</para>
/// </remarks>
public static class DatevBelegFingerabdruck
{
    /// <summary>
    /// Fixing the culture keeps the decimal point, digits and date format independent of the
    /// machine's locale. Otherwise a different server locale would change every stored check value.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>Die fachlichen Felder des Belegkopfes. Jedes geht in den Prüfwert ein.</summary>
    public static IReadOnlyList<string> KopfFelder { get; } =
    [
        "Id", "Belegtyp", "Rechnungsdatum", "Brutto", "Netto", "Ust",
        "SteuersatzProzent", "Sachkonto", "Gegenkonto", "Kategorie",
        "Kostenstelle1", "ExterneRechnungsNr", "BelegNr", "ZahlungsempfaengerName",
        "IstStorniert", "DokumentId", "IstInnergemeinschaftlich",
    ];

    /// <summary>Die Positionen. Reihenfolge gehört zum Vertrag.</summary>
    public static IReadOnlyList<string> PositionsFelder { get; } =
    [
        "Kategorie", "Netto", "UstProzent", "Ust", "Brutto",
        "Kostenstelle", "Projekt",
    ];

    /// <summary>Die Verteilungszeilen (Kontierung).</summary>
    public static IReadOnlyList<string> KontierungsFelder { get; } =
    [
        "Sachkonto", "Gegenkonto", "Kostenstelle1", "Kostenstelle2",
        "Kostentraeger", "Steuerschluessel", "Netto", "Ust", "Brutto", "Position",
    ];

    /// <summary>
    /// Only beleg is required. A null positionen or kontierungen is treated as an empty sequence,
    /// so the result then depends on the header alone.
    /// </summary>
    public static string Bilde(
        BelegModel beleg,
        IEnumerable<BelegEntryLine> positionen,
        IEnumerable<LineKontierung> kontierungen)
    {
        ArgumentNullException.ThrowIfNull(beleg);

        var sb = new StringBuilder();

        // An absent nullable value writes an empty string between pipes, so later columns keep
        // their place. Flags become '1' or '0'. Belegtyp is written as its integer value, so
        // renumbering that enum would change existing fingerprints.
        sb.Append("K|")
          .Append(beleg.Id.ToString(Inv)).Append('|')
          .Append(beleg.Belegtyp is { } bt ? ((int)bt).ToString(Inv) : "").Append('|')
          .Append(beleg.Rechnungsdatum.ToString("yyyy-MM-dd", Inv)).Append('|')
          .Append(Zahl(beleg.Brutto)).Append('|').Append(Zahl(beleg.Netto)).Append('|')
          .Append(Zahl(beleg.Ust)).Append('|')
          .Append(beleg.SteuersatzProzent is { } s ? Zahl(s) : "").Append('|')
          .Append(Text(beleg.Sachkonto)).Append('|').Append(Text(beleg.Gegenkonto)).Append('|')
          .Append(Text(beleg.Kategorie)).Append('|').Append(Text(beleg.Kostenstelle1)).Append('|')
          .Append(Text(beleg.ExterneRechnungsNr)).Append('|')
          .Append(beleg.BelegNr.ToString(Inv)).Append('|')
          .Append(Text(beleg.ZahlungsempfaengerName)).Append('|')
          .Append(beleg.IstStorniert ? '1' : '0').Append('|')
          .Append(beleg.DokumentId?.ToString(Inv) ?? "").Append('|')
          .Append((beleg.IstInnergemeinschaftlich ?? false) ? '1' : '0').Append('\n');

        // Serialised lines are sorted ordinally, so the hash does not depend on the order in which
        // line items arrive. Two identical items both stay in and both count.
        var sortedPos = (positionen ?? Array.Empty<BelegEntryLine>())
            .Select(p => string.Join('|',
                "P",
                Text(p.Kategorie),
                Zahl(p.Netto),
                Zahl(p.UstProzent),
                Zahl(p.Ust),
                Zahl(p.Brutto),
                Text(p.Kostenstelle),
                Text(p.Projekt)))
            .OrderBy(x => x, StringComparer.Ordinal);

        foreach (var line in sortedPos)
        {
            sb.Append(line).Append('\n');
        }

        // Position is written as an ordinary field, and the finished lines are still sorted as
        // text like the line items.
        var sortedK = (kontierungen ?? Array.Empty<LineKontierung>())
            .Select(k => string.Join('|',
                "L",
                Text(k.Sachkonto),
                Text(k.Gegenkonto),
                Text(k.Kostenstelle1),
                Text(k.Kostenstelle2),
                Text(k.Kostentraeger),
                Text(k.Steuerschluessel),
                Zahl(k.Netto),
                Zahl(k.Ust),
                Zahl(k.Brutto),
                k.Position.ToString(Inv)))
            .OrderBy(x => x, StringComparer.Ordinal);

        foreach (var line in sortedK)
        {
            sb.Append(line).Append('\n');
        }

        // The result is always 64 lowercase hexadecimal characters.
        return Sha256Hex(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    public static string Sha256Hex(byte[] daten)
        => Convert.ToHexString(SHA256.HashData(daten)).ToLowerInvariant();

    /// <summary>
    /// "0.00####" always writes at least two and at most six decimals, so 12.5m and 12.500m both
    /// give "12.50", and 1.2345678m is rounded to "1.234568". This way a decimal's stored scale
    /// cannot change the hash.
    /// </summary>
    private static string Zahl(decimal wert) => wert.ToString("0.00####", Inv);

    /// <summary>"\" vor "|" und Zeilenumbrüche als <c>\n</c>, damit der Vertrag zweideutigkeitsfrei bleibt.</summary>
    private static string Text(string? wert)
        => (wert ?? "").Trim()
            .Replace("\\", "\\\\")
            .Replace("|", "\\|")
            .Replace("\n", "\\n");
}
