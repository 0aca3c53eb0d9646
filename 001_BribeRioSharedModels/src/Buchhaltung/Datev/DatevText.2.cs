using System.Linq;
using System.Text;

namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Textfelder mit festen DATEV-Maxima. Normalisierung kollabiert Steuerzeichen
/// (TAB/CR/LF im Eingang) und Whitespace zu einem Leerzeichen.
/// </summary>
public static class DatevText
{
    public const int BuchungstextMax = 60;
    public const int KostenstelleMax = 36;

    /// <summary>Normalisieren auf max. 60: Steuerzeichen/Whitespace → 1 Leerzeichen (kollabiert).</summary>
    public static string Buchungstext(string? text)
    {
        var sb = new StringBuilder();
        bool trennerOffen = false;
        foreach (char ch in text ?? "")
        {
            // Setting the flag only once text exists drops leading whitespace; trailing whitespace
            // is dropped because no character follows to emit the space.
            if (char.IsControl(ch) || char.IsWhiteSpace(ch)) { trennerOffen = sb.Length > 0; continue; }
            if (trennerOffen) sb.Append(' ');
            trennerOffen = false;
            sb.Append(ch);
        }
        string o = sb.ToString();
        // Cutting at 60 can leave a trailing space, so it is trimmed; the result may then be
        // shorter than 60.
        return o.Length <= BuchungstextMax ? o : o.Substring(0, BuchungstextMax).TrimEnd();
    }

    /// <summary>
    /// Empty is valid here, unlike Belegfeld and the posting key.
    /// </summary>
    public static bool KostenstelleGueltig(string? wert)
        => wert is not null && wert.Length <= KostenstelleMax
           && wert.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                            || c == '_' || c == ' ');

    /// <summary>Buchungsschlüssel 1–4-stellig ausschließlich Ziffern. Leer/null ungültig.</summary>
    public static bool BuGueltig(string? wert)
        => wert is not null && wert.Length is >= 1 and <= 4 && wert.All(char.IsAsciiDigit);
}
