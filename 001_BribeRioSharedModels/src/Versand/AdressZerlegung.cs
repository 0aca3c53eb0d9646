using System.Text;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Versand;

/// <summary>Ergebnis der Zerlegung einer amtlichen Anschriftenzeile.</summary>
public sealed class AdressZerlegungErgebnis
{
    public AdressZerlegungStatus Status { get; init; }

    /// <summary>Straße ohne Hausnummer; bei Status ≠ Erfolg der normalisierte Wert.</summary>
    public string Strasse { get; init; } = "";

    public string? Hausnummer { get; init; }

    /// <summary>Rest nach Hausnummer und Trennzeichen; leer als null.</summary>
    public string? Zusatz { get; init; }

    /// <summary>Straße und Hausnummer mit einem Zeichen Leerraum zusammengesetzt.</summary>
    public string StrasseMitHausnummer =>
        string.IsNullOrEmpty(Hausnummer) ? Strasse : Strasse + " " + Hausnummer;

    public bool Erfolg => Status == AdressZerlegungStatus.Erfolg;

    /// <summary>Die geteilte Norm, auf der Zerlegung und Paketsplitter stehen.</summary>
    public string Normalisiert { get; init; } = "";
}

/// <summary>
/// Geteilte Norm für Privattreffer und Paketträger zur Straßen-Hausnummer-Zerlegung.
/// </summary>
public static class AdressZerlegung
{
    /// <summary>
    /// Kurzhausnummer – bis zu fünf Ziffern, optional ein Bereich mit Bindestrich oder
    /// Schrägstrich, dahinter optional ein lateinischer Buchstabe, der nicht Wortbestandteil ist.
    /// </summary>
    private static readonly Regex HausnummerMuster = new(
        @"\d{1,5}(?:\s*[-/]\s*\d{1,5})?(?:\s?[A-Za-z](?![A-Za-z]))?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Fasst Folgen aus Leerraum zu einem Leerzeichen zusammen und entfernt ihn am Rand.
    /// </summary>
    public static string NormalisiereLeerraum(string? eingabe)
    {
        if (string.IsNullOrEmpty(eingabe))
            return "";
        var ergebnis = new StringBuilder(eingabe.Length);
        var ebenLeerraum = false;
        foreach (var zeichen in eingabe)
        {
            if (char.IsWhiteSpace(zeichen))
            {
                // Leading whitespace is never appended because the builder is still empty. Any
                // whitespace character, including tabs and newlines, becomes one space. For
                // example, "  Haupt str.   5 " gives "Haupt str. 5".
                if (ergebnis.Length > 0 && !ebenLeerraum)
                    ergebnis.Append(' ');
                ebenLeerraum = true;
            }
            else
            {
                ergebnis.Append(zeichen);
                ebenLeerraum = false;
            }
        }
        // At most one trailing space can remain, since runs of whitespace collapse to one.
        if (ergebnis.Length > 0 && ergebnis[^1] == ' ')
            ergebnis.Length--;
        return ergebnis.ToString();
    }

    public static AdressZerlegungErgebnis Zerlege(string? strasse)
    {
        var norm = NormalisiereLeerraum(strasse);
        // A Leer result keeps Strasse and Normalisiert empty and Hausnummer null.
        if (norm.Length == 0)
            return new AdressZerlegungErgebnis { Status = AdressZerlegungStatus.Leer };

        // Matches are tried from left to right, and the first one that is not an ordinal becomes
        // the house number. For example, "Straße des 17. Juni 5" skips "17" and takes "5".
        foreach (Match treffer in HausnummerMuster.Matches(norm))
        {
            if (IstOrdnungszahl(norm, treffer))
                continue;
            var hausnummer = EntferneLeerraum(treffer.Value);
            // A line that starts with the number, such as "12 Hauptstraße", gets no Zusatz. A line
            // that is only "12" succeeds with an empty Strasse.
            if (treffer.Index == 0)
            {
                return new AdressZerlegungErgebnis
                {
                    Status = AdressZerlegungStatus.Erfolg,
                    Strasse = norm[treffer.Length..].Trim(),
                    Hausnummer = hausnummer,
                    Normalisiert = norm
                };
            }
            // For example, "Hauptstr. 12a, Hinterhaus" gives Strasse "Hauptstr.", Hausnummer "12a"
            // and Zusatz "Hinterhaus". A range written "12 - 14" becomes "12-14".
            var rest = SchneideZusatzZu(norm[(treffer.Index + treffer.Length)..]);
            return new AdressZerlegungErgebnis
            {
                Status = AdressZerlegungStatus.Erfolg,
                Strasse = norm[..treffer.Index].TrimEnd(' ', ',', ';'),
                Hausnummer = hausnummer,
                Zusatz = rest.Length > 0 ? rest : null,
                Normalisiert = norm
            };
        }

        return new AdressZerlegungErgebnis
        {
            Status = AdressZerlegungStatus.KeineHausnummer,
            Strasse = norm,
            Normalisiert = norm
        };
    }

    /// <summary>
    /// Eine Treffergruppe mit nachgestelltem Punkt ist eine Ordnungszahl
    /// („5. Etage"), keine Hausnummer; der Matcher läuft weiter zur nächsten Stelle.
    /// </summary>
    private static bool IstOrdnungszahl(string norm, Match treffer)
    {
        var hinter = treffer.Index + treffer.Length;
        // A dot that is the last character of the line does not count, so "Hauptstr 5." keeps 5 as
        // the house number.
        return hinter < norm.Length - 1 && norm[hinter] == '.';
    }

    private static string EntferneLeerraum(string wert)
    {
        var ergebnis = new StringBuilder(wert.Length);
        foreach (var zeichen in wert)
        {
            if (!char.IsWhiteSpace(zeichen))
                ergebnis.Append(zeichen);
        }
        return ergebnis.ToString();
    }

    private static string SchneideZusatzZu(string rest) =>
        rest.TrimStart(' ', ',', ';', '-').Trim();
}
