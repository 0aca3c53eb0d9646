namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>Der Inventur-Rhythmus der Lagerplätze: wann ein Platz wieder zu zählen ist und welche Plätze fällig sind.</summary>
public static class LagerplatzInventurPlan
{
    /// <summary>Der nächste Termin nach einer Zählung; ohne Rhythmus (kein Intervall über 0) keiner.</summary>
    public static DateTime? NaechsterTermin(DateTime gezaehltAm, int? intervallTage)
        => intervallTage is > 0 ? gezaehltAm.Date.AddDays(intervallTage.Value) : null;

    /// <summary>
    /// Der Termin eines Platzes: der gespeicherte nächste Termin, sonst aus der letzten Inventur und dem
    /// Rhythmus; ein Platz mit Rhythmus, der nie gezählt wurde, ist zum Stichtag fällig.
    /// </summary>
    public static DateTime? Termin(LagerOrt ort, DateTime stichtag)
    {
        if (ort is null) return null;
        if (ort.NaechsteInventur is { } naechste) return naechste;
        if (ort.InventurIntervallTage is not > 0) return null;
        return ort.LetzteInventur is { } letzte
            ? NaechsterTermin(letzte, ort.InventurIntervallTage)
            : stichtag.Date;
    }

    /// <summary>Die Plätze, deren Termin bis heute erreicht ist und die keine laufende Inventur haben, ältester Termin zuerst.</summary>
    public static IReadOnlyList<InventurFaelligkeit> Faellige(IEnumerable<LagerOrt> orte, DateTime heute, Func<int, bool> laeuft)
        => (orte ?? Enumerable.Empty<LagerOrt>())
            .Where(o => o is not null && (laeuft is null || !laeuft(o.Id)))
            .Select(o => (Ort: o, Termin: Termin(o, heute)))
            .Where(x => x.Termin is { } t && t.Date <= heute.Date)
            .OrderBy(x => x.Termin)
            .Select(x => new InventurFaelligkeit(x.Ort, x.Termin!.Value))
            .ToList();
}

/// <summary>Ein fälliger Lagerplatz mit seinem Termin.</summary>
public sealed record InventurFaelligkeit(LagerOrt Lagerort, DateTime FaelligAm);
