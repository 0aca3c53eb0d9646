using System.Globalization;
using System.Text;

namespace BribeRio.Installer.Views.Gemeinsam;

/// Behandelt die Zugriffstaste in Anzeigetexten.
///
/// <para>
/// Ein einzelner Unterstrich markiert die Zugriffstaste, ein doppelter steht für einen Unterstrich.
/// </para>
public static class Zugriffstaste
{
    /// Der Text ohne Zugriffstastenmarkierung.
    public static string Ohne(string text)
    {
        // Null and empty both give an empty string, so callers never get null back.
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        var ergebnis = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '_')
            {
                // A doubled underscore becomes one literal underscore; a single one is dropped.
                // Example: "Datei__Name _Öffnen" becomes "Datei_Name Öffnen".
                if (i + 1 < text.Length && text[i + 1] == '_')
                {
                    ergebnis.Append('_');
                    // Skips the second underscore so it is not read as a marker.
                    i++;
                }
            }
            else
            {
                ergebnis.Append(text[i]);
            }
        }

        return ergebnis.ToString();
    }

    /// Die Zugriffstaste des Textes in Kleinschreibung, oder <c>null</c>, wenn er keine hat.
    public static string Taste(string text, CultureInfo kultur = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // The loop stops before the last character because a trailing single underscore marks
        // nothing.
        for (var i = 0; i < text.Length - 1; i++)
        {
            if (text[i] != '_')
            {
                continue;
            }

            if (text[i + 1] == '_')
            {
                // Skips escaped pairs, so "a__b" has no key, while "a___b" gives "b".
                i++;
            }
            else
            {
                // The first marker decides; later ones are ignored. Without a culture the
                // invariant one is used, so the key is the same whatever the current culture.
                return text[i + 1].ToString().ToLower(kultur ?? CultureInfo.InvariantCulture);
            }
        }

        return null;
    }
}
