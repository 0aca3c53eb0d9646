using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Ein angezeigter Beleg-Eintrag der Wertkorrektur: entweder eine korrigierte Beleg-Position
///(<see cref="Korrektur"/>) oder eine unveraenderte (<see cref="UnveraendertText"/> gerendert).
/// </summary>
/// <param name="Korrektur">Die korrigierte Position, bei unveraenderten <c>null</c>.</param>
/// <param name="UnveraendertText">Der gerenderte Text der unveraenderten Position.</param>
/// <param name="Original">Die unveraenderte Position, die dieser Zeile zugrunde liegt.</param>
public sealed record WertkorrekturBelegEintrag(
    WertkorrekturZeilenVorschlag? Korrektur,
    string UnveraendertText,
    WertkorrekturOriginalZeile? Original = null)
{
    /// <summary><c>true</c>, wenn die Position unveraendert ist.</summary>
    public bool IstUnveraendert => Korrektur is null;
}

/// <summary>
/// Baut die Beleg-Folge aus unveraenderten Positionen und deren Wertkorrektur-Zeilen.
/// Korrekturen ohne passende Original-Position folgen am Ende.
/// </summary>
public static class WertkorrekturBelegfolge
{
    /// <summary>
    /// A fixed culture keeps amounts and quantities independent of the thread culture.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <param name="originale">Die unveraenderten Positionen, in Belegreihenfolge.</param>
    /// <param name="korrekturen">Die Wertkorrektur-Zeilen; ueber <c>OriginalPositionId</c>
    /// werden sie den Original-Positionen zugeordnet.</param>
    /// <param name="bruttoModus"><c>true</c> zeigt die unveraenderten Positionen mit
    /// Bruttopreisen, <c>false</c> mit Nettopreisen.</param>
    /// <param name="belegtext">Optionale Quelle der Belegtexte.</param>
    public static IReadOnlyList<WertkorrekturBelegEintrag> Erzeuge(
        IReadOnlyList<WertkorrekturOriginalZeile> originale,
        IReadOnlyList<WertkorrekturZeilenVorschlag> korrekturen,
        bool bruttoModus,
        System.Func<string, string>? belegtext = null)
    {
        // Corrections not yet assigned to an original, with nulls dropped. A null list gives every
        // original as unchanged.
        var verbraucht = (korrekturen ?? [])
            .Where(k => k is not null)
            .ToList();
        var eintraege = new List<WertkorrekturBelegEintrag>();
        // A null originale list leaves only the corrections, all appended at the end.
        foreach (var original in originale ?? [])
        {
            if (original is null)
            {
                continue;
            }
            // Jede Korrekturzeile wird nur einer Original-Position zugeordnet.
            var matches = verbraucht
                .Where(k => string.Equals(k.OriginalPositionId, original.PositionId, StringComparison.Ordinal))
                .ToList();
            if (matches.Count == 0)
            {
                eintraege.Add(new WertkorrekturBelegEintrag(
                    null, UnveraendertText(original, bruttoModus, belegtext), original));
                continue;
            }
            // A corrected position is replaced by all its corrections, in input order, with no
            // unchanged line for it.
            foreach (var korrektur in matches)
            {
                eintraege.Add(new WertkorrekturBelegEintrag(korrektur, null));
                // Removing a correction stops a later original with the same PositionId from
                // matching it again and keeps it out of the tail.
                verbraucht.Remove(korrektur);
            }
        }

        // Korrekturen ohne erkennbare Original-Zeile folgen am Ende (Anpassungsposten u. ae.).
        eintraege.AddRange(verbraucht.Select(k => new WertkorrekturBelegEintrag(k, null)));

        return eintraege;
    }

    /// <summary>
    /// Der Text einer unveraenderten Position: Bezeichnung, Menge mit Einheit und der um den
    /// Rabatt verminderte Einzelpreis, brutto (<c>true</c>) oder netto (<c>false</c>).
    /// </summary>
    public static string UnveraendertText(
        WertkorrekturOriginalZeile original,
        bool bruttoModus,
        System.Func<string, string>? belegtext = null)
    {
        if (original is null)
        {
            // Ohne Original kein Text.
            return string.Empty;
        }
        // With RabattProzent 20 the factor is 0.8, so 12.50 becomes 10.00.
        var satzFaktor = 1m - (original.RabattProzent / 100m);
        // Up to four decimals with a German comma and no trailing zeros: 2.5 becomes "2,5" and 3
        // becomes "3".
        var menge = original.Menge.ToString("0.####", De);
        if (!string.IsNullOrWhiteSpace(original.Einheit))
        {
            menge += " " + original.Einheit.Trim();
        }
        var eigen = bruttoModus ? original.EinzelpreisBrutto : original.EinzelpreisNetto;
        var preis = eigen * satzFaktor;
        // The arguments are passed in this order: name, quantity with unit, price, and price-side
        // label.
        return string.Format(De, KorrekturBelegtexte.Vorlage(belegtext, "Correction.Belegtext.PositionUnveraendert"),
            (original.Bezeichnung ?? string.Empty).Trim(), menge,
            KorrekturBelegtexte.Preis(preis), KorrekturBelegtexte.Preisseite(belegtext, bruttoModus));
    }
}
