using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Gewinn, Kassenbewegung und Prüfstatus eines Zeitraums — gerechnet aus den Ereignissen.
/// </summary>
public sealed class EuerErgebnis
{
    /// <summary>Der steuerliche Gewinn; leer, solange ein sperrender Befund besteht.</summary>
    public decimal? Gewinn { get; init; }

    /// <summary>
    /// Sum of payment amounts of all events, regardless of status.
    /// </summary>
    public decimal Cashflow { get; init; }

    /// <summary>
    /// The worst status across all events: blocking over warning over Ok.
    /// </summary>
    public EuerPruefstatus Status { get; init; }

    /// <summary>Betragssumme aller Ereignisse mit Befund oder ohne Ausgleich.</summary>
    public decimal SummePruefung { get; init; }

    /// <summary>Zahlbeträge der Ereignisse ohne Zahlungsdatum.</summary>
    public decimal SummeOhneDatum { get; init; }

    public static EuerErgebnis Aus(IEnumerable<EuerTaxEvent> ereignisse)
    {
        // Null input counts as no events and null entries are dropped, so an empty list gives Ok
        // status, zero sums and a profit of 0.
        var liste = (ereignisse ?? Enumerable.Empty<EuerTaxEvent>()).Where(e => e != null).ToList();

        // One unbalanced event blocks the whole period just like an explicit blocking finding; a
        // warning only counts when nothing blocks.
        var status = liste.Any(e => !e.IstAusgeglichen)
                     || liste.Any(e => e.Pruefstatus == EuerPruefstatus.Sperrend)
            ? EuerPruefstatus.Sperrend
            : liste.Any(e => e.Pruefstatus == EuerPruefstatus.Warnung)
                ? EuerPruefstatus.Warnung
                : EuerPruefstatus.Ok;

        // Cashflow and the open sums are computed even when blocked; only the profit is withheld.
        return new EuerErgebnis
        {
            Gewinn = status == EuerPruefstatus.Sperrend ? null : liste.Sum(e => e.Gewinnwirkung),
            Cashflow = liste.Sum(e => e.Zahlbetrag),
            Status = status,
            SummePruefung = liste
                .Where(e => e.Pruefstatus != EuerPruefstatus.Ok || !e.IstAusgeglichen)
                .Sum(e => Math.Abs(e.Zahlbetrag)),
            SummeOhneDatum = liste
                .Where(e => !e.TaxCashFlowDate.HasValue)
                .Sum(e => e.Zahlbetrag),
        };
    }
}
