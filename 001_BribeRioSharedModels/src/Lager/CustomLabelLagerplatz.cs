using System.Globalization;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Lager;

/// <summary>
/// Lagerplatzcode eines Custom Labels in der Form
/// <c>R&lt;Regal&gt;E&lt;Ebene&gt;</c> bzw. <c>R&lt;Regal&gt;E&lt;Ebene&gt;-&lt;Zusatz&gt;</c>.
/// </summary>
public sealed record CustomLabelLagerplatz(int Regal, int Ebene, string Zusatz)
{
    /// <summary>
    /// Normalisierter Code des Lagerplatzes; ohne Zusatz entfaellt der Bindestrich.
    /// </summary>
    public string Code => Zusatz.Length != 0 ? $"R{Regal}E{Ebene}-{Zusatz}" : $"R{Regal}E{Ebene}";

    /// <summary>
    /// Erkennt einen angescannten Text als Lagerplatz. Der Vorsatz LAGER, die
    /// Schraegstrich-Schreibweise und Trennzeichen werden normalisiert.
    /// Liefert null, wenn der Text keinen Lagerplatz darstellt.
    /// </summary>
    public static CustomLabelLagerplatz? Erkenne(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Upper-casing first lets the LAGER prefix, R, E and suffix letters match in any case.
        var norm = text.Trim().ToUpperInvariant();
        // Anchored at the start, so LAGER is removed only as a leading prefix, together with the
        // whitespace after it.
        norm = LagerVorsatz.Replace(norm, string.Empty);
        // Slash form becomes the E form: "R12/E3" and "R12 / 3" both become "R12E3".
        norm = Schraegstrich.Replace(norm, "R$1E$2");
        // Quote marks, '=', '|' and all whitespace are removed anywhere, so "R 01 E 02" becomes
        // "R01E02".
        norm = Trennzeichen.Replace(norm, string.Empty);

        // Example: "lager r003/e12-sl1" becomes "R003E12-SL1" and matches Regal 3, Ebene 12,
        // Zusatz "SL1"; Code then gives "R3E12-SL1".
        var treffer = Platzform.Match(norm);
        return treffer.Success
            ? new CustomLabelLagerplatz(
                int.Parse(treffer.Groups[1].Value, CultureInfo.InvariantCulture),
                int.Parse(treffer.Groups[2].Value, CultureInfo.InvariantCulture),
                treffer.Groups[3].Success ? treffer.Groups[3].Value : string.Empty)
            : null;
    }

    /// <summary>
    /// Normalisierter Code des erkannten Lagerplatzes, null wenn der Text keinen
    /// Lagerplatz erkennen laesst.
    /// </summary>
    public static string? CodeAus(string? text) => Erkenne(text)?.Code;

    private static readonly Regex LagerVorsatz = new("^LAGER\\s*", RegexOptions.CultureInvariant);

    private static readonly Regex Schraegstrich = new("R\\s*([0-9]+)\\s*/\\s*E?\\s*([0-9]+)", RegexOptions.CultureInvariant);

    private static readonly Regex Trennzeichen = new("[´'’`=|\\s]", RegexOptions.CultureInvariant);

    /// <summary>
    /// Leading zeros are dropped from both numbers, and more than four significant digits do not
    /// match. The suffix is optional, with an optional hyphen: L plus 1–2 digits, S plus L/R/M plus
    /// up to 2 digits, or a lone L, R or M.
    /// </summary>
    private static readonly Regex Platzform = new("^R0*([0-9]{1,4})E0*([0-9]{1,4})(?:-?(L[0-9]{1,2}|S[LRM][0-9]{0,2}|[LRM]))?$", RegexOptions.CultureInvariant);
}
