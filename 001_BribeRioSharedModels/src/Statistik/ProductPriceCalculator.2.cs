/*
 * Turns a product's documented sale rows into price statistics and warnings without any storage
 * access. BerechneSummary drops correction and cancellation rows. From the rest it derives first
 * and last sale dates, last, min and max price, simple and quantity-weighted averages, totals, and
 * an average margin built from BerechneMarge. BerechneWarnungen reads only the finished summary,
 * so it must run after BerechneSummary. Both methods rely on the two threshold constants.
 */
namespace BribeRio.SharedModels.Statistik;

/// <summary>
/// Reine Preis- und Margen-/Durchschnittsberechnung fuer die Produkt-Preishistorie.
/// <para>
/// Bewusst ohne Datenbankzugriff: diese Klasse rechnet aus dokumentierten Verkaufszeilen
/// Summary (Durchschnitte ueber 30/90/365 Tage) und Warnungen. Deterministisch testbar.
/// </para>
/// </summary>
public static class ProductPriceCalculator
{
    /// <summary>
    /// A price warning fires when the last price is more than 15 % below the weighted average, e.g.
    /// average 10.00 gives the threshold 8.50.
    /// </summary>
    private const decimal PreisWarnSchwelleProzent = 15m;
    /// <summary>
    /// An average margin from 0 up to but not including 5 % yields a NiedrigeMarge warning; below 0
    /// yields NegativeMarge instead.
    /// </summary>
    private const decimal NiedrigMargeSchwelleProzent = 5m;

    /// <summary>
    /// Marge einer einzelnen Verkaufszeile: <c>Zeilenbetrag-netto -
    /// EK-netto-Snapshot × Menge</c>, Prozent bezogen auf den (netto) Zeilenbetrag.
    /// Ohne EK-Snapshot keine Berechnung - niemals 0 vortaeuschen.
    /// </summary>
    public static (decimal? Betrag, decimal? Prozent) BerechneMarge(
        decimal zeileNetto, decimal? ekNettoSnapshot, decimal menge)
    {
        // A row without a snapshot returns (null, null), and BerechneSummary skips any row whose
        // Betrag is null.
        if (ekNettoSnapshot is null) return (null, null);
        var einkauf = ekNettoSnapshot.Value * menge;
        var betrag = zeileNetto - einkauf;
        var prozent = zeileNetto != 0 ? betrag / zeileNetto * 100 : (decimal?)null;
        return (betrag, prozent);
    }

    /// <summary>
    /// Summary aus den dokumentierten Verkaufszeilen (LetzterPreisNetto = Preis der
    /// juengsten Zeile). Ueber die gueltige Historie (Korrekturen/Stornos ausgeschlossen)
    /// werden Durchschnitte gebildet: gewichtet ueber alle Punkte sowie fuer 30/90/365 Tage,
    /// je Zeitraum gewichtet nach Menge.
    /// </summary>
    public static ProductPriceSummaryDto BerechneSummary(
        int produktId, string produktName,
        IReadOnlyList<ProductPriceHistoryPointDto> punkte, DateTime? heute = null)
    {
        var summary = new ProductPriceSummaryDto { ProduktId = produktId, ProduktName = produktName ?? "" };
        // Null or empty input returns only id and name; nullable figures stay null and totals stay
        // 0.
        if (punkte is null || punkte.Count == 0) return summary;

        // Correction and cancellation rows are excluded from every figure, including count,
        // quantity and revenue; if only such rows exist the bare summary is returned.
        var gueltig = punkte.Where(p => !p.IstKorrekturOderStorno).ToList();
        if (gueltig.Count == 0) return summary;

        // The reference date is cut to midnight; passing heute fixes it for tests, otherwise the
        // local current date is used.
        var stichtag = (heute ?? DateTime.Today).Date;
        summary.ErsterVerkaufAm = gueltig.Min(p => p.Datum);
        summary.LetzterVerkaufAm = gueltig.Max(p => p.Datum);

        // Letzter Preis = jüngste Verkaufszeile (bei gleichem Datum
        // gewinnt die höhere DokumentId).
        var juengste = gueltig.OrderBy(p => p.Datum).ThenBy(p => p.DokumentId).Last();
        summary.LetzterPreisNetto = juengste.EinzelpreisNetto;
        summary.MinPreisNetto = gueltig.Min(p => p.EinzelpreisNetto);
        summary.MaxPreisNetto = gueltig.Max(p => p.EinzelpreisNetto);
        // Each row counts once regardless of quantity, rounded to 2 decimals with halves away from
        // zero.
        summary.DurchschnittPreisNetto = Math.Round(gueltig.Average(p => p.EinzelpreisNetto), 2, MidpointRounding.AwayFromZero);
        summary.GewichteterDurchschnittPreisNetto = GewichteterPreis(gueltig);
        // Windows are inclusive: a row dated exactly 30 days before the reference date counts, and
        // so do rows dated after it; an empty window gives null.
        summary.Durchschnitt30Tage = GewichteterPreis(gueltig.Where(p => p.Datum.Date >= stichtag.AddDays(-30)));
        summary.Durchschnitt90Tage = GewichteterPreis(gueltig.Where(p => p.Datum.Date >= stichtag.AddDays(-90)));
        summary.Durchschnitt365Tage = GewichteterPreis(gueltig.Where(p => p.Datum.Date >= stichtag.AddDays(-365)));

        summary.VerkaufteMenge = gueltig.Sum(p => p.Menge);
        summary.VerkaufsAnzahl = gueltig.Count;
        summary.UmsatzNetto = gueltig.Sum(p => p.ZeileNetto);
        // The discount average is unweighted, like the simple price average.
        summary.DurchschnittRabatt = Math.Round(gueltig.Average(p => p.RabattProzent), 2, MidpointRounding.AwayFromZero);

        // Margen nur ueber die Positionen mit EK-Snapshot.
        decimal margeSumme = 0, umsatzMitEk = 0;
        // Margin percent is total margin over revenue of snapshot rows, so larger lines weigh
        // more; e.g. rows 100 (margin 20) and 50 (margin −5) give 15 / 150 = 10 %.
        bool hatMarge = false;
        foreach (var p in gueltig)
        {
            var m = BerechneMarge(p.ZeileNetto, p.EkNettoSnapshot, p.Menge);
            if (m.Betrag is null) continue;
            margeSumme += m.Betrag.Value;
            umsatzMitEk += p.ZeileNetto;
            hatMarge = true;
        }
        // Null when no row has a snapshot or those rows' revenue sums to zero, so a missing margin
        // is never shown as 0 %.
        summary.DurchschnittMargeProzent = hatMarge && umsatzMitEk != 0
            ? Math.Round(margeSumme / umsatzMitEk * 100, 2, MidpointRounding.AwayFromZero)
            : null;

        return summary;
    }

    public static List<ProductPriceWarningDto> BerechneWarnungen(ProductPriceSummaryDto summary)
    {
        var warnungen = new List<ProductPriceWarningDto>();
        // A null summary yields an empty list rather than an exception.
        if (summary is null) return warnungen;

        // The price check needs both the last price and a positive weighted average; otherwise no
        // price warning is produced.
        if (summary.LetzterPreisNetto is decimal letzter &&
            summary.GewichteterDurchschnittPreisNetto is decimal schnitt && schnitt > 0)
        {
            var schwelle = schnitt * (1 - PreisWarnSchwelleProzent / 100);
            if (letzter < schwelle)
            {
                // With an average of 10.00, a last price of 6.50 deviates 35 % and is Kritisch,
                // while 8.00 deviates 20 % and is Warnung.
                var abweichung = (schnitt - letzter) / schnitt * 100;
                warnungen.Add(new ProductPriceWarningDto
                {
                    WarningType = ProductPriceWarningType.PreisUnterDurchschnitt,
                    Severity = abweichung >= 30 ? ProductPriceSeverity.Kritisch : ProductPriceSeverity.Warnung,
                    CurrentValue = letzter,
                    ReferenceValue = schnitt,
                    Message = $"Letzter Verkaufspreis {letzter:N2} € liegt {abweichung:N1} % " +
                              $"unter dem gewichteten Schnitt {schnitt:N2} €.",
                });
            }
        }

        // The margin branches exclude each other, so at most one margin warning is added and the
        // list never holds more than two entries.
        if (summary.DurchschnittMargeProzent is decimal marge)
        {
            if (marge < 0)
            {
                warnungen.Add(new ProductPriceWarningDto
                {
                    WarningType = ProductPriceWarningType.NegativeMarge,
                    Severity = ProductPriceSeverity.Kritisch,
                    CurrentValue = marge,
                    ReferenceValue = 0,
                    Message = $"Negative Durchschnittsmarge ({marge:N1} %) — " +
                              "Verkauf unter Einkaufspreis.",
                });
            }
            else if (marge < NiedrigMargeSchwelleProzent)
            {
                warnungen.Add(new ProductPriceWarningDto
                {
                    WarningType = ProductPriceWarningType.NiedrigeMarge,
                    Severity = ProductPriceSeverity.Warnung,
                    CurrentValue = marge,
                    ReferenceValue = NiedrigMargeSchwelleProzent,
                    Message = $"Sehr niedrige Durchschnittsmarge ({marge:N1} %).",
                });
            }
        }

        return warnungen;
    }

    // Durchschnitt gewichtet nach Menge: Umsatz ÷ Menge (über die übergebenen Zeilen).
    private static decimal? GewichteterPreis(IEnumerable<ProductPriceHistoryPointDto> punkte)
    {
        // The weight uses quantity × unit price rather than ZeileNetto; e.g. 2 × 10 + 3 × 15 = 65
        // over 5 gives 13.00, and a zero quantity sum gives null.
        decimal mengeSumme = 0, umsatz = 0;
        foreach (var p in punkte)
        {
            mengeSumme += p.Menge;
            umsatz += p.Menge * p.EinzelpreisNetto;
        }
        return mengeSumme != 0
            ? Math.Round(umsatz / mengeSumme, 2, MidpointRounding.AwayFromZero)
            : null;
    }
}
