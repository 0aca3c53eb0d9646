using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Suche;

/// <summary>
/// Ein einzelner Suchbegriff der Massen-Belegsuche.
/// </summary>
public sealed class SuchBegriff
{
    public SuchBegriff(string roh)
    {
        Roh = roh ?? string.Empty;
        // Norm decides duplicates and emptiness; Roh keeps the input for display.
        Norm = SuchNormalisierung.Normalisiere(Roh);
        var kompakt = SuchNormalisierung.Kompakt(Norm);

        // Eine Nummernform erst ab zwei Zeichen, von denen mindestens eines eine Ziffer ist.
        Nummernform = kompakt.Length >= 2 && kompakt.Any(char.IsDigit) ? kompakt : string.Empty;
    }

    /// <summary>Der Begriff wie eingegeben — für Anzeige, Begriffstreffer-Markierung und Berichte.</summary>
    public string Roh { get; }

    /// <summary>Der Begriff durch <see cref="SuchNormalisierung.Normalisiere"/> — Vergleichsform je Feld.</summary>
    public string Norm { get; }

    /// <summary>Die alphanumerische Nummernform, leer wenn kein Nummernbegriff.</summary>
    public string Nummernform { get; }

    public override string ToString() => Roh;
}

/// <summary>
/// Zerlegt die Begriffe aus dem Textfeld der Massen-Belegsuche.
/// </summary>
public static class SuchBegriffe
{
    private static readonly Regex _begriffRegex = new("\"([^\"]+)\"|([^\\s]+)", RegexOptions.Compiled);

    /// <summary>Die Begriffe in Eingabereihenfolge, jeder nur einmal.</summary>
    public static IReadOnlyList<SuchBegriff> Zerlege(string eingabe)
    {
        var ergebnis = new List<SuchBegriff>();
        if (string.IsNullOrWhiteSpace(eingabe))
            return ergebnis;

        var gesehen = new HashSet<string>(StringComparer.Ordinal);

        foreach (Match m in _begriffRegex.Matches(eingabe))
        {
            var roh = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim();
            if (roh.Length == 0) continue;

            var begriff = new SuchBegriff(roh);
            // A term that normalises to nothing is dropped, since it would match everywhere.
            if (begriff.Norm.Length == 0) continue;

            // Ein doppelter Begriff aus der Nutzereingabe würde je Vorgang zweimal zählen.
            if (gesehen.Add(begriff.Norm)) ergebnis.Add(begriff);
        }

        return ergebnis;
    }

    /// <summary>
    /// Eine zusammengehörende Nummer — mehrere durch Leerraum getrennte Teile mit zusammen mindestens vier Ziffern,
    /// <i>ohne</i> Buchstabenteile dazwischen außer kurzen Kennungen.
    ///
    /// <para>Arbeitet auf der unnormalisierten, ungeteilten Eingabe.</para>
    /// </summary>
    public static SuchBegriff? AlsNummer(string? eingabe)
    {
        if (string.IsNullOrWhiteSpace(eingabe) || eingabe.Contains('"'))
            return null;

        // A null separator array splits on any whitespace.
        var teile = eingabe.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length < 2)
            return null; // Ein einzelner Begriff braucht keine Zusammenfügung.

        var ziffern = 0;
        foreach (var teil in teile)
        {
            // Digits are counted per part; a part such as "A12" counts two and is not treated as a
            // letter part.
            var je = teil.Count(char.IsDigit);

            if (je == 0)
            {
                // Ein Buchstabenteil entwertet die Nummer — "KR 13063 Lift" ist keine Nummer, auch nicht mit dem nächsten Teil.
                // Ausnahme sind kurze Kennungen aus bis zu drei Buchstaben.
                if (teil.Length <= 3 && teil.All(char.IsLetter)) continue;
                return null;
            }

            ziffern += je;
        }

        // "AB 12 3" has only three digits and is rejected.
        if (ziffern < 4)
            return null;

        var begriff = new SuchBegriff(eingabe.Trim());
        // Five or more compact characters are needed; "KR 1 234" has four digits and gives
        // "KR1234" after compaction, if Kompakt keeps letters.
        return begriff.Nummernform.Length >= 5 ? begriff : null;
    }
}
