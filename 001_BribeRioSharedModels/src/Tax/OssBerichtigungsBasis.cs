using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Was je Verbrauchsland und Ursprungsquartal bereits gemeldet wurde: die Steuer der
/// abgegebenen Meldung des Ursprungsquartals zuzueglich der Korrekturzeilen spaeterer
/// abgegebener Meldungen, die vor dem aktuellen Quartal liegen. Geprueft wird nur gegen
/// Meldungen, die nicht mehr neu aggregiert werden duerfen.
/// </summary>
public static class OssBerichtigungsBasis
{
    /// <param name="meldungen">
    /// Die OSS-Meldungen (Kopf und Zeilen). Meldungen, die noch neu aggregiert werden
    /// duerfen, bleiben ausgeschlossen.
    /// </param>
    /// <param name="aktuell">Der Zeitraum der noch editierbaren Meldung -- nur frueher gelegene zaehlen.</param>
    public static Func<string, OssQuartal, decimal?> Ermittle(
        IEnumerable<(OssReturn Kopf, IReadOnlyList<OssReturnLine> Zeilen)> meldungen,
        OssQuartal aktuell)
    {
        // Only returns that may no longer be re-aggregated count. Entries without a header are
        // dropped, and missing lines become an empty list.
        var abgegeben = (meldungen ?? Enumerable.Empty<(OssReturn, IReadOnlyList<OssReturnLine>)>())
            .Where(m => m.Kopf != null && !OssMeldungsWorkflow.DarfNeuAggregieren(OssMeldungsWorkflow.Aktuell(m.Kopf)))
            .Select(m => (Quartal: new OssQuartal(m.Kopf.Jahr, m.Kopf.Quartal), Zeilen: (IReadOnlyList<OssReturnLine>)(m.Zeilen ?? Array.Empty<OssReturnLine>())))
            .ToList();

        return (land, quartal) =>
        {
            // The country is trimmed and upper-cased before the case-insensitive match against
            // each line.
            var landBop = (land ?? string.Empty).Trim().ToUpperInvariant();

            // Ohne abgegebene Meldung fuer das Ursprungsquartal gibt es keine Basis.
            var meldung = abgegeben.FirstOrDefault(m => m.Quartal == quartal);
            // Every kept return has a non-null list, so null here means FirstOrDefault found no
            // return for the quarter and gave the default tuple.
            if (meldung.Zeilen == null)
            {
                return null;
            }

            // Die regulaeren Zeilen der Ursprungsmeldung fuer dieses Verbrauchsland.
            var ursprung = Steuersumme(meldung.Zeilen.Where(z => z != null && z.Satzart != 6 && string.Equals(z.VerbrauchslandBop, landBop, StringComparison.OrdinalIgnoreCase)));

            // Korrekturzeilen spaeterer, vor dem aktuellen Quartal abgegebener Meldungen
            // zu diesem Ursprungsquartal.
            var gemindert = Steuersumme(
                abgegeben
                    .Where(m => Vorher(quartal, m.Quartal) && Vorher(m.Quartal, aktuell))
                    .SelectMany(m => m.Zeilen)
                    .Where(z => z != null && z.Satzart == 6 && z.UrsprungJahr == quartal.Jahr && z.UrsprungQuartal == quartal.Quartal && string.Equals(z.VerbrauchslandBop, landBop, StringComparison.OrdinalIgnoreCase)));

            // Correction lines carry their own sign, so they are added. Only returns strictly
            // between the origin and the current quarter count: with origin Q1 and current Q4 of
            // one year, only Q2 and Q3 are taken.
            return Math.Round(ursprung + gemindert, 2, MidpointRounding.AwayFromZero);
        };
    }

    /// <summary>
    /// Strictly earlier; a quarter is never before itself.
    /// </summary>
    private static bool Vorher(OssQuartal a, OssQuartal b) => a.Jahr < b.Jahr || (a.Jahr == b.Jahr && a.Quartal < b.Quartal);

    internal static decimal Steuersumme(IEnumerable<OssReturnLine> zeilen) => zeilen.Sum(z => z.SteuerbetragEur);
}
