/*
 * Records what a user did with a due automation period, as run entries in the repository.
 * ErledigeAsync and UeberspringeAsync both go through SchreibeLaufAsync, differing only in status
 * and linked ids, while UeberspringeAlleAsync marks every open period as skipped at once. Each
 * path writes runs with TryAddLaufAsync, where a false result means a run for that period key
 * already exists. It then recomputes NaechsteFaelligkeit from the set of known period keys and
 * saves the automation.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Outcome of a single action; VorhandenerLauf is only filled on the BereitsErledigt path and can
/// still be null if no run with the period key is found.
/// </summary>
public sealed class AutomatisierungAktionErgebnis
{
    public AutomatisierungAktionErgebnisTyp Typ { get; init; }
    public DokumentAutomatisierungLauf? VorhandenerLauf { get; init; }
}

public static class AutomatisierungAktionen
{
    /// <summary>
    /// Marks the period as done and may link the document or order that was created for it.
    /// </summary>
    public static Task<AutomatisierungAktionErgebnis> ErledigeAsync(
        IDokumentAutomatisierungRepository repo,
        FaelligeAutomatisierungPeriode faellig, int? dokumentId, int? bestellungId,
        string benutzer, DateTime heute)
        => SchreibeLaufAsync(repo, faellig, AutomatisierungLaufStatus.Erledigt, dokumentId, bestellungId, benutzer, heute);

    /// <summary>
    /// Skipping never links a document or order, so both ids are passed as null.
    /// </summary>
    public static Task<AutomatisierungAktionErgebnis> UeberspringeAsync(
        IDokumentAutomatisierungRepository repo,
        FaelligeAutomatisierungPeriode faellig, string benutzer, DateTime heute)
        => SchreibeLaufAsync(repo, faellig, AutomatisierungLaufStatus.Uebersprungen, null, null, benutzer, heute);

    /// <summary>
    /// Returns the number of runs actually inserted, which can be lower than the number of open
    /// periods; progress counts every processed period, including rejected ones.
    /// </summary>
    public static async Task<int> UeberspringeAlleAsync(
        IDokumentAutomatisierungRepository repo, DokumentAutomatisierung a,
        string benutzer, DateTime heute, IProgress<int>? fortschritt = null)
    {
        var laeufe = await repo.GetLaeufeAsync(a.Id);
        // This key set drives both the open-period lookup and the later due-date calculation.
        var keys = new HashSet<string>(laeufe.Select(l => l.PeriodenSchluessel));
        var offen = AutomatisierungZeitplanRechner.OffenePerioden(a, keys, heute);
        // With nothing open, the method writes nothing and leaves NaechsteFaelligkeit and the
        // stored automation untouched.
        if (offen.Count == 0) return 0;

        int geschrieben = 0, bearbeitet = 0;
        foreach (var t in offen)
        {
            var lauf = new DokumentAutomatisierungLauf
            {
                AutomatisierungId = a.Id, FirmaId = a.FirmaId,
                PeriodenSchluessel = AutomatisierungZeitplanRechner.PeriodenSchluessel(a.IntervallEnum, t),
                FaelligAm = t, StatusEnum = AutomatisierungLaufStatus.Uebersprungen,
                ErledigtVon = benutzer, ErledigtAm = DateTime.UtcNow
            };
            if (await repo.TryAddLaufAsync(lauf)) geschrieben++;   // idempotent
            // The key is added even when the insert was refused, because a run for that period
            // exists either way.
            keys.Add(lauf.PeriodenSchluessel);
            fortschritt?.Report(++bearbeitet);
        }

        // Because the set now holds every skipped key, these periods no longer count as open when
        // the next due date is derived.
        a.NaechsteFaelligkeit = AutomatisierungZeitplanRechner.FaelligkeitNachAktion(a, keys, heute);
        await repo.UpdateAutomatisierungAsync(a);
        return geschrieben;
    }

    /// <summary>
    /// The order of steps matters: the run for this period is inserted first, then older gaps are
    /// filled, and only then is the next due date recomputed.
    /// </summary>
    private static async Task<AutomatisierungAktionErgebnis> SchreibeLaufAsync(
        IDokumentAutomatisierungRepository repo, FaelligeAutomatisierungPeriode faellig,
        AutomatisierungLaufStatus status, int? dokumentId, int? bestellungId,
        string benutzer, DateTime heute)
    {
        var a = faellig.Automatisierung;
        var lauf = new DokumentAutomatisierungLauf
        {
            AutomatisierungId = a.Id, FirmaId = a.FirmaId,
            PeriodenSchluessel = faellig.PeriodenSchluessel,
            FaelligAm = faellig.FaelligAm, StatusEnum = status,
            DokumentId = dokumentId, BestellungId = bestellungId,
            ErledigtVon = benutzer, ErledigtAm = DateTime.UtcNow
        };
        // On a conflict the method returns early, so no gaps are filled and NaechsteFaelligkeit is
        // not changed.
        if (!await repo.TryAddLaufAsync(lauf)) // bereits erledigt/übersprungen
        {
            var alle = await repo.GetLaeufeAsync(a.Id);
            return new AutomatisierungAktionErgebnis
            {
                Typ = AutomatisierungAktionErgebnisTyp.BereitsErledigt,
                VorhandenerLauf = alle.FirstOrDefault(l => l.PeriodenSchluessel == faellig.PeriodenSchluessel)
            };
        }

        // Erledigte/übersprungene Perioden als aufgelöst markieren — man wird nicht
        // zweimal gefragt; überfällige ältere Perioden (nur Jahresabschluss) bleiben offen.
        var laeufe = await repo.GetLaeufeAsync(a.Id);
        // Runs are re-read after the insert, so the new key is already in the set.
        var keys = new HashSet<string>(laeufe.Select(l => l.PeriodenSchluessel));
        // Only periods strictly before this one are filled; for example, with open monthly periods
        // Jan and Feb and Mar being handled, Jan and Feb are stored as skipped. ToList fixes the
        // list before any inserts happen.
        if (a.TypEnum != AutomatisierungTyp.Jahresabschluss)
            foreach (var t in AutomatisierungZeitplanRechner.OffenePerioden(a, keys, heute).Where(t => t < faellig.FaelligAm).ToList())
            {
                var zusatz = new DokumentAutomatisierungLauf
                {
                    AutomatisierungId = a.Id, FirmaId = a.FirmaId,
                    PeriodenSchluessel = AutomatisierungZeitplanRechner.PeriodenSchluessel(a.IntervallEnum, t),
                    FaelligAm = t, StatusEnum = AutomatisierungLaufStatus.Uebersprungen,
                    ErledigtVon = benutzer, ErledigtAm = DateTime.UtcNow
                };
                // A key is added only when its insert succeeded.
                if (await repo.TryAddLaufAsync(zusatz)) keys.Add(zusatz.PeriodenSchluessel);
            }

        a.NaechsteFaelligkeit = AutomatisierungZeitplanRechner.FaelligkeitNachAktion(a, keys, heute);
        await repo.UpdateAutomatisierungAsync(a);
        return new AutomatisierungAktionErgebnis { Typ = AutomatisierungAktionErgebnisTyp.Erfolg };
    }
}
