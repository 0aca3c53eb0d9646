/*
 * Splits a one-line street address into street name, house number and supplement, and returns them
 * in an immutable result. Zerlege first normalises whitespace. It then scans the pattern matches
 * from left to right, skips ordinals, and builds the result from the first remaining match. A
 * match at the start puts the street after the number; otherwise any text after the number becomes
 * the supplement. Empty input gives Leer, and no usable match gives KeineHausnummer with the whole
 * line as street.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// One address splitting result.
/// </summary>
public sealed class AdressZerlegungErgebnis
{
    public AdressZerlegungStatus Status { get; init; }
    public string Strasse { get; init; } = "";
    public string? Hausnummer { get; init; }
    public string? Zusatz { get; init; }
    /// <summary>The whitespace-normalised input.</summary>
    public string Normalisiert { get; init; } = "";

    /// <summary>
    /// Joins with one space, e.g. "Hauptstr." and "12a" give "Hauptstr. 12a"; a null or empty
    /// number yields the street alone.
    /// </summary>
    public string StrasseMitHausnummer => string.IsNullOrEmpty(Hausnummer)
        ? Strasse : $"{Strasse} {Hausnummer}";

    public bool Erfolg => Status == AdressZerlegungStatus.Erfolg;
}

/// <summary>
/// Splits a street line into street name, house number and supplement.
/// </summary>
public static class AdressZerlegung
{
    /// <summary>
    /// A number, an optional range and an optional letter suffix.
    /// </summary>
    private static readonly Regex HausnummerMuster = new Regex(
        @"\d{1,5}(?:\s*[-/]\s*\d{1,5})?(?:\s?[A-Za-z](?![A-Za-z]))?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string NormalisiereLeerraum(string? eingabe)
    {
        if (string.IsNullOrEmpty(eingabe)) return "";
        var sb = new StringBuilder(eingabe.Length);
        var vorherWar = false;            // Whitespace directly before
        foreach (var zeichen in eingabe)
        {
            if (char.IsWhiteSpace(zeichen))
            {
                // Leading whitespace is dropped because nothing has been appended yet, and each
                // whitespace run collapses to one space.
                if (sb.Length > 0 && !vorherWar) sb.Append(' ');
                vorherWar = true;
            }
            else
            {
                sb.Append(zeichen);
                vorherWar = false;
            }
        }
        // A whitespace run at the end leaves one space, removed here, so "  Am  Markt 3 " becomes
        // "Am Markt 3".
        if (sb.Length > 0 && sb[sb.Length - 1] == ' ') sb.Length--;
        return sb.ToString();
    }

    public static AdressZerlegungErgebnis Zerlege(string? strasse)
    {
        var norm = NormalisiereLeerraum(strasse);
        if (norm.Length == 0)
            return new AdressZerlegungErgebnis { Status = AdressZerlegungStatus.Leer };

        foreach (Match treffer in HausnummerMuster.Matches(norm))
        {
            // A number followed directly by a full stop and any further character is an
            // ordinal - never a house number.
            if (IstOrdnungszahl(norm, treffer)) continue;

            // Spaces inside the match are removed, e.g. "12 - 14 b" becomes "12-14b".
            var name = EntferneLeerraum(treffer.Value);

            // For a leading number the remainder is the street and Zusatz stays null.
            if (treffer.Index == 0)
            {
                return new AdressZerlegungErgebnis
                {
                    Status = AdressZerlegungStatus.Erfolg,
                    Strasse = norm.Substring(treffer.Length).Trim(),
                    Hausnummer = name,
                    Normalisiert = norm,
                };
            }

            // For "Hauptstr. 5, Hinterhaus" the rest ", Hinterhaus" loses its separators, giving
            // Zusatz "Hinterhaus" and street "Hauptstr.".
            var zusatz = SchneideZusatzZu(norm.Substring(treffer.Index + treffer.Length));
            return new AdressZerlegungErgebnis
            {
                Status = AdressZerlegungStatus.Erfolg,
                Strasse = norm.Substring(0, treffer.Index).TrimEnd(' ', ',', ';'),
                Hausnummer = name,
                Zusatz = zusatz.Length > 0 ? zusatz : null,
                Normalisiert = norm,
            };
        }

        return new AdressZerlegungErgebnis
        {
            Status = AdressZerlegungStatus.KeineHausnummer,
            Strasse = norm,
            Normalisiert = norm,
        };
    }

    private static bool IstOrdnungszahl(string norm, Match treffer)
    {
        var ende = treffer.Index + treffer.Length;
        // The dot must not be the last character, so in "Am 1. Mai 4" the 1 is skipped and 4 is
        // taken.
        return ende < norm.Length - 1 && norm[ende] == '.';
    }

    private static string EntferneLeerraum(string wert)
    {
        var sb = new StringBuilder(wert.Length);
        foreach (var zeichen in wert)
            if (!char.IsWhiteSpace(zeichen)) sb.Append(zeichen);
        return sb.ToString();
    }

    private static string SchneideZusatzZu(string rest) =>
        rest.TrimStart(' ', ',', ';', '-').Trim();
}
