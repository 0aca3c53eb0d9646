using BribeRio.SharedModels.Tax;

namespace BribeRio.SharedModels.Tax.UStVa;

/// <summary>
/// Innergemeinschaftliche Lieferung: maßgeblich ist das Rechnungsdatum, begrenzt nach unten durch
/// den Leistungszeitpunkt und nach oben durch das Ende des Folgemonats der Leistung.
/// Fehlt eines der beiden Daten, gibt es keinen Zeitpunkt.
/// </summary>
public static class UStVaPeriodenregel
{
    public static DateTime? InnergemeinschaftlicheLieferung(DateTime? leistungsdatum, DateTime? rechnungsdatum)
    {
        var leistung = TaxDatum.OderNull(leistungsdatum);
        var beleg = TaxDatum.OderNull(rechnungsdatum);
        // Year 9999 is excluded, since adding two months to its November or December would pass
        // DateTime.MaxValue and throw.
        if (leistung is null || beleg is null || leistung.Value.Year == 9999)
            return null;
        // Delivery on 15 Jan gives 1 Jan, plus two months is 1 Mar, minus one day is the end of
        // February.
        var letzterLieferTag = new DateTime(leistung.Value.Year, leistung.Value.Month, 1).AddMonths(2).AddDays(-1);
        var rechnung = beleg.Value;
        var desDatums = rechnung.Date <= letzterLieferTag ? rechnung.Date : letzterLieferTag;
        // An invoice dated before the delivery yields the delivery day.
        return desDatums < leistung.Value.Date ? leistung.Value.Date : desDatums;
    }
}
