/*
 * Compares a receipt's gross amount with its line assignments. Pruefe sums all lines and the
 * confirmed lines separately, derives a status from those sums and returns them together in a
 * KontierungAbgleich.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Kontierung;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Errechnet den Kontierungsstatus aus dem Belegbetrag und den
    /// <see cref="LineKontierung"/>-Zeilen.
    /// </summary>
    public static class KontierungStatusRechner
    {
        public static KontierungAbgleich Pruefe(
            decimal belegBrutto,
            IEnumerable<LineKontierung> zeilen,
            decimal toleranz = 0.01m)
        {
            // Null lines are treated as none, which gives NichtKontiert with zero sums.
            var alle = zeilen?.ToList() ?? new List<LineKontierung>();

            decimal gesamt = alle.Sum(z => z.Brutto);
            decimal kontiert = alle.Where(z => z.IstBestaetigt).Sum(z => z.Brutto);
            // Never negative, even when more is confirmed than the receipt amount.
            decimal offen = Math.Max(0m, belegBrutto - kontiert);
            // Uses all lines, confirmed or not, so unconfirmed lines can still cause an
            // Abweichung.
            decimal differenz = gesamt - belegBrutto;

            KontierungStatus status;
            if (alle.Count == 0)
                status = KontierungStatus.NichtKontiert;
            else if (Math.Abs(differenz) > toleranz)
                status = KontierungStatus.Abweichung;
            else if (belegBrutto != 0m && Math.Abs(belegBrutto - kontiert) <= toleranz)
                status = KontierungStatus.VollstaendigKontiert;
            else if (kontiert > 0m)
                status = KontierungStatus.Teilkontiert;
            else
                status = KontierungStatus.NichtKontiert;

            return new KontierungAbgleich(status, belegBrutto, kontiert, offen, gesamt, differenz);
        }
    }

    /// <summary>
    /// Carries the status together with the amounts it was derived from.
    /// </summary>
    public sealed record KontierungAbgleich(
        KontierungStatus Status,
        decimal Belegbetrag,
        decimal Kontiert,
        decimal NochZuKontieren,
        decimal GesamtZugeordnet,
        decimal Differenz);
}
