namespace BribeRio.SharedModels.Dienste;

/// <summary>
/// Aufruf-Zählung der bezahlten Dienste je Fenster: Sitzung, Woche und Kalendermonat (UTC).
/// </summary>
public sealed class DiensteNutzungFenster
{
    public DiensteFenster Sitzung { get; set; } = new();
    public DiensteFenster Woche { get; set; } = new();
    public DiensteFenster Monat { get; set; } = new();
    public DateTime ErzeugtAmUtc { get; set; }
}

/// <summary>Ein Kalenderfenster der Aufruf-Zählung.</summary>
public sealed class DiensteFenster
{
    public DateTime BeginnUtc { get; set; }
    public DateTime ZuruecksetzungUtc { get; set; }

    /// <summary>Aufrufe insgesamt in diesem Fenster.</summary>
    public int Aufrufe { get; set; }

    /// <summary>
    /// Richtsatz der Aufrufe. null = Grenze unbekannt.
    /// </summary>
    public int? Grenze { get; set; }

    /// <summary>
    /// The result is never negative: a limit of 100 with 130 calls gives 0. It is null when no
    /// limit is set.
    /// </summary>
    public int? Verbleibend => Grenze is { } g ? Math.Max(0, g - Aufrufe) : null;
    /// <summary>
    /// This is always false without a limit.
    /// </summary>
    public bool Erschoepft => Grenze is { } g && Aufrufe >= g;

    public List<DienstAufrufe> JeDienst { get; set; } = new();
}

public sealed class DienstAufrufe
{
    public DienstArt Dienst { get; set; }
    public int Aufrufe { get; set; }
}

/// <summary>
/// Verdichtet Aufruf-Zählsätze zu den drei Fenstern. Die Sitzung beginnt mit dem frühesten
/// Aufruf nach dem Sitzungsschnitt und dauert 5 Stunden. Ein gesetzter Zählreset wirkt auf
/// Sitzung und Woche.
/// </summary>
public static class DiensteNutzungRechner
{
    /// <param name="eintraege">Zählsätze, eine Antwort kann mehrere Dienste nutzen.</param>
    /// <param name="grenze">Richtsatz der Aufrufe in der Sitzung — null = ohne Grenze.</param>
    /// <param name="resetUtc">Letzter vom Adminportal gesetzter Zählreset.</param>
    public static DiensteNutzungFenster Baue(
        IReadOnlyCollection<Eintrag> eintraege,
        DateTime jetztUtc,
        int? grenze,
        DateTime? resetUtc = null)
    {
        // A null list throws. An empty list gives zero counts in all three windows.
        ArgumentNullException.ThrowIfNull(eintraege);
        var sitzungsSchnitt = BribeRio.SharedModels.Nutzung.NutzungsFensterGrenzen.SitzungsSchnittUtc(jetztUtc, resetUtc);
        var wochenbeginn = BribeRio.SharedModels.Nutzung.NutzungsFensterGrenzen.WochenbeginnUtc(jetztUtc);
        var wirksamerWochenBeginn = BribeRio.SharedModels.Nutzung.NutzungsFensterGrenzen.WirksamerWochenbeginnUtc(jetztUtc, resetUtc);
        var monatsbeginn = BribeRio.SharedModels.Nutzung.NutzungsFensterGrenzen.MonatsbeginnUtc(jetztUtc);

        // Calls exactly at the cut count. There is no upper bound, so entries after jetztUtc count
        // too.
        var sitzung = eintraege.Where(e => e.ErzeugtUtc >= sitzungsSchnitt).ToList();
        // With no calls, the session starts now. Otherwise it starts at the earliest call: 09:12
        // resets at 14:12.
        var sitzungsBeginn = sitzung.Count > 0 ? sitzung.Min(e => e.ErzeugtUtc) : jetztUtc;

        return new DiensteNutzungFenster
        {
            ErzeugtAmUtc = jetztUtc,
            Sitzung = BaueFenster(sitzung, sitzungsBeginn, sitzungsBeginn.AddHours(5), grenze),
            Woche = BaueFenster(eintraege.Where(e => e.ErzeugtUtc >= wirksamerWochenBeginn).ToList(), wochenbeginn, wochenbeginn.AddDays(7), null),
            Monat = BaueFenster(eintraege.Where(e => e.ErzeugtUtc >= monatsbeginn).ToList(), monatsbeginn, monatsbeginn.AddMonths(1), null)
        };
    }

    private static DiensteFenster BaueFenster(
        List<Eintrag> teil,
        DateTime beginnUtc,
        DateTime zuruecksetzungUtc,
        int? grenze)
    {
        // Aufrufe counts entries, not distinct services. JeDienst is sorted by count, and ties
        // keep the order of first appearance.
        return new DiensteFenster
        {
            BeginnUtc = beginnUtc,
            ZuruecksetzungUtc = zuruecksetzungUtc,
            Aufrufe = teil.Count,
            Grenze = grenze,
            JeDienst = teil
                .GroupBy(e => e.Dienst)
                .Select(g => new DienstAufrufe { Dienst = g.Key, Aufrufe = g.Count() })
                .OrderByDescending(d => d.Aufrufe)
                .ToList()
        };
    }

    /// <summary>Ein Zählsatz — immer UTC.</summary>
    public readonly record struct Eintrag(DateTime ErzeugtUtc, DienstArt Dienst);
}
