using System;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Kanonische Normalisierung für tolerante Textvergleiche im Einkauf.
/// Rein, ohne Datenbank und Bedienoberfläche.
/// </summary>
public static class EinkaufTextVergleich
{
    /// <summary>
    /// Entfernt Randleerzeichen, kleinschreibt kulturunabhängig und fasst Folgen aus
    /// Leerzeichen, Tabulatoren und Zeilenumbrüchen zu einem Leerzeichen zusammen.
    /// Leere Eingaben liefern eine leere Zeichenkette.
    /// </summary>
    public static string Normal(string text)
    {
        // Null, empty and whitespace-only text all give the same empty result, so they compare as
        // equal.
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Trim is not strictly needed because of RemoveEmptyEntries; the split on these four
        // characters does the collapsing. Other whitespace such as non-breaking spaces stays
        // inside words.
        var teile = text.Trim().ToLowerInvariant().Split(
            [' ', '\t', '\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries);

        return string.Join(" ", teile);
    }
}
