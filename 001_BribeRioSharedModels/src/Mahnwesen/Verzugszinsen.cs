using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>Ein Zeitraum gleichen Zinssatzes, über den Verzugszinsen aufgelaufen sind.</summary>
/// <param name="Von">Erster Zinstag (einschließlich).</param>
/// <param name="Bis">Letzter Zinstag (einschließlich).</param>
/// <param name="Tage">Anzahl der Zinstage im Abschnitt.</param>
/// <param name="Betrag">Verzugsbetrag während des Abschnitts.</param>
/// <param name="SatzProJahr">Wirksamer Zinssatz in Prozent p. a.</param>
/// <param name="Zinsen">Darauf entfallende Verzugszinsen.</param>
public sealed record VerzugszinsAbschnitt(
    System.DateTime Von, System.DateTime Bis, int Tage,
    decimal Betrag, decimal SatzProJahr, decimal Zinsen);

/// <summary>Ergebnis einer Verzugszinsberechnung: Gesamtbetrag sowie die einzelnen Abschnitte je Zinssatz.</summary>
/// <param name="Abschnitte">Die Zinszeiträume gleichen Satzes.</param>
/// <param name="Zinsen">Aufgelaufene Verzugszinsen gesamt (je Abschnitt kaufmännisch gerundet).</param>
/// <param name="Tage">Zinstage gesamt.</param>
/// <param name="Verzugsbeginn">Erster Zinstag.</param>
public sealed record VerzugszinsErgebnis(
    IReadOnlyList<VerzugszinsAbschnitt> Abschnitte,
    decimal Zinsen, int Tage, System.DateTime? Verzugsbeginn)
{
    /// <summary>Kein Verzug: keine Zinsen.</summary>
    public static readonly VerzugszinsErgebnis Keine = new(System.Array.Empty<VerzugszinsAbschnitt>(), 0m, 0, null);

    /// <summary>Einheitlicher Satz aller Abschnitte – sonst <c>null</c>.</summary>
    public decimal? EinheitlicherSatz => Abschnitte.Count > 0 && Abschnitte.All(a => a.SatzProJahr == Abschnitte[0].SatzProJahr)
        ? Abschnitte[0].SatzProJahr
        : (decimal?)null;
}

/// <summary>Berechnung der gesetzlichen Verzugszinsen nach §§ 288, 247 BGB.</summary>
public static class Verzugszinsen
{
    /// <summary>Berechnet den gesetzlichen Verzugszinsanspruch (§ 288 BGB).</summary>
    /// <param name="forderung">Fälliger Nennwert.</param>
    /// <param name="zahlungen">Bereits erhaltene Leistungen/Teilleistungen (mit Valuta).</param>
    /// <param name="faellig">Fälligkeitstag; Zinsen laufen ab dem Folgetag.</param>
    /// <param name="bis">Enddatum (einschließlich). Typischerweise der heutige Tag oder das Tilgungsdatum.</param>
    /// <param name="zuschlag">Zuschlag auf den Basiszins in Prozentpunkten.</param>
    /// <param name="festerSatz">Optional statt der Basiszinsverläufe ein fester Jahressatz in %.
    /// <c>null</c> = Basiszins-Verlauf.</param>
    /// <remarks>
    /// Verzugsbeginn (erster Zinstag) ist <c>faellig + 1 Tag</c>.
    /// </remarks>
    public static VerzugszinsErgebnis Berechne(decimal forderung, IEnumerable<DatierteZahlung> zahlungen,
        System.DateTime faellig, System.DateTime bis, decimal zuschlag,
        decimal? festerSatz = null)
        => BerechneAb(forderung, zahlungen, faellig.Date.AddDays(1), bis, zuschlag, festerSatz);

    /// <summary>Berechnet den gesetzlichen Verzugszinsanspruch (§ 288) ab einem vorgegebenen ersten Zinstag.</summary>
    /// <param name="forderung">Fälliger Nennwert.</param>
    /// <param name="zahlungen">Bereits erhaltene Leistungen/Teilleistungen (mit Valuta).</param>
    /// <param name="ersterZinstag">Erster Zinstag. </param>
    /// <param name="bis">Enddatum (einschließlich). Typischerweise der heutige Tag oder das Tilgungsdatum.</param>
    /// <param name="zuschlag">Zuschlag auf den Basiszins in Prozentpunkten.</param>
    /// <param name="festerSatz">Optional statt der Basiszinsverläufe ein fester Jahressatz in %.
    /// <c>null</c> = Basiszins-Verlauf.</param>
    /// <param name="undatiert">Bereits geleistete Zahlungen ohne Datum; Zahlungen mit Jahr bis 1900 zählen ebenfalls dazu.
    /// Sie mindern die Forderung von Beginn an.</param>
    public static VerzugszinsErgebnis BerechneAb(decimal forderung, IEnumerable<DatierteZahlung> zahlungen,
        System.DateTime ersterZinstag, System.DateTime bis, decimal zuschlag,
        decimal? festerSatz = null, decimal undatiert = 0m)
    {
        // Dates are cut to midnight, so times of day never change the day count.
        var start = ersterZinstag.Date;
        var ende = bis.Date;
        // Returns no interest when the end lies before the first interest day or the claim is not
        // positive, but still reports the first interest day.
        if (ende < start || forderung <= 0m) return VerzugszinsErgebnis.Keine with { Verzugsbeginn = start };

        // A null payment list counts as empty; zero payments are dropped so they create no period
        // cuts.
        var liste = (zahlungen ?? System.Linq.Enumerable.Empty<DatierteZahlung>())
            .Where(z => z.Betrag != 0m).ToList();
        // Payments dated 1900 or earlier, such as an unset DateTime, count as undated and reduce
        // the claim from the first day.
        undatiert += liste.Where(z => z.Tag.Year <= 1900).Sum(z => z.Betrag);
        var datierte = liste.Where(z => z.Tag.Year > 1900).OrderBy(z => z.Tag).ToList();

        // Verbleibender Verzugsschaden je Zinstag; bis einschließlich Beginn bereits bezahltes abgezogen.
        var schaden = forderung - System.Math.Max(0m, undatiert)
            - datierte.Where(z => z.Tag.Date <= start).Sum(z => z.Betrag);

        // Schnitte der Zinszeiträume: jede Zahlung + ggf. Basiszinswechsel.
        var schnitte = datierte.Select(z => z.Tag.Date).Where(t => t > start && t <= ende);
        // Only the variable base rate adds its change dates as cuts; a fixed rate needs none.
        if (festerSatz is null) schnitte = schnitte.Concat(Basiszins.Wechsel(start, ende));
        // Distinct is required: a payment date appearing twice would otherwise be deducted twice
        // from the outstanding amount.
        var schnittt = schnitte.Distinct().OrderBy(t => t).ToList();

        var abschnitte = new List<VerzugszinsAbschnitt>();
        decimal summe = 0m;
        var von = start;
        // The extra cut at end + 1 closes the last period on the end date itself.
        foreach (var schnitt in schnittt.Append(ende.AddDays(1)))
        {
            var bisAbschnitt = schnitt.AddDays(-1);
            if (bisAbschnitt >= von)
            {
                // Both ends count: 1 to 31 March gives 31 days.
                var tage = (bisAbschnitt - von).Days + 1;
                // The rate is read at the period start; a fixed rate replaces base rate plus
                // surcharge, so the surcharge is then ignored.
                var satz = festerSatz ?? (Basiszins.Am(von) + zuschlag);
                // Overpayment never yields negative interest.
                var betrag = System.Math.Max(0m, schaden);
                // Days are divided by 365 even in leap years and each period is rounded on its
                // own: 1000 at 5 % for 31 days is 4.2465…, giving 4.25.
                var zins = System.Math.Round(betrag * satz / 100m * tage / 365m, 2, System.MidpointRounding.AwayFromZero);
                summe += zins;
                abschnitte.Add(new VerzugszinsAbschnitt(von, bisAbschnitt, tage,
                    System.Math.Round(betrag, 2, System.MidpointRounding.AwayFromZero), satz, zins));
            }
            // An diesem Tag eingegangene Zahlungen mindern den Schaden ab diesem Tag.
            schaden -= datierte.Where(z => z.Tag.Date == schnitt).Sum(z => z.Betrag);
            // The next period starts on the cut day, so a payment on that day already reduces that
            // day's interest.
            von = schnitt;
        }

        // Total days span start to end even where the outstanding amount fell to zero.
        return new VerzugszinsErgebnis(abschnitte, System.Math.Max(0m, summe), (ende - start).Days + 1, start);
    }
}
