using System.Globalization;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Every property except Stand and HatWert goes into the fingerprint, and Stand follows from
/// Quelle.
/// </summary>
public sealed class AfaRegel
{
    /// <summary>
    /// Kennzeichen amtlicher Veroeffentlichungen; nur eine Quelle mit einem dieser
    /// Kennzeichen und einer Jahreszahl darf den Regelstand als bestaetigt ausweisen.
    /// </summary>
    private static readonly string[] AmtlicheVeroeffentlichungen =
    [
        "BGBl",
        "BStBl",
        "BMF-Schreiben",
        "Anleitung zur Anlage EUER",
        "Anleitung zur Anlage EÜR"
    ];
    /// <summary>
    /// Kennung der Regel; Bestandteil des Fingerabdrucks in
    /// <see cref="AfaRegelFingerabdruck"/>.
    /// </summary>
    public string RegelId { get; init; } = string.Empty;

    public string Bezeichnung { get; init; } = string.Empty;

    public decimal? Wert { get; init; }

    public AfaRegelEinheit Einheit { get; init; } = AfaRegelEinheit.Betrag;

    /// <summary>Gueltigkeitsdaten der Regel.</summary>
    public DateTime GueltigVon { get; init; }

    public DateTime? GueltigBis { get; init; }

    /// <summary>Rechtsgrundlage, z.B. § 6 Abs. 2 EStG.</summary>
    public string Rechtsgrundlage { get; init; } = string.Empty;

    /// <summary>Quelle der Regel, z.B. eine amtliche Veroeffentlichung.</summary>
    public string Quelle { get; init; } = string.Empty;

    /// <summary>Der Stand der Regel wird aus der Quelle abgeleitet.</summary>
    public AfaRegelStand Stand => StandAus(Quelle);

    public AfaRegelWirkung Wirkung { get; init; }

    public bool HatWert => Wert is not null;

    /// <summary>
    /// Der Stand kommt aus der Quelle: nur eine amtliche Veroeffentlichung mit Jahreszahl
    /// genuegt.
    /// </summary>
    public static AfaRegelStand StandAus(string quelle)
    {
        // An empty or whitespace source is never confirmed.
        if (string.IsNullOrWhiteSpace(quelle))
            return AfaRegelStand.Offen;

        var text = quelle;
        // Matches anywhere in the text, ignoring case. Ordinal comparison does not equate Ü with
        // UE, so both spellings are listed.
        var amtlich = AmtlicheVeroeffentlichungen
            .Any(m => text.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);
        if (!amtlich)
            return AfaRegelStand.Offen;
        if (!TraegtJahreszahl(text))
            return AfaRegelStand.Offen;
        return AfaRegelStand.Bestaetigt;
    }

    private static bool TraegtJahreszahl(string text)
    {
        // Eine Jahreszahl zaehlt nur als eigenstaendige Gruppe von vier Ziffern zwischen
        // 1900 und 2100 — vier Ziffern innerhalb einer laengeren Zahl zaehlen nicht.
        for (var i = 0; i + 4 <= text.Length; i++)
        {
            // A preceding digit means these four digits are part of a longer number. For example,
            // 12345 contains no year.
            if (i > 0 && char.IsDigit(text[i - 1]))
                continue;
            if (i + 4 < text.Length && char.IsDigit(text[i + 4]))
                continue;

            var abschnitt = text.Substring(i, 4);
            if (!abschnitt.All(char.IsDigit))
                continue;

            var jahr = int.Parse(abschnitt, CultureInfo.InvariantCulture);
            // The bounds are inclusive, so "BStBl 2023 I" is confirmed and "BStBl 1899" is not.
            if (jahr is >= 1900 and <= 2100)
                return true;
        }
        return false;
    }
}
