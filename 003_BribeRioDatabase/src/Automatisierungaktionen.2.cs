namespace BribeRio.Database;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using BribeRio.SharedModels;

/// <summary>
/// Result of writing one run; VorhandenerLauf is set only when the period already had a run and is
/// then the stored one, which may still be null if it is no longer in the reloaded list.
/// </summary>
public sealed class AutomatisierungAktionErgebnis
{
    public AutomatisierungAktionErgebnisTyp Typ { get; init; }

    public DokumentAutomatisierungLauf? VorhandenerLauf { get; init; }
}

/// <summary>
/// Erledigen und Überspringen als ein Weg, eine fällige Aktion in einem Lauf festzuhalten.
///
/// Ein Lauf ist immer nur je Schlüssel und Zeitplan vorhanden. Noch nicht vermerkte Perioden vor
/// dem aktuell fälligen Zeitpunkt werden im selben Schritt als übersprungen festgehalten. Danach
/// wird die nächste Fälligkeit neu berechnet und gespeichert.
/// </summary>
public static class AutomatisierungAktionen
{
    /// <summary>
    /// Records the due period as done, optionally linked to the created document or order.
    /// </summary>
    public static Task<AutomatisierungAktionErgebnis> ErledigeAsync(
        IDokumentAutomatisierungRepository repo,
        FaelligeAutomatisierungPeriode faellig,
        int? dokumentId,
        int? bestellungId,
        string benutzer,
        DateTime heute)
        => SchreibeLaufAsync(
            repo,
            faellig,
            AutomatisierungLaufStatus.Erledigt,
            dokumentId,
            bestellungId,
            benutzer,
            heute);

    /// <summary>
    /// Records the due period as skipped without any document or order link.
    /// </summary>
    public static Task<AutomatisierungAktionErgebnis> UeberspringeAsync(
        IDokumentAutomatisierungRepository repo,
        FaelligeAutomatisierungPeriode faellig,
        string benutzer,
        DateTime heute)
        => SchreibeLaufAsync(repo, faellig, AutomatisierungLaufStatus.Uebersprungen, null, null, benutzer, heute);

    /// <summary>
    /// Überspringt alle noch offenen Perioden auf einmal: Jede offene Periode bekommt einen
    /// Übersprung-Lauf, danach wird die nächste Fälligkeit neu berechnet. Liefert die Zahl der
    /// neu geschriebenen Läufe (0, wenn es keine offenen Perioden gab); bereits vermerkte Läufe
    /// bleiben erhalten. Fortschritt je verarbeiteter Periode über <paramref name="fortschritt"/>.
    /// </summary>
    public static async Task<int> UeberspringeAlleAsync(
        IDokumentAutomatisierungRepository repo,
        DokumentAutomatisierung a,
        string benutzer,
        DateTime heute,
        IProgress<int>? fortschritt = null)
    {
        var vorhandene = await repo.GetLaeufeAsync(a.Id);
        // Period keys already recorded; every key added during the loop counts as recorded for the
        // next due date.
        var keys = new HashSet<string>(vorhandene.Select(l => l.PeriodenSchluessel));
        var offene = AutomatisierungZeitplanRechner.OffenePerioden(a, keys, heute);
        if (offene.Count == 0) return 0;
        int geschrieben = 0;
        int bearbeitet = 0;
        foreach (var zeit in offene)
        {
            var lauf = new DokumentAutomatisierungLauf
            {
                AutomatisierungId = a.Id,
                FirmaId = a.FirmaId,
                PeriodenSchluessel = AutomatisierungZeitplanRechner.PeriodenSchluessel(a.IntervallEnum, zeit),
                FaelligAm = zeit,
                StatusEnum = AutomatisierungLaufStatus.Uebersprungen,
                ErledigtVon = benutzer,
                ErledigtAm = DateTime.UtcNow
            };
            // A false result means the period was already present; it is not counted but its key
            // is still recorded.
            if (await repo.TryAddLaufAsync(lauf)) geschrieben++;
            keys.Add(lauf.PeriodenSchluessel);
            fortschritt?.Report(++bearbeitet);
        }
        // Nächste Fälligkeit neu berechnen und speichern.
        a.NaechsteFaelligkeit = AutomatisierungZeitplanRechner.FaelligkeitNachAktion(a, keys, heute);
        await repo.UpdateAutomatisierungAsync(a);
        return geschrieben;
    }

    /// <summary>
    /// Shared by done and skip: inserts the run, backfills skipped periods before it, then moves
    /// the next due date.
    /// </summary>
    private static async Task<AutomatisierungAktionErgebnis> SchreibeLaufAsync(
        IDokumentAutomatisierungRepository repo,
        FaelligeAutomatisierungPeriode faellig,
        AutomatisierungLaufStatus status,
        int? dokumentId,
        int? bestellungId,
        string benutzer,
        DateTime heute)
    {
        var a = faellig.Automatisierung;
        var lauf = new DokumentAutomatisierungLauf
        {
            AutomatisierungId = a.Id,
            FirmaId = a.FirmaId,
            PeriodenSchluessel = faellig.PeriodenSchluessel,
            FaelligAm = faellig.FaelligAm,
            StatusEnum = status,
            DokumentId = dokumentId,
            BestellungId = bestellungId,
            ErledigtVon = benutzer,
            ErledigtAm = DateTime.UtcNow
        };

        // Schon vorhanden: der Lauf steht bereits fest und wird nicht angetastet.
        if (!await repo.TryAddLaufAsync(lauf))
        {
            // Reloaded to return the run that already occupies this period key instead of
            // overwriting it.
            var vorhandene = await repo.GetLaeufeAsync(a.Id);
            return new AutomatisierungAktionErgebnis
            {
                Typ = AutomatisierungAktionErgebnisTyp.BereitsErledigt,
                VorhandenerLauf = vorhandene.FirstOrDefault(l => l.PeriodenSchluessel == faellig.PeriodenSchluessel)
            };
        }
        // Reloaded after the insert so the key set includes the new run and any written
        // concurrently.
        var neu = await repo.GetLaeufeAsync(a.Id);
        var schluessel = new HashSet<string>(
            neu.Select(l => l.PeriodenSchluessel));

        // Vor dem fälligen Zeitpunkt noch nicht vermerkte Perioden werden als übersprungen vermerkt.
        if (a.TypEnum != AutomatisierungTyp.Manuell)
        {
            var vorFaellig = AutomatisierungZeitplanRechner.OffenePerioden(a, schluessel, heute)
                .Where(t => t < faellig.FaelligAm)
                .ToList();
            foreach (var zeit in vorFaellig)
            {
                var nachholung = new DokumentAutomatisierungLauf
                {
                    AutomatisierungId = a.Id,
                    FirmaId = a.FirmaId,
                    PeriodenSchluessel = AutomatisierungZeitplanRechner.PeriodenSchluessel(a.IntervallEnum, zeit),
                    FaelligAm = zeit,
                    StatusEnum = AutomatisierungLaufStatus.Uebersprungen,
                    ErledigtVon = benutzer,
                    ErledigtAm = DateTime.UtcNow
                };
                // Key is added only on success; a failed insert means another writer already holds
                // that period.
                if (await repo.TryAddLaufAsync(nachholung))
                    schluessel.Add(nachholung.PeriodenSchluessel);
            }
        }

        a.NaechsteFaelligkeit = AutomatisierungZeitplanRechner.FaelligkeitNachAktion(a, schluessel, heute);
        await repo.UpdateAutomatisierungAsync(a);
        return new AutomatisierungAktionErgebnis { Typ = AutomatisierungAktionErgebnisTyp.Erfolg };
    }
}
