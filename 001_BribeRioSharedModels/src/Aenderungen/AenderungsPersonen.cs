using System.Linq;

namespace BribeRio.SharedModels.Aenderungen;

/// <summary>
/// Wer hinter einer Änderung steckt - Schlüssel, Kürzel, Farbe.
/// </summary>
public static class AenderungsPersonen
{
    /// <summary>Anzahl der Farbtöne.</summary>
    public const int Farben = 8;

    /// <summary>
    /// Der Schlüssel: an der Person, nicht am Namen, und berechenbar aus dem, was der Eintrag trägt.
    ///
    /// <para><c>a:&lt;name></c> für Automatik und KI, <c>u:&lt;guid></c> am Benutzer,
    /// <c>m:&lt;id></c> an der Personal-Nummer, <c>n:&lt;name></c> als letzter Notbehelf.</para>
    /// </summary>
    public static string Schluessel(Aenderung a)
    {
        // Automatik and KI are keyed by name even when they carry a user id, so each automation
        // counts as its own person.
        if (a.Urheber is AenderungsUrheber.Automatik or AenderungsUrheber.Ki)
            return "a:" + Normal(a.Wer);

        // The order GUID, personnel number, name is fixed. An entry with only a personnel number
        // gets an "m:" key, which differs from the "u:" key of another entry for the same user
        // that carries the GUID.
        if (a.BenutzerId is { } guid && guid != Guid.Empty)
            return "u:" + guid.ToString("N");

        if (a.MitarbeiterId is > 0)
            return FormattableString.Invariant($"m:{a.MitarbeiterId}");

        var name = Normal(a.Wer);
        // Every entry without any name shares the key "?".
        return name.Length == 0 ? "?" : "n:" + name;
    }

    /// <summary>
    /// Das Kürzel: die Anfangsbuchstaben des ersten und des letzten Worts in Versalien, bei nur einem Wort
    /// dessen erste zwei Zeichen. Ab einem <c>@</c> wird abgeschnitten.
    /// </summary>
    public static string Kuerzel(string? name)
    {
        var rein = (name ?? "").Trim();
        var a    = rein.IndexOf('@');
        // Only an "@" after the first character cuts the text: "anna.berg@x" becomes "anna.berg",
        // which gives "AB".
        if (a > 0) rein = rein[..a];

        var woerter = rein.Split([' ', '.', '_', '-', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray()))
            .Where(w => w.Length > 0)
            .ToList();

        if (woerter.Count == 0) return "?";
        if (woerter.Count == 1)
        {
            var w = woerter[0];
            // For a single word, "anna" gives "An" and "x" gives "X".
            return w.Length == 1
                ? w.ToUpperInvariant()
                : $"{char.ToUpperInvariant(w[0])}{char.ToLowerInvariant(w[1])}";
        }
        return $"{char.ToUpperInvariant(woerter[0][0])}{char.ToUpperInvariant(woerter[^1][0])}";
    }

    /// <summary>
    /// Welcher Ton - nach dem FNV-1a-Hash des Schlüssels: 0…7.
    /// </summary>
    public static int FarbIndex(string? schluessel)
    {
        unchecked
        {
            // These are the 32-bit FNV-1a offset basis and prime. unchecked lets the multiply
            // wrap. The hash runs over UTF-16 chars, not bytes. It stays the same across runs, so
            // a key always maps to the same tone.
            var hash = 2166136261u;
            var text = schluessel ?? "";
            for (var i = 0; i < text.Length; i++)
            {
                hash ^= text[i];
                hash *= 16777619;
            }
            // Taking the remainder on the unsigned value keeps the result in 0..7.
            return (int)(hash % Farben);
        }
    }

    private static string Normal(string? text) => (text ?? "").Trim().ToLowerInvariant();
}
