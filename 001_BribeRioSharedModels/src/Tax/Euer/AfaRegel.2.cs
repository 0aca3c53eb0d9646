using System.Globalization;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// A rule's confirmation status is derived from its source text alone; no separate flag is stored,
/// so changing Quelle can change Stand.
/// </summary>
public sealed class AfaRegel
{
    /// <summary>
    /// Matched as case-insensitive substrings anywhere in the source, so both spellings of the form
    /// guide are listed.
    /// </summary>
    private static readonly string[] AmtlicheVeroeffentlichungen =
    {
        "BGBl", "BStBl", "BMF-Schreiben", "Anleitung zur Anlage EUER", "Anleitung zur Anlage EÜR"
    };

    /// <summary>Der geregelte Wert. Ist er nicht hinterlegt, ist das ein offener, kein genullter Wert.</summary>
    public decimal? Wert { get; init; }

    public AfaRegelStand Stand => StandAus(Quelle);
    public string RegelId { get; init; } = string.Empty;
    public string Bezeichnung { get; init; } = string.Empty;
    public string Rechtsgrundlage { get; init; } = string.Empty;
    public string Quelle { get; init; } = string.Empty;
    public AfaRegelEinheit Einheit { get; init; } = AfaRegelEinheit.Betrag;
    public DateTime GueltigVon { get; init; }
    public DateTime? GueltigBis { get; init; }
    public bool HatWert => Wert.HasValue;
    public AfaRegelWirkung Wirkung { get; init; }

    /// <summary>
    /// Stand aus der hinterlegten Quelle. Ausschließlich lokal ausgewertet: mit Treffer in einer
    /// amtlichen Veröffentlichung und einer Jahreszahl ist der Wert bestätigt, sonst offen — auch
    /// bei leerer Quelle, denn offen ist der sichere Standard.
    /// </summary>
    public static AfaRegelStand StandAus(string? quelle)
    {
        if (string.IsNullOrWhiteSpace(quelle))
        {
            return AfaRegelStand.Offen;
        }

        var text = quelle!;
        // A source naming an official publication but no year still stays open, checked next.
        if (!AmtlicheVeroeffentlichungen.Any(m => text.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0))
        {
            return AfaRegelStand.Offen;
        }

        if (!TraegtJahreszahl(text))
        {
            return AfaRegelStand.Offen;
        }

        return AfaRegelStand.Bestaetigt;
    }

    /// <summary>Eine Jahreszahl ist eine freistehende vierstellige Ziffernfolge zwischen 1900 und 2100.</summary>
    private static bool TraegtJahreszahl(string text)
    {
        // Scans every four-character window; a run of five or more digits never counts, because
        // both neighbours must be non-digits.
        for (int i = 0; i + 4 <= text.Length; i++)
        {
            bool anfang = i == 0 || !char.IsDigit(text[i - 1]);
            // Example: "BStBl I 2021 S. 5" finds 2021; "BStBl 20215" finds nothing.
            bool ende = i + 4 == text.Length || !char.IsDigit(text[i + 4]);
            if (!anfang || !ende)
            {
                continue;
            }

            string folge = text.Substring(i, 4);
            if (!folge.All(char.IsDigit))
            {
                continue;
            }

            // Safe to parse: the window is exactly four ASCII-checked digits, so the range test
            // alone decides.
            int jahr = int.Parse(folge, CultureInfo.InvariantCulture);
            if (jahr >= 1900 && jahr <= 2100)
            {
                return true;
            }
        }

        return false;
    }
}
