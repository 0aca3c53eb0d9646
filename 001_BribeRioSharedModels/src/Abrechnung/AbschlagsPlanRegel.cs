/*
 * Checks a down-payment plan and returns findings instead of throwing. Null input becomes an empty
 * plan and null entries are dropped. Each position is validated and its share of the order total
 * is added up as a percentage, and the total is compared with 100 percent. Then positions in the
 * stored plan that already produced an invoice are matched by invoice document id against the new
 * plan, so edits to them are reported.
 */
namespace BribeRio.SharedModels.Abrechnung;

public static class AbschlagsPlanRegel
{
    /// <summary>
    /// Lets rounding noise pass: a total of 100.005 percent is accepted, while 100.02 is reported.
    /// </summary>
    private static readonly decimal Toleranz = 0.01m;
    public static List<AbschlagsPlanBefund> Pruefe(
        IEnumerable<AbschlagsPlanPosition> positionen,
        decimal? basisBrutto,
        IEnumerable<AbschlagsPlanPosition>? gespeichert = null)
    {
        var befunde = new List<AbschlagsPlanBefund>();
        var alle = (positionen ?? Enumerable.Empty<AbschlagsPlanPosition>())
            .Where(p => p is not null).Select(p => p!).ToList();

        var prozentSumme = 0m;
        foreach (var p in alle)
        {
            // Out-of-range values are reported once, and the position is left out of the total.
            if (p.Prozent < 0m || p.Prozent > 100m || p.Betrag < 0m)
            {
                befunde.Add(new(AbschlagsPlanBefundArt.UngueltigerWert, p.Nr));
                continue;
            }

            // A position counts as percentage-based when it is typed so, or when it has a
            // percentage but no amount, whatever its declared type.
            var istProzentArt = p.Typ == AbschlagsPlanTyp.Prozent
                || (p.Betrag <= 0m && p.Prozent > 0m);
            if (istProzentArt)
            {
                if (p.Prozent <= 0m)
                    befunde.Add(new(AbschlagsPlanBefundArt.OhneBetrag, p.Nr));
                prozentSumme += p.Prozent;
                continue;
            }

            if (p.Betrag <= 0m)
            {
                befunde.Add(new(AbschlagsPlanBefundArt.OhneBetrag, p.Nr));
                continue;
            }
            // Fixed amounts become a share of the gross base, so 2500 of 10000 adds 25; without a
            // positive base they add nothing to the total.
            if (basisBrutto is > 0m)
                prozentSumme += p.Betrag / basisBrutto.Value * 100m;
        }

        if (prozentSumme > 100m + Toleranz)
            befunde.Add(new(AbschlagsPlanBefundArt.UeberDerAuftragssumme,
                Betrag: decimal.Round(prozentSumme, 2, MidpointRounding.AwayFromZero)));

        foreach (var alt in (gespeichert ?? Enumerable.Empty<AbschlagsPlanPosition>())
                     .Where(a => a is not null && a.ErzeugteRechnungDokumentId > 0))
        {
            var neu = alle.FirstOrDefault(p => p.ErzeugteRechnungDokumentId == alt.ErzeugteRechnungDokumentId);
            // A position counts as edited when it is missing from the new plan or its percentage,
            // amount or type has changed.
            if (neu is null || neu.Prozent != alt.Prozent || neu.Betrag != alt.Betrag
                || neu.Typ != alt.Typ)
                befunde.Add(new(AbschlagsPlanBefundArt.AbgerechnetGeaendert, alt.Nr,
                    alt.ErzeugteRechnungDokumentId ?? 0));
        }
        return befunde;
    }
}
