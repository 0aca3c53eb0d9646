namespace BribeRio.SharedModels.Services;

/// <summary>Ob eine Zahlung die Skontofrist einhält.</summary>
public static class SkontoZeitregel
{
    /// <summary>
    /// Fristgerecht ist eine Zahlung bis einschließlich zum Fristtag. Ohne Frist oder ohne
    /// Zahlungsdatum gibt es nichts zu beanstanden.
    /// </summary>
    public static bool IstFristgerecht(DateTime? zahlung, DateTime? skontoFaelligBis) =>
        !zahlung.HasValue || !skontoFaelligBis.HasValue || zahlung.Value.Date <= skontoFaelligBis.Value.Date;
}

/// <summary>Wann das Skonto einer Rechnung erreicht wurde und ob das fristgerecht war.</summary>
public static class SkontoAnrechnung
{
    public static bool IstFristgerecht(DateTime? zahlung, DateTime? skontoFaelligBis) =>
        SkontoZeitregel.IstFristgerecht(zahlung, skontoFaelligBis);

    /// <summary>
    /// Das Datum der Zahlung, mit der die um das Skonto verminderte Forderung erreicht war;
    /// null ohne aktives Skonto oder wenn die Zahlungen sie nicht erreichen.
    /// </summary>
    public static DateTime? Stichtag(Dokument dokument, IEnumerable<ZahlungseingangModel> zahlungen)
    {
        if (dokument == null || !dokument.SkontoAktiv) return null;

        var geordnet = ZahlungenChronologisch.Ordne(zahlungen);
        decimal korrekturen = -geordnet.Where(ZahlungenChronologisch.IstKorrektur).Sum(z => z.Betrag);
        decimal skonto = dokument.SkontoGenutzt && dokument.SkontoBetragReal > 0
            ? dokument.SkontoBetragReal
            : dokument.SkontoBetragBerechnet;
        decimal ziel = Math.Max(0m, OffenePostenBasis.Ursprungsbetrag(dokument) - korrekturen) - skonto;

        decimal bezahlt = 0m;
        foreach (var z in geordnet.Where(z => !ZahlungenChronologisch.IstKorrektur(z)))
        {
            bezahlt += z.Betrag;
            if (bezahlt >= ziel - RechnungOffenePostenService.Tolerance) return z.Zahlungsdatum;
        }
        return null;
    }
}
