using System.Globalization;
using System.Text;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Prüfliche Mitteilung über Werte, die den ausgewiesenen Betrag bedingen und für die kein
/// bestätigter amtlicher Wert vorliegt.
/// </summary>
public static class AfaVorbehalt
{
    private static readonly CultureInfo De = new("de-DE");

    /// <summary>
    /// <paramref name="stichtage"/> sind alle für den ausgewiesenen Betrag maßgeblichen Tage.
    /// Mehrere Stichtage ergeben <em>einen</em> Vorbehalt: jede offene Regel mit Wert wird je
    /// Fassung nur einmal genannt.
    /// Ist für keinen dieser Tage ein offener Wert verwendet, gibt es <b>keinen</b> Satz.
    /// </summary>
    public static string? Zeile(AfaRegelwerk regelwerk, IEnumerable<DateTime> stichtage)
    {
        if (regelwerk == null || stichtage == null)
        {
            return null;
        }

        // Time of day is ignored, so several timestamps on one day count once.
        var tage = stichtage.Select(t => t.Date).Distinct().ToList();
        if (tage.Count == 0)
        {
            return null;
        }

        var betroffen = tage
            .SelectMany(t => regelwerk.AlleZumStichtag(t))
            .Where(r => r.Stand == AfaRegelStand.Offen)
            .Where(r => r.HatWert)
            .GroupBy(r => r.RegelId + "|" + r.GueltigVon.ToString("s", CultureInfo.InvariantCulture), StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(r => r.RegelId, StringComparer.Ordinal)
            .ToList();

        if (betroffen.Count == 0)
        {
            return null;
        }

        var text = new StringBuilder("Verwendete, noch nicht amtlich bestätigte Werte: ");
        text.Append(string.Join("; ", betroffen.Select(Beschrifte)));
        text.Append('.');

        // Empty sources are left out; with none left, the source sentence is omitted entirely.
        var quellen = betroffen.Select(r => r.Quelle).Where(q => !string.IsNullOrWhiteSpace(q)).Distinct(StringComparer.Ordinal).ToList();
        if (quellen.Count > 0)
        {
            text.Append(quellen.Count == 1 ? " Quelle: " : " Quellen: ");
            text.Append(string.Join(", ", quellen));
            text.Append('.');
        }

        return text.ToString();
    }

    /// <summary>
    /// Eine Zeile je <c>GwgBefund</c>, der einen Abstand zu einer noch nicht bestätigten Grenze trägt.
    /// </summary>
    public static IReadOnlyList<string> Abstandszeilen(IEnumerable<GwgBefund>? befunde)
    {
        if (befunde == null)
        {
            return Array.Empty<string>();
        }

        // Only findings with both a distance and a limit produce a line; others are silently
        // skipped.
        return befunde
            .Where(b => b != null && b.AbstandZurGrenze.HasValue && b.Grenze.HasValue)
            .Select(Abstandszeile)
            .Where(z => z != null)
            .Select(z => z!)
            .ToList();
    }

    /// <summary>
    /// Eine Zeile je abgegangenem Gut, bei dem die Jahresscheibe im Abgangsjahr offen ist.
    /// </summary>
    public static IReadOnlyList<string> Abgangszeilen(IEnumerable<Anlagenabgang>? abgaenge)
    {
        if (abgaenge == null)
        {
            return Array.Empty<string>();
        }

        return abgaenge
            .Where(a => a != null && a.JahresscheibeOffen)
            .Select(Abgangszeile)
            .Where(z => z != null)
            .Select(z => z!)
            .ToList();
    }

    /// <summary>
    /// Die Mitteilung zum Abgangsjahr: ohne hinterlegte Regel wurde keine zeitanteilige
    /// Abschreibung angesetzt, und der Restbuchwert ist der Wert zu Beginn des Abgangsjahres.
    /// </summary>
    public static string? Abgangszeile(Anlagenabgang abgang)
    {
        // Returns null when the disposal-year slice is not open, so callers can filter without
        // checking first.
        if (abgang == null || !abgang.JahresscheibeOffen)
        {
            return null;
        }

        var z = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(abgang.Bezeichnung))
        {
            z.Append(abgang.Bezeichnung.Trim()).Append(": ");
        }

        // Year is formatted with the de-DE culture, consistent with the money amounts.
        z.Append("im Abgangsjahr ").Append(abgang.Wirtschaftsjahr.ToString(De))
         .Append(" wurde keine zeitanteilige Abschreibung angesetzt — dazu ist keine Regel ")
         .Append("hinterlegt (").Append("AFA-ABGANG-JAHRESSCHEIBE").Append("). Der Restbuchwert von ")
         .Append(Geld(abgang.Restbuchwert)).Append(" ist deshalb der Wert zu Beginn des Abgangsjahres. Die Gewinnwirkung ")
         .Append("des Abgangsjahres ändert sich dadurch nicht: eine angesetzte ")
         .Append("Jahresscheibe würde den Restbuchwert um denselben Betrag mindern.");
        return z.ToString();
    }

    /// <summary>Eine Zeile für einen Befund unter einer noch nicht bestätigten Grenze.</summary>
    public static string? Abstandszeile(GwgBefund befund)
    {
        if (befund == null || !befund.AbstandZurGrenze.HasValue || !befund.Grenze.HasValue)
        {
            return null;
        }

        var z = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(befund.Bezeichnung))
        {
            z.Append(befund.Bezeichnung.Trim()).Append(": ");
        }

        z.Append("Anschaffungskosten ").Append(Geld(befund.Anschaffungskosten)).Append(" — ")
         .Append(Geld(befund.AbstandZurGrenze.Value)).Append(" unter der noch nicht bestätigten Grenze von ")
         .Append(Geld(befund.Grenze.Value)).Append('.');

        return z.ToString();
    }

    private static string Beschrifte(AfaRegel regel)
    {
        var bezeichnung = string.IsNullOrWhiteSpace(regel.Bezeichnung) ? regel.RegelId : regel.Bezeichnung;
        var wert = regel.Einheit switch
        {
            AfaRegelEinheit.Jahre => regel.Wert!.Value.ToString("0.##", De) + (regel.Wert!.Value == 1m ? " Jahr" : " Jahre"),
            AfaRegelEinheit.Tage => regel.Wert!.Value.ToString("0.##", De) + (regel.Wert!.Value == 1m ? " Tag" : " Tage"),
            AfaRegelEinheit.Unbekannt => regel.Wert!.Value.ToString("0.##", De),
            _ => Geld(regel.Wert!.Value)
        };
        return bezeichnung + " " + wert;
    }

    /// <summary>
    /// N2 with de-DE groups thousands with a dot: 1234.5 gives "1.234,50 €".
    /// </summary>
    private static string Geld(decimal betrag) => betrag.ToString("N2", De) + " €";
}
