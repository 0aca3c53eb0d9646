using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Rein rechnerische Wert-Schicht der Inventur-Kampagne. Kein I/O.
///
/// VORZEICHEN-KONVENTION: <b>positiv = Bestand wird abgebaut (Lager knapper)</b>
/// &mdash; Menge gebucht &gt; gezaehlt, pro Position diff = Soll - Ist, Wert pro
/// Position = round(diff * ek_netto_gebucht, 2). Auswertung positiv =
/// Verlust/Mehraufwand, negativ = Ueberschuss/Gewinn.
///
/// EK-WAHL: fehlt der festgeschriebene Preis, wird der aktuelle EK aus
/// produkt_preis verwendet; ohne beide Werte bleibt der Wert NULL
/// (&quot;Wert unbestimmt&quot; &ne; 0).
/// </summary>
public static class InventurBewertung
{
    /// <summary>Bewertbar, wenn es einen Preis mit positivem EK gibt und EK!=VK.</summary>
    public static bool IstBewertbar(ProduktPreisNetto preis)
        => preis is not null && preis.EkNetto > 0m && preis.EkNetto != preis.VkNetto;

    /// <summary>Wert-Rundung pro Position und im Endwert: 2 Stellen, kaufmaennisch.</summary>
    public static decimal Cent(decimal wert) => Math.Round(wert, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Effektive Differenz der Position (positiv = Abbau, siehe Konvention
    /// oben): bei korrigiertem Bestand die persistierte gebuchte_differenz,
    /// sonst InventurZaehlRegeln.Differenz = Soll - Ist.
    /// NULL = nicht erfasst.
    /// </summary>
    public static int? Differenz(InventurPosition p)
    {
        if (p is null) return null;
        // A corrected stock uses the persisted booked difference, so later changes to the count no
        // longer shift the value.
        if (p.BestandKorrigiert && p.GebuchteDifferenz.HasValue)
        {
            return p.GebuchteDifferenz;
        }
        return InventurZaehlRegeln.IstGezaehlt(p)
            ? InventurZaehlRegeln.Differenz(p)
            : null;
    }

    /// <summary>
    /// EK fuer die Position: festgeschriebener Preis zuerst, sonst aktueller
    /// produkt_preis. NULL, wenn keiner von beiden verwendbar ist.
    /// </summary>
    public static decimal? EkNetto(decimal? festgeschrieben, ProduktPreisNetto? aktuell)
    {
        if (festgeschrieben is > 0m) return festgeschrieben;
        // An unusable current price (null, EK of zero or below, or EK equal to VK) yields null
        // rather than a value of 0.
        return IstBewertbar(aktuell!) ? aktuell!.EkNetto : null;
    }

    /// <summary>
    /// Positionswert = diff * EK (Konvention), auf Cent gerundet; NULL ohne
    /// EK (Wert unbestimmt &ne; 0).
    /// </summary>
    public static decimal? Wert(int differenz, decimal? ekNetto)
        => ekNetto is { } ek ? Cent(differenz * ek) : null;

    /// <summary>
    /// Positionsweise Werte je InventurPosition.Id, gleiche Konvention und
    /// Festgeschrieben-Logik wie <see cref="Wert"/>.
    /// </summary>
    public static List<InventurPositionsWert> JePosition(
        IEnumerable<InventurPosition> positionen,
        IReadOnlyDictionary<int, decimal> festgeschrieben,
        IReadOnlyDictionary<int, ProduktPreisNetto> preise)
    {
        var ausgabe = new List<InventurPositionsWert>();
        foreach (var position in positionen ?? Enumerable.Empty<InventurPosition>())
        {
            if (position is null) continue;
            var differenz = Differenz(position);
            // Lines with no count and lines with a difference of zero are dropped entirely, so
            // they appear neither as valued nor as undetermined in the totals.
            if (!differenz.HasValue || differenz.Value == 0) continue;

            // A stored fixed price of zero or below counts as absent, so the line falls back to
            // the current price and is not marked as fixed.
            decimal? snapshot = festgeschrieben.TryGetValue(position.Id, out var snapshotPreis) && snapshotPreis > 0m
                ? snapshotPreis
                : null;
            var aktuell = preise.TryGetValue(position.ProduktId, out var aktuellerPreis) ? aktuellerPreis : null;
            var ek = EkNetto(snapshot, aktuell);
            ausgabe.Add(new InventurPositionsWert(
                position.Id,
                differenz.Value,
                Wert(differenz.Value, ek),
                snapshot is not null && ek == snapshot,
                position.BestandKorrigiert));
        }

        return ausgabe;
    }

    /// <summary>
    /// Summen: Gesamt-, Minus- und Plussumme sowie Anzahl zaehlen nur Zeilen
    /// mit Wert; Zeilen ohne Wert werden als unbestimmt gezaehlt. Gibt es nur
    /// unbestimmte Zeilen, bleibt die Gesamtsumme NULL.
    /// </summary>
    public static InventurWertzahlen Summe(IEnumerable<InventurPositionsWert> werte)
    {
        var alle = werte?.ToList() ?? new List<InventurPositionsWert>();
        var bewertet = alle.Where(w => w.Wert.HasValue).ToList();
        var nichtBestimmt = alle.Count - bewertet.Count;
        var gesamtsumme = bewertet.Sum(w => w.Wert!.Value);

        return new InventurWertzahlen(
            gesamtsumme: bewertet.Count == 0 && nichtBestimmt > 0 ? null : gesamtsumme,
            gesamtminus: bewertet.Where(w => w.Wert!.Value < 0m).Sum(w => w.Wert!.Value),
            gesamtplus: bewertet.Where(w => w.Wert!.Value > 0m).Sum(w => w.Wert!.Value),
            anzahl: bewertet.Count,
            unbestimmt: nichtBestimmt,
            festgeschrieben: bewertet.Count(w => w.Festgeschrieben),
            aktuell: alle.Count(w => w.Gebucht && !w.Festgeschrieben && w.Wert.HasValue));
    }

    /// <summary>
    /// Massgebliche Sitzung je Kampagnenplatz: stornierte Sitzungen zaehlen
    /// nicht; die erste nicht-stornierte Sitzung des Platzes ist die
    /// massgebliche.
    /// </summary>
    public static Dictionary<int, InventurKampagnenPlatzStand> MassgeblicheSitzungen(InventurKampagnenStand stand)
    {
        var ergebnis = new Dictionary<int, InventurKampagnenPlatzStand>();
        foreach (var platz in stand.Plaetze)
        {
            var sitzung = (platz.Sitzungen ?? Array.Empty<LagerplatzInventur>())
                .FirstOrDefault(s => s.Status != InventurStatus.Storniert);
            // Keyed by session id, because positions refer to their session through InventurId. A
            // place with only cancelled sessions contributes nothing.
            if (sitzung is not null) ergebnis[sitzung.Id] = platz;
        }

        return ergebnis;
    }

    /// <summary>Gesamt- und Regalsummen des Stands; Positionen werden ueber ihre massgebliche Sitzung und deren Platz dem Regal zugeordnet.</summary>
    public static (InventurWertzahlen Gesamt,
        Dictionary<InventurRegalSchluessel, InventurWertzahlen> JeRegal,
        Dictionary<int, decimal?> JePosition) FuerStand(
        InventurKampagnenStand stand,
        IEnumerable<InventurPosition> positionen,
        IReadOnlyDictionary<int, decimal> festgeschrieben,
        IReadOnlyDictionary<int, ProduktPreisNetto> preise)
    {
        if (stand is null) throw new ArgumentNullException(nameof(stand));

        var platzJeSitzung = MassgeblicheSitzungen(stand);
        // Positions from cancelled or non-governing sessions are left out before valuing, so they
        // count neither overall nor per shelf.
        var massgebliche = (positionen ?? Enumerable.Empty<InventurPosition>())
            .Where(p => p is not null && platzJeSitzung.ContainsKey(p.InventurId))
            .ToList();
        var werte = JePosition(massgebliche, festgeschrieben, preise);
        // ToDictionary throws if two positions share an Id.
        var regalJePosition = massgebliche.ToDictionary(p => p.Id, p => platzJeSitzung[p.InventurId].Regal);
        // Every shelf of the stand gets an entry, even an empty one, which then sums to a total of
        // 0 with no lines.
        var werteJeRegal = stand.Regale.ToDictionary(r => r.Schluessel, _ => new List<InventurPositionsWert>());
        foreach (var wert in werte)
        {
            // Values whose shelf is not in stand.Regale still count in the overall total but in no
            // shelf total, so the shelf totals can sum to less than the overall total.
            if (werteJeRegal.TryGetValue(regalJePosition[wert.PositionId], out var liste)) liste.Add(wert);
        }

        return (
            Summe(werte),
            werteJeRegal.ToDictionary(kv => kv.Key, kv => Summe(kv.Value)),
            werte.ToDictionary(w => w.PositionId, w => w.Wert));
    }
}

/// <summary>
/// Signalisiert, dass die Datenbank die Spalte fuer festgeschriebene
/// Einkaufspreise der Inventur (Migration 247) noch nicht kennt.
/// </summary>
public sealed class InventurBewertungNichtVerfuegbarException : InvalidOperationException
{
    public const string Spalte = "ek_netto_gebucht";

    public const string Meldung = "Die Datenbank kennt festgeschriebene Einkaufspreise der Inventur noch nicht (Migration 247 fehlt). Differenzwerte werden mit dem aktuellen Einkaufspreis gerechnet; die Kampagne funktioniert weiter.";

    public InventurBewertungNichtVerfuegbarException(Exception? innere = null) : base(Meldung, innere)
    {
    }

    public static bool IstFehlend(string? meldung)
    {
        // A null, empty or whitespace message is never treated as a missing column.
        if (string.IsNullOrWhiteSpace(meldung)) return false;
        // The column name must appear together with one of the known "column missing" markers, so
        // an unrelated error that only mentions the column does not switch to the current-price
        // fallback.
        return meldung.Contains(Spalte, StringComparison.OrdinalIgnoreCase)
               && (meldung.Contains("PGRST204", StringComparison.Ordinal)
                   || meldung.Contains("42703", StringComparison.Ordinal)
                   || meldung.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
                   || meldung.Contains("could not find the", StringComparison.OrdinalIgnoreCase)
                   || meldung.Contains("Ungültiger Spaltenname", StringComparison.OrdinalIgnoreCase)
                   || meldung.Contains("Invalid column name", StringComparison.OrdinalIgnoreCase));
    }
}
