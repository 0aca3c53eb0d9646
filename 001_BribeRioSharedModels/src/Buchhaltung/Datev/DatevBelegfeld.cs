using System.Linq;
using System.Text;

namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>Belegfeld 1 (max. 36): erlaubt A-Z a-z 0-9 $ %&amp;*+-/_.</summary>
public static class DatevBelegfeld
{
    public const int MaxLaenge = 36;

    public static bool IstErlaubt(char c)
        => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
           || c is '$' or '%' or '&' or '*' or '+' or '-' or '/' or '_';

    public static bool IstGueltig(string? wert)
        => !string.IsNullOrEmpty(wert) && wert.Length <= MaxLaenge && wert.All(IstErlaubt);

    /// <summary>
    /// Verdichtet den echten, unbegrenzten Ablagecode aufs Feld: erlaubte
    /// Zeichen bleiben (Umlaute transliteriert), jede Folge anderer Zeichen
    /// wird zu einem Bindestrich. Deterministisch, damit die Zuordnung 1:1
    /// und beidseitig prüfbar bleibt.
    /// </summary>
    public static string Bilde(string? original)
    {
        // Null counts as empty, so null and whitespace-only input both yield an empty string,
        // which IstGueltig rejects.
        string o = (original ?? "").Trim();
        var sb = new StringBuilder(o.Length + 4);
        bool trennerOffen = false;
        foreach (char ch in o)
        {
            string? transl = ch switch
            {
                'ä' => "ae", 'ö' => "oe", 'ü' => "ue", 'Ä' => "Ae", 'Ö' => "Oe", 'Ü' => "Ue", 'ß' => "ss",
                _ => null
            };
            // Transliteration is tried first, so an umlaut becomes two letters instead of a
            // separator.
            string? ersatz = transl ?? (IstErlaubt(ch) ? ch.ToString() : null);
            if (ersatz is null)
            {
                trennerOffen = true;
                continue;
            }
            // A run of disallowed characters adds one hyphen, and only between kept characters: "a
            // b!" gives "a-b", with none at the start or end.
            if (trennerOffen && sb.Length > 0) sb.Append('-');
            trennerOffen = false;
            sb.Append(ersatz);
        }
        // The result is not cut to MaxLaenge; a long code still fails IstGueltig.
        return sb.ToString();
    }
}
