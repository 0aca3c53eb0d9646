/*
 * Builds the ordered entry sequence for a value-correction receipt by walking the original lines
 * in order. An original without corrections becomes one formatted text entry. An original with
 * corrections is replaced by every correction whose OriginalPositionId matches its PositionId.
 * Corrections are drawn from a shared working list and removed once placed, so whatever is left
 * over is appended at the end.
 */
using System.Globalization;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Gemeinsame Belegfolge für Wertkorrekturen. Nicht korrigierte Original-Positionen
/// erscheinen als unveränderte Zeile; korrigierte werden durch ihre Korrekturzeilen
/// ersetzt. Nicht zugeordnete Korrekturzeilen folgen am Ende.
/// </summary>
public static class WertkorrekturBelegfolge
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public static IReadOnlyList<WertkorrekturBelegEintrag> Erzeuge(
        IReadOnlyList<WertkorrekturOriginalZeile> originale,
        IReadOnlyList<WertkorrekturZeilenVorschlag> korrekturen,
        bool bruttoModus,
        Func<string, string>? belegtext = null)
    {
        // A null list counts as empty and null entries are dropped. This copy is the pool of
        // corrections not yet placed.
        var außerhalbGrenze = (korrekturen ?? Array.Empty<WertkorrekturZeilenVorschlag>())
            .Where(k => k is not null).ToList();
        var folge = new List<WertkorrekturBelegEintrag>();
        foreach (var original in originale ?? Array.Empty<WertkorrekturOriginalZeile>())
        {
            if (original is null)
                continue;
            // An ordinal, case-sensitive match. A null PositionId matches corrections whose
            // OriginalPositionId is also null.
            var zugeordnet = außerhalbGrenze
                .Where(k => string.Equals(
                    k.OriginalPositionId, original.PositionId, StringComparison.Ordinal))
                .ToList();
            if (zugeordnet.Count == 0)
            {
                folge.Add(new WertkorrekturBelegEintrag(
                    null, UnveraendertText(original, bruttoModus, belegtext)));
                continue;
            }
            foreach (var korrektur in zugeordnet)
            {
                folge.Add(new WertkorrekturBelegEintrag(korrektur, null));
                // Removing the correction keeps it out of the trailing leftovers. A later original
                // with the same PositionId then finds nothing and prints as unchanged.
                außerhalbGrenze.Remove(korrektur);
            }
        }
        folge.AddRange(außerhalbGrenze.Select(
            k => new WertkorrekturBelegEintrag(k, null)));
        return folge;
    }

    /// <summary>Genau eine Ausgabezeile für eine nicht korrigierte Original-Position.</summary>
    public static string UnveraendertText(
        WertkorrekturOriginalZeile original,
        bool bruttoModus,
        Func<string, string>? belegtext = null)
    {
        if (original is null)
            return string.Empty;
        // The discount is applied to the chosen unit price, e.g. 10.00 with RabattProzent 15 gives
        // 10.00 × 0.85 = 8.50.
        var preis = (bruttoModus ? original.EinzelpreisBrutto : original.EinzelpreisNetto)
            * (1m - original.RabattProzent / 100m);
        // Prints up to four decimals without trailing zeros, with a German decimal comma, e.g. 2.5
        // becomes "2,5".
        var mengeText = original.Menge.ToString("0.####", De);
        if (!string.IsNullOrWhiteSpace(original.Einheit))
            mengeText += " " + original.Einheit.Trim();
        return string.Format(De, KorrekturBelegtexte.Vorlage(belegtext, "Correction.Belegtext.PositionUnveraendert"),
            (original.Bezeichnung ?? string.Empty).Trim(),
            mengeText,
            KorrekturBelegtexte.Preis(preis),
            KorrekturBelegtexte.Preisseite(belegtext, bruttoModus));
    }
}
