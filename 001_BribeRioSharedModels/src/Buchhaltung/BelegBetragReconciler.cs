namespace BribeRio.SharedModels.Buchhaltung;

/// <summary>Ob die Summen der Belegzeilen zum Kopf des Belegs passen (Netto, USt und Brutto).</summary>
public static class BelegBetragReconciler
{
    public sealed record Ergebnis(BelegBetragAbgleichStatus Status, decimal DifferenzNetto, decimal DifferenzUst, decimal DifferenzBrutto);

    public static Ergebnis Pruefe(BelegModel beleg, decimal toleranz)
    {
        // A null beleg, missing lines or only null lines give KeinePositionen with zero
        // differences.
        var zeilen = beleg?.EntryLines?.Where(z => z != null).ToList();
        if (zeilen == null || zeilen.Count == 0)
            return new Ergebnis(BelegBetragAbgleichStatus.KeinePositionen, 0m, 0m, 0m);

        // Each difference is head minus the sum of the lines: Netto 100 against lines of 60 and
        // 39.99 gives 0.01.
        decimal netto = beleg!.Netto - zeilen.Sum(z => z.Netto);
        decimal ust = beleg.Ust - zeilen.Sum(z => z.Ust);
        decimal brutto = beleg.Brutto - zeilen.Sum(z => z.Brutto);
        // The bound is inclusive for each field, so a toleranz of 0.01 accepts a difference of
        // 0.01.
        bool passt = Math.Abs(netto) <= toleranz && Math.Abs(ust) <= toleranz && Math.Abs(brutto) <= toleranz;
        return new Ergebnis(passt ? BelegBetragAbgleichStatus.Konsistent : BelegBetragAbgleichStatus.Abweichung, netto, ust, brutto);
    }
}
