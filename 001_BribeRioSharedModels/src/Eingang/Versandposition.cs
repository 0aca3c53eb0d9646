using System;
using System.Linq;

namespace BribeRio.SharedModels.Eingang;

/// <summary>
/// Erkennt Versand- und Frachtpositionen über die Bezeichnung.
///
/// Bewusst eng: nur feste Frachtbezeichnungen und ganze Wörter, die einen Posten als
/// reine Fracht ausweisen. Zusammensetzungen wie „Versandtasche“ lösen nicht aus.
/// </summary>
public static class Versandposition
{
    /// <summary>
    /// These terms match anywhere in the text, so "zzgl. versandkosten" counts as freight.
    /// </summary>
    static readonly string[] Begriffe =
    [
        "versandkosten", "versandpauschale", "versandgebühr", "versandgebuehr",
        "frachtkosten", "frachtpauschale", "lieferkosten", "transportkosten"
    ];

    /// <summary>
    /// These short words match only as whole tokens. That stops "Versandtasche" or "Frachtbrief"
    /// from triggering.
    /// </summary>
    static readonly string[] Woerter =
    [
        "versand", "porto", "fracht", "shipping"
    ];

    public static bool Ist(string? bezeichnung)
    {
        // Null and whitespace-only labels are never treated as freight.
        string b = (bezeichnung ?? "").Trim().ToLowerInvariant();
        if (b.Length == 0) return false;
        if (Begriffe.Any(b.Contains)) return true;

        // Ganze Wörter, auch in Zusammensetzungen ("Versand-Porto", "Fracht/Verpackung").
        return b.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .SelectMany(wort => wort.Split(['-', '/', ',', '.', '(', ')'], StringSplitOptions.RemoveEmptyEntries))
                .Any(wort => Woerter.Contains(wort));
    }
}
