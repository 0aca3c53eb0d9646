using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Lager.Reservierung;

/// <summary>
/// Stempelt gehaltene Mengen in den Bestandsdatensatz. Reine Berechnung: kein Kanal, kein Speicher, keine Oberfläche.
/// </summary>
public static class ReservierungsEintragung
{
    /// <summary>
    /// Tragt die gehaltene Menge je Produkt und Lagerort in die erste Zeile (nach Id) ein; weitere Zeilen desselben Schluessels erhalten 0.
    /// </summary>
    /// <param name="zeilen">Die Bestandszeilen der angezeigten Liste.</param>
    /// <param name="zuteilungen">Die Haltungen fuer genau diese Zeilen, summiert je Produkt und Lagerort.</param>
    public static void Eintragen(IEnumerable<Lagerbestand>? zeilen, IEnumerable<AuftragReservierungZuteilung>? zuteilungen)
    {
        // A null row list is left alone; null allocations instead reset every row to 0.
        if (zeilen is null)
        {
            return;
        }

        // Null entries are skipped; e.g. allocations 2 and 1.5 for one product and location sum to
        // 3.5.
        var summenJeProdukt = (zuteilungen ?? Enumerable.Empty<AuftragReservierungZuteilung>())
            .Where(z => z is not null)
            .GroupBy(z => (z.ProduktId, z.LagerortId))
            .ToDictionary(g => g.Key, g => g.Sum(z => z.Menge));
        var gezaehlt = new HashSet<(int, int)>();

        // Ordering by Id gives the sum to the lowest-Id row of a key, whatever the input order.
        foreach (var zeile in zeilen.Where(z => z is not null).OrderBy(z => z.Id))
        {
            var schluessel = (zeile.ProduktId, zeile.LagerOrtId);
            // A repeated key, or one without allocations, gets 0, so each total is shown on one
            // row only.
            zeile.AuftragsReserviertMenge = gezaehlt.Add(schluessel) && summenJeProdukt.TryGetValue(schluessel, out var summe)
                ? Normalisiert(summe)
                : 0m;
        }
    }

    /// <summary>Entfernt nachlaufende Nullen der Skala; der Eintrag soll eine Menge zeigen, kein Skalenmerkmal.</summary>
    public static decimal Normalisiert(decimal wert) => wert / 1.0000000000000000000000000000m;

    /// <summary>
    /// Darstellung je Kultur mit hoechstens drei Nachkommastellen.
    /// </summary>
    public static string Anzeige(decimal wert, CultureInfo? kultur = null) =>
        Normalisiert(wert).ToString("0.###", kultur ?? CultureInfo.CurrentCulture);
}
