namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Inventur-Lage eines Lagerplatzes (Roadmap 2.8): was die Übersichten mit dem
/// Zählstand anfangen.
/// </summary>
/// <param name="LagerortId">Der Lagerplatz.</param>
/// <param name="Lage">Die Lage (<see cref="LagerplatzInventurLage"/>).</param>
/// <param name="Laufende">Der laufende Zählkopf, falls einer läuft.</param>
/// <param name="LetzteAbgeschlossene">Der zuletzt abgeschlossene Zählkopf.</param>
/// <param name="ZuletztGezaehltAm">Wann der Platz zuletzt gezählt wurde.</param>
/// <param name="NaechsterTermin">Die nächste geplante Zählung (Plan + Feiertage).</param>
/// <param name="TageUeberfaellig">Wie weit die Zählung über ist.</param>
public sealed record LagerplatzInventurStand(
    int LagerortId,
    LagerplatzInventurLage Lage,
    LagerplatzInventur? Laufende,
    LagerplatzInventur? LetzteAbgeschlossene,
    DateTime? ZuletztGezaehltAm,
    DateTime? NaechsterTermin,
    int TageUeberfaellig)
{
    /// <summary>
    /// Zählt die Zählköpfe je Lagerplatz und bewertet jeden gegen <paramref name="heute"/>.
    /// Ein Platz ohne Kopf bewertet sich aus dem Plan und dem Rundgangs-Feld
    /// (LagerOrt.LetzteInventur).
    /// </summary>
    public static Dictionary<int, LagerplatzInventurStand> JeLagerort(
        IEnumerable<LagerOrt> lagerorte,
        IEnumerable<LagerplatzInventur> koepfe,
        DateTime heute)
    {
        // Null heads and null entries are dropped. Heads for places missing from lagerorte are
        // grouped but never read.
        var nachOrt = (koepfe ?? [])
            .OfType<LagerplatzInventur>()
            .GroupBy(k => k.LagerortId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var staende = new Dictionary<int, LagerplatzInventurStand>();
        // A duplicate place Id overwrites the earlier stand instead of throwing.
        foreach (var ort in (lagerorte ?? []).OfType<LagerOrt>())
        {
            var liste = nachOrt.TryGetValue(ort.Id, out var k) ? k : [];
            // Cutting off the time makes the due check and the overdue days count whole days.
            staende[ort.Id] = Bewerte(ort, liste, heute.Date);
        }
        return staende;
    }

    /// <summary>
    /// Prüft, ob der Zählstand eines Lagerplatzes zum Lage-Filter passt. "" lässt
    /// alles durch, ein Wert außerhalb des Enums ebenfalls.
    /// </summary>
    public static bool Passt(LagerplatzInventurStand? stand, string? kategorie)
    {
        if (string.IsNullOrWhiteSpace(kategorie))
            return true;
        // TryParse also accepts numeric text such as "7", and IsDefined turns such undefined
        // values into a pass as well.
        if (!Enum.TryParse<LagerplatzInventurLage>(kategorie, out var lage)
            || !Enum.IsDefined(typeof(LagerplatzInventurLage), lage))
            return true; // unbekannte Lage filtert an keinem Lagerplatz

        // Under an active filter, a place without a stand never passes.
        return stand?.Lage == lage;
    }

    /// <summary>
    /// Der Lage-Filter für einen Lagerplatzbaum, gespeist aus den geladenen Ständen.
    /// </summary>
    public static Func<LagerOrt, string, bool>? KategorieFilter(
        IReadOnlyDictionary<int, LagerplatzInventurStand>? staende)
    {
        if (staende is null)
            return null;

        // The closure holds this exact dictionary, and MitKopf returns a new one, so the filter
        // has to be built again afterwards.
        return (ort, kategorie) => Passt(
            ort is not null && staende.TryGetValue(ort.Id, out var s) ? s : null,
            kategorie);
    }

    /// <summary>
    /// Die Stände mit dem neuen Zählkopf frisch bewertet. Gehört der Kopf nicht zum
    /// Lagerplatz, kommen die Stände unverändert zurück.
    /// </summary>
    public static IReadOnlyDictionary<int, LagerplatzInventurStand>? MitKopf(
        IReadOnlyDictionary<int, LagerplatzInventurStand>? staende,
        LagerOrt? ort,
        LagerplatzInventur? kopf,
        DateTime heute)
    {
        if (staende is null)
            return null;
        if (ort is null || kopf is null || kopf.LagerortId != ort.Id)
            return staende;

        // Die gleiche Grundlage wie nach dem Laden, nur mit dem frischen Kopf.
        staende.TryGetValue(ort.Id, out var stand);
        // Only the two heads kept in the stand survive here, so the fresh head replaces its stale
        // copy by Id; otherwise a head that was just closed would still count as running.
        var koepfe = new[] { stand?.Laufende, stand?.LetzteAbgeschlossene }
            .OfType<LagerplatzInventur>()
            .Where(k => k.Id != kopf.Id)
            .Append(kopf)
            .ToList();

        // Copied so that holders of the old dictionary keep their stands.
        var neu = staende.ToDictionary(e => e.Key, e => e.Value);
        neu[ort.Id] = Bewerte(ort, koepfe, heute.Date);
        return neu;
    }

    private static LagerplatzInventurStand Bewerte(
        LagerOrt ort,
        List<LagerplatzInventur> koepfe,
        DateTime stichtag)
    {
        // If several heads are unfinished, the one with the highest Id counts as running.
        var laufende = koepfe
            .Where(k => !InventurStatusMaschine.IstEndzustand(k.Status))
            .OrderByDescending(k => k.Id)
            .FirstOrDefault();
        var letzte = koepfe
            .Where(k => k.Status == BribeRio.SharedModels.Enums.InventurStatus.Abgeschlossen)
            .OrderByDescending(Abschlusszeit)
            .ThenByDescending(k => k.Id)
            .FirstOrDefault();

        // Wann der Platz zuletzt gezählt wurde: aus dem zuletzt abgeschlossenen Kopf.
        var zuletzt = letzte is null ? (DateTime?)null : Abschlusszeit(letzte);

        // Das Rundgangs-Feld gilt, wenn es an einem späteren Tag liegt als der Kopf.
        if (ort.LetzteInventur is { } feld && (zuletzt is null || feld.Date > zuletzt.Value.Date))
        {
            // Only a strictly later day wins, and on the same day the head stays.
            // LetzteAbgeschlossene is cleared so that it does not claim a date taken from the
            // field.
            zuletzt = feld;
            letzte = null;
        }

        var termin = LagerplatzInventurPlan.Termin(ort, stichtag);

        // Running outranks due, so an overdue place with an open count shows as running, and a due
        // place shows as due even if it was counted before.
        var lage = laufende is not null
            ? LagerplatzInventurLage.Laeuft
            : termin is { } datum && datum <= stichtag
                ? LagerplatzInventurLage.Faellig
                : zuletzt is not null
                    ? LagerplatzInventurLage.Gezaehlt
                    : LagerplatzInventurLage.NieGezaehlt;

        // Termin is never null when the state is Faellig. Example: due on the 3rd with stichtag on
        // the 10th gives 7 days; due today gives Faellig with 0 days.
        return new LagerplatzInventurStand(
            ort.Id,
            lage,
            laufende,
            letzte,
            zuletzt,
            termin,
            TageUeberfaellig: lage == LagerplatzInventurLage.Faellig
                ? (stichtag - termin!.Value).Days
                : 0);
    }

    /// <summary>Die Uhrzeit, zu der der Zählkopf als Letztes angefasst wurde.</summary>
    private static DateTime Abschlusszeit(LagerplatzInventur kopf) =>
        kopf.AbgeschlossenAm ?? kopf.ZurPruefungAm ?? kopf.GestartetAm;
}

/// <summary>
/// Die Zählung über die geladenen Stände: was eine Übersicht zeigt.
/// </summary>
public sealed record LagerplatzInventurZaehlung(
    int Alle,
    int Laeuft,
    int Faellig,
    int NieGezaehlt,
    int Gezaehlt)
{
    public static LagerplatzInventurZaehlung Leer { get; } = new(0, 0, 0, 0, 0);

    /// <summary>Die Zählung über die Stände der geladenen Lagerplätze.</summary>
    public static LagerplatzInventurZaehlung Aus(IEnumerable<LagerplatzInventurStand> staende)
    {
        var liste = (staende ?? []).OfType<LagerplatzInventurStand>().ToList();
        return new LagerplatzInventurZaehlung(
            liste.Count,
            liste.Count(s => s.Lage == LagerplatzInventurLage.Laeuft),
            liste.Count(s => s.Lage == LagerplatzInventurLage.Faellig),
            liste.Count(s => s.Lage == LagerplatzInventurLage.NieGezaehlt),
            liste.Count(s => s.Lage == LagerplatzInventurLage.Gezaehlt));
    }
}
