/*
 * Condenses a document's position list into one BelegKonditionen record. Null entries and blank
 * lines are dropped once, and shipping positions are picked out of what remains. Totals and VAT
 * shares come from the calculation result when one is given; otherwise they are summed from the
 * positions themselves. Anteile does the VAT split in the same two ways.
 */
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Calculation;

namespace BribeRio.SharedModels.Positionen
{
    /// <summary>
    /// Wertet die Positionsliste einmal aus. Leerzeilen zählen dabei nicht mit.
    /// </summary>
    public static class BelegKonditionenAuswertung
    {
        public static BelegKonditionen Auswerten(IEnumerable<Produkt>? positionen,
                                  RechnungsBetragResultV2? ergebnis,
                                  decimal rabattProzent,
                                  decimal kundenRabattProzent,
                                  bool nettoPreise)
        {
            // Every later count and sum works on this filtered list, so blank lines never reach
            // PositionenAnzahl, the VAT counts or the fallback sums. A null list yields an empty
            // one.
            List<Produkt> echte = (positionen ?? [])
                .Where(p => p is not null && !p.IstLeerzeile)
                .ToList();

            List<Produkt> versand = echte.Where(VersandPositionBuilder.IstVersandposition).ToList();

            decimal rabatt          = ergebnis?.Rabatt ?? 0m;
            // The addition binds before ??, so with no result the sum is null and the fallback
            // applies. With a result, for example GoodsSum 100 and Rabatt 30, Warenwert is 130.
            decimal warenwert       = ergebnis?.GoodsSum(nettoPreise) + rabatt ?? echte.Sum(p => nettoPreise ? p.GetNettoPreis : p.GetBruttoPreis);
            // Shipping is always summed gross, whatever nettoPreise says.
            decimal versandSumme    = versand.Sum(p => p.GetBruttoPreis);
            // Takes the first shipping position, in list order, whose name yields a service; the
            // value is null if none does.
            string? versandDienst   = versand.Select(p => VersandPositionBuilder.DienstAus(p.Bezeichnung))
                                             .FirstOrDefault(d => d is not null);

            return new BelegKonditionen(
                Anteile:            Anteile(echte, ergebnis),
                PositionenAnzahl:   echte.Count,
                ArtikelRabattProzent: rabattProzent,
                ArtikelRabattBetrag:  rabatt,
                Warenwert:          warenwert,
                KundenRabattProzent: kundenRabattProzent,
                RabattierteArtikel: echte.Count(p => p.PositionRabattProzent > 0),
                VersandBrutto:      versandSumme,
                VersandDienstleister: versandDienst,
                VersandAnzahl:      versand.Count);
        }

        /// <summary>Balken kommen aus der Berechnung; nur Rückgriff aus der Positionsliste.</summary>
        private static IReadOnlyList<MwStAnteil> Anteile(List<Produkt> echte, RechnungsBetragResultV2? ergebnis)
        {
            var toepfe = ergebnis?.TaxBreakdown;
            // Only a non-null, non-empty breakdown is used; otherwise the shares are rebuilt from
            // the positions.
            if (toepfe is { Count: > 0 })
            {
                return toepfe
                    .OrderByDescending(t => t.TaxRate)
                    .Select(t => new MwStAnteil(t.TaxRate,
                                                toepfe.Count == 1 ? echte.Count
                                                                  : echte.Count(p => p.UmsatzsteuerProzent == t.TaxRate),
                                                t.TotalNetAmount,
                                                t.TotalVatAmount,
                                                t.Category))
                    .ToList();
            }

            // Fallback: one share per rate, highest first, with net summed and tax taken as gross
            // minus net. A zero rate is marked tax-free.
            return echte
                .GroupBy(p => p.UmsatzsteuerProzent).OrderByDescending(g => g.Key)
                .Select(g => new MwStAnteil(g.Key,
                                            g.Count(),
                                            g.Sum(p => p.GetNettoPreis),
                                            g.Sum(p => p.GetBruttoPreis - p.GetNettoPreis),
                                            g.Key == 0m ? TaxCategory.Steuerfrei : TaxCategory.Steuerpflichtig))
                .ToList();
        }
    }
}
