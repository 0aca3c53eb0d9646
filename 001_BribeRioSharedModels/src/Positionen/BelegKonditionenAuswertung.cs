using BribeRio.SharedModels.Calculation;

namespace BribeRio.SharedModels.Positionen;

/// <summary>
/// Baut die Belegkonditionen aus der reinen Berechnung — gemeinsam fuer Vorschau und
/// Drucklayout.
///
/// Liegt ein Berechnungsergebnis vor, kommt jede Zahl aus dem bereits gerechneten <see cref="RechnungsBetragResultV2"/>; hier
/// wird nur sortiert, gefiltert und zur Anzeige zusammengestellt.
///
/// Arbeitet komplett mit <see cref="Produkt"/>-Positionen ohne WPF-, Avalonia-, QuestPDF- oder Datenbank-Bezug.
/// </summary>
public static class BelegKonditionenAuswertung
{
    public static BelegKonditionen Auswerten(
        IEnumerable<Produkt> positionen,
        RechnungsBetragResultV2? ergebnis,
        decimal rabattProzent,
        decimal kundenRabattProzent,
        bool nettoPreise)
    {
        // A null sequence counts as empty. Null entries and blank lines are dropped here, so every
        // count and sum below covers only real positions. Shipping positions stay in, so they also
        // count toward anzahlPositionen.
        var alle = (positionen ?? Enumerable.Empty<Produkt>()).Where(p => p is not null && !p.IstLeerzeile).ToList();
        var versand = alle.Where(VersandPositionBuilder.IstVersandposition).ToList();

        var rabatt = ergebnis?.Rabatt ?? 0m;
        // The result's Rabatt is added to its goods sum. Without a result, or when GoodsSum yields
        // null, the sum is added up from the positions themselves and no Rabatt is added.
        var summe = ergebnis?.GoodsSum(nettoPreise) is { } s
            ? s + rabatt
            : (nettoPreise ? alle.Sum(p => p.GetNettoPreis) : alle.Sum(p => p.GetBruttoPreis));

        return new BelegKonditionen(
            MwSt: Anteile(alle, ergebnis),
            Positionen: alle.Count,
            RabattProzent: rabattProzent,
            RabattBetrag: rabatt,
            Warenwert: summe,
            KundenRabattProzent: kundenRabattProzent,
            PositionenMitRabatt: alle.Count(p => p.PositionRabattProzent > 0m),
            VersandBrutto: versand.Sum(p => p.GetBruttoPreis),
            VersandDienst: versand.Select(p => VersandPositionBuilder.DienstAus(p.Bezeichnung))
                                  .FirstOrDefault(d => d is not null),
            Versandzeilen: versand.Count);
    }

    private static IReadOnlyList<MwStAnteil> Anteile(List<Produkt> echte, RechnungsBetragResultV2? ergebnis)
    {
        // Normalfall: das Berechnungsergebnis kennt die Toepfe bereits mit Basis,
        // Steuer und Kategorie. Kein Produkt wird hier einzeln nachgerechnet.
        var toepfe = ergebnis?.TaxBreakdown;
        // An empty breakdown is treated the same as a missing result.
        if (toepfe is { Count: > 0 })
        {
            return toepfe
                .OrderByDescending(t => t.TaxRate)
                .Select(t => new MwStAnteil(
                    t.TaxRate,
                    toepfe.Count == 1 ? echte.Count : echte.Count(p => p.UmsatzsteuerProzent == t.TaxRate),
                    t.TotalNetAmount,
                    t.TotalVatAmount,
                    t.Category))
                .ToList();
        }

        // Fallback ohne Berechnungsergebnis: die Anteile werden aus den Positionen
        // je Steuersatz zusammengezaehlt.
        return echte
            .GroupBy(p => p.UmsatzsteuerProzent)
            .OrderByDescending(g => g.Key)
            .Select(g => new MwStAnteil(
                g.Key,
                g.Count(),
                g.Sum(p => p.GetNettoPreis),
                g.Sum(p => p.GetBruttoPreis - p.GetNettoPreis),
                g.Key == 0m ? TaxCategory.ZeroRated : TaxCategory.Normal))
            .ToList();
    }
}
