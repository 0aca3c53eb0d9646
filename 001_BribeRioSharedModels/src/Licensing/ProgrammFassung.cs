using System;
using System.Collections.Generic;


namespace BribeRio.SharedModels.Licensing;

/// <summary>
/// Versions-Baustein für die Lizenz-Client-Kennung.
///
/// Format:  BribeRio-WPF/&lt;Version&gt;
///   BribeRio-WPF/1.0.5.5
///
/// Nach der Versionsnummer darf, durch Leerzeichen oder Klammer getrennt, eine Zusatzangabe folgen.
/// </summary>
public static class ProgrammFassung
{
    public const string Praefix = "BribeRio-WPF/";

    /// <summary>Schutz gegen aufgeblähte Werte – keine reale Versionsnummer braucht mehr.</summary>
    private const int HoechstensZiffern = 9;
    private const int HoechstensTeile = 4;

    /// <summary>
    /// Gibt die Versionsnummer einer BribeRio-WPF-Kennung zurück, sonst null.
    /// Fremde Kennungen und ungültige Versionsangaben liefern null.
    /// </summary>
    public static string? AusKennung(string? kennung)
    {
        if (string.IsNullOrEmpty(kennung)) return null;

        // Leading whitespace is tolerated. The prefix comparison is ordinal and therefore
        // case-sensitive.
        var s = kennung.TrimStart();
        if (!s.StartsWith(Praefix, StringComparison.Ordinal)) return null;

        var teile = new List<int>(HoechstensTeile);
        var z = 0;
        var ziffern = 0;

        for (var i = Praefix.Length; i < s.Length; i++)
        {
            var c = s[i];

            if (c >= '0' && c <= '9')
            {
                // Nine digits keep z within int range: 999,999,999 is below int.MaxValue.
                if (++ziffern > HoechstensZiffern) return null;
                z = z * 10 + (c - '0');
                continue;
            }

            if (c == '.')
            {
                // Rejects empty parts such as "1..2" or ".1", and a fourth dot, so at most four
                // parts are accepted.
                if (ziffern == 0 || teile.Count == 3) return null;
                teile.Add(z);
                z = 0;
                ziffern = 0;
                continue;
            }

            // Nur ein Leerzeichen oder eine Klammer beendet die Versionsnummer.
            if (c == ' ' || c == '(') break;
            // Any other character, such as a letter or a dash, invalidates the whole identifier.
            return null;
        }

        // Catches a trailing dot and a prefix followed by nothing.
        if (ziffern == 0) return null;
        teile.Add(z);

        // A single number such as "BribeRio-WPF/5" is not a version.
        if (teile.Count < 2) return null;

        // Nur Nullen bedeuten: es wurde keine Version angegeben.
        if (teile.TrueForAll(t => t == 0)) return null;

        // Rebuilt from the parsed ints, so leading zeros vanish: "01.2" becomes "1.2".
        return string.Join(".", teile);
    }
}
