using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Zollwerte auf Beträge und Stückmengen auf Pakete verteilen.
///
/// <para>
/// Die Verteilung der Werte ist bewusst einfach und nachrechenbar:
/// jeder bekommt <c>Gesamt / n</c>, Cent für Cent verteilt, so dass sich der Wert
/// wieder zusammensetzt.
/// </para>
/// </summary>
public static class PaketInhaltVerteilung
{
    /// <summary>
    /// Teilt <paramref name="gesamt"/> auf <paramref name="anzahl"/> Beträge auf, in
    /// Cent — die ersten <c>Rest</c> Beträge je einen Cent mehr.
    /// </summary>
    public static IReadOnlyList<decimal> Betrag(decimal gesamt, int anzahl)
    {
        if (anzahl <= 0) return Array.Empty<decimal>();
        // A single amount is returned unrounded. With two or more, every amount is in whole cents.
        if (anzahl == 1) return new[] { gesamt };

        // Example: 10.00 over 3 gives 1000 cents, base 333, remainder 1, so the amounts are 3.34,
        // 3.33 and 3.33, which sum to 10.00.
        var cents = (long)decimal.Round(gesamt * 100, 0, MidpointRounding.AwayFromZero);
        var basis = cents / anzahl;
        var rest = cents % anzahl;
        var ergebnis = new decimal[anzahl];
        for (var i = 0; i < anzahl; i++)
            ergebnis[i] = (basis + (i < rest ? 1 : 0)) / 100m;
        return ergebnis;
    }

    /// <summary>
    /// Verteilt die Stücke von Positionen mit Einzelgewicht auf feststehende
    /// Pakete: schwerste Stücke zuerst. Jedes Paket bekommt zunächst ein Stück
    /// (schwerste Pakete zuerst), danach geht jedes Stück in das Paket mit dem
    /// größten verbliebenen Gewicht. NULL bei ungültigen Eingaben oder wenn es
    /// weniger Stücke als Pakete gibt.
    /// </summary>
    public static int[,]? Stueckverteilung(
        IReadOnlyList<int> mengen, IReadOnlyList<decimal> einzelgewichteKg,
        IReadOnlyList<decimal> paketgewichteKg)
    {
        if (mengen is null || einzelgewichteKg is null || paketgewichteKg is null
            || mengen.Count != einzelgewichteKg.Count) return null;

        var paketzahl = paketgewichteKg.Count;
        var anzahl = new int[paketzahl, mengen.Count];
        // With no parcels an empty matrix is returned, not null.
        if (paketzahl == 0) return anzahl;

        // Alle Stücke einzeln, die schwersten zuerst.
        var stuecke = Enumerable.Range(0, mengen.Count)
            .SelectMany(i => Enumerable.Range(0, Math.Max(0, mengen[i]))
                .Select(_ => (Position: i,
                              Gewicht: Math.Max(0m, einzelgewichteKg[i]))))
            .OrderByDescending(s => s.Gewicht)
            .ThenBy(s => s.Position)
            .ToList();
        // Fewer pieces than parcels would leave a parcel empty, which the content check rejects.
        if (stuecke.Count < paketzahl) return null;   // weniger Stücke als Pakete

        // Copied so the caller's list is never changed.
        var frei = paketgewichteKg.ToArray();     // kann negativ werden
        void Hinzuf(int paket, (int Position, decimal Gewicht) stueck)
        {
            anzahl[paket, stueck.Position]++;
            frei[paket] -= stueck.Gewicht;
        }

        // Jedes Paket bekommt mindestens ein Stück; die schwersten Pakete zuerst.
        var reihenfolge = Enumerable.Range(0, paketzahl)
            .OrderByDescending(i => paketgewichteKg[i])
            .ThenBy(i => i)
            .ToList();
        // The heaviest pieces go one each to the parcels in order of falling target weight, so the
        // heaviest piece lands in the heaviest parcel.
        for (var p = 0; p < paketzahl; p++)
            Hinzuf(reihenfolge[p], stuecke[p]);

        for (var s = paketzahl; s < stuecke.Count; s++)
        {
            var paket = 0;
            // Example: parcels of 10 and 6 kg and pieces of 5, 4, 3 and 2 kg. Then 5 goes to the
            // first parcel (5 kg free) and 4 to the second (2 kg free). Next 3 goes to the first
            // (2 kg free), and 2 goes to the first on the tie.
            for (var g = 1; g < frei.Length; g++)
                if (frei[g] > frei[paket]) paket = g;   // bei Gleichstand das erste
            Hinzuf(paket, stuecke[s]);
        }
        return anzahl;
    }

    /// <summary>
    /// Eine Kopie der Position mit der gegebenen Menge — gleicher Artikel,
    /// kopierte Felder.
    /// </summary>
    public static ZollPositionInfo Kopie(ZollPositionInfo p, int menge) => new()
    {
        ShipmentPositionId = p.ShipmentPositionId,
        Beschreibung = p.Beschreibung,
        HsCode = p.HsCode,
        Ursprungsland = p.Ursprungsland,
        Menge = menge,
        EinzelwertNetto = p.EinzelwertNetto,
        EinzelgewichtKg = p.EinzelgewichtKg,
    };
}
