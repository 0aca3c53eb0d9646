namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Erkennt Einkaufs-Positionen, die eine Gutschrift/Rückerstattung darstellen.
/// </summary>
public static partial class EinkaufPositionArt
{
    // Klare Rückerstattungs-Begriffe (lower-case Vergleich auf der Bezeichnung).
    static readonly string[] ErstattungBegriffe =
        ["rückerstattung", "rueckerstattung", "erstattung", "gutschrift", "preisnachlass", "preisminderung"];

    // Schwache Einzel-Wörter nur nach Wort-Zerlegung vergleichen –
    // reine Teilstring-Treffer in zusammengesetzten Wörtern wären zu empfindlich.
    static readonly string[] ErstattungWoerter =
        ["rabatt", "nachlass", "refund", "discount"];

    /// <summary>
    /// Liegt die Position als Rückerstattung vor – negativer Betrag
    /// ODER ein Erstattungs-Begriff im Text?
    /// </summary>
    public static bool IstRueckerstattung(string? bezeichnung, decimal betrag)
        => betrag < 0 || IstRueckerstattung(bezeichnung);

    /// <summary>
    /// First splits on whitespace, then on punctuation inside each token, so "Preis-Rabatt" yields
    /// "Rabatt" as a separate word.
    /// </summary>
    static IEnumerable<string> ZerlegeInWoerter(string text)
        => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
               .SelectMany(wort => wort.Split(['-', '/', ',', '.', '(', ')', ':'], StringSplitOptions.RemoveEmptyEntries));
}
