/*
 * Applies a header discount percentage to totals kept separate by VAT rate, rounding each rate
 * block to two decimals before adding the blocks. The net and gross variants group non-null rows
 * by VAT percentage, sum each group, and pass those sums to the shared calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Reine, seiteneffektfreie Berechnung der Kopfrabatt-Wirkung pro steuersatz-separiertem Summen-Block.
/// Jeder Block wird um den Prozentsatz reduziert und einzeln auf zwei Nachkommastellen gerundet.
/// </summary>
public static class KopfrabattWirkung
{
    public static decimal Anwenden(IEnumerable<decimal> summenJeSteuersatz, decimal kopfrabattProzent)
    {
        var summen = summenJeSteuersatz ?? Enumerable.Empty<decimal>();
        // Zero or negative percentages return the unrounded plain sum, and null input yields 0.
        if (kopfrabattProzent <= 0)
            return summen.Sum();

        // For example, 10 percent gives factor 0.9, so a block of 10.05 becomes 9.045, which
        // rounds to 9.04 under the default to-even rounding.
        var faktor = 1m - (kopfrabattProzent / 100m);
        return summen.Sum(s => Math.Round(s * faktor, 2));
    }

    public static decimal AnwendenAufNettosummen(IEnumerable<MengenkorrekturZeilenVorschlag> zeilen, decimal kopfrabattProzent)
    {
        // Rows with the same rate form one block, so rounding happens once per rate rather than
        // per row.
        var summenJeSteuersatz = (zeilen ?? Enumerable.Empty<MengenkorrekturZeilenVorschlag>())
            .Where(z => z != null)
            .GroupBy(z => z.UmsatzsteuerProzent)
            .Select(g => g.Sum(z => z.SummeNetto));
        return Anwenden(summenJeSteuersatz, kopfrabattProzent);
    }

    public static decimal AnwendenAufBruttosummen(IEnumerable<MengenkorrekturZeilenVorschlag> zeilen, decimal kopfrabattProzent)
    {
        var summenJeSteuersatz = (zeilen ?? Enumerable.Empty<MengenkorrekturZeilenVorschlag>())
            .Where(z => z != null)
            .GroupBy(z => z.UmsatzsteuerProzent)
            .Select(g => g.Sum(z => z.SummeBrutto));
        return Anwenden(summenJeSteuersatz, kopfrabattProzent);
    }
}
