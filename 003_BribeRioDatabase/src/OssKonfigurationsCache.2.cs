using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database;

/// <summary>
/// Haelt den geladenen OSS-Stand fest, den der synchrone Beleg-, Umsatzsteuer- und Einstellungspfad
/// lesen kann, ohne einen zusaetzlichen Abruf zu fordern. Geladen wird er aus der
/// OSS-Konfigurationstabelle; bei jedem Fehler bleibt der Stand leer: <c>OssAktiv</c> ist dann
/// unwahr, die Belegerfassung tut nichts und der Anmeldepfad wird nie gestoert.
/// </summary>
public static class OssKonfigurationsCache
{
    /// <summary>
    /// One lock guards the state and the tenant id, so readers never see a state paired with the
    /// wrong FirmaId.
    /// </summary>
    private static readonly object _sync = new();

    private static readonly OssKonfigurationsStand Leer = new();

    private static OssKonfigurationsStand? _stand;

    private static int _firmaId;

    /// <summary>
    /// Raised by every load start, Invalidieren and Uebernimm, so a load that finishes later
    /// drops its result.
    /// </summary>
    private static long _generation;

    /// <summary>
    /// Firm of the running background load, 0 when none runs; changed only through Interlocked.
    /// </summary>
    private static int _ladenLaeuft;

    /// <summary>Aktueller Stand -- nie null, im Zweifelsfall "OSS ist aus".</summary>
    public static OssKonfigurationsStand Aktuell
    {
        // Falls back to the shared empty state, whose OssAktiv is false, so callers never have to
        // check for null.
        get { lock (_sync) { return _stand ?? Leer; } }
    }

    /// <summary>Wurde ein Stand erfolgreich geladen?</summary>
    public static bool IstGeladen
    {
        get { lock (_sync) { return _stand is not null; } }
    }

    /// <summary>Mandant, zu dem der geladene Stand gehoert. 0 solange nichts geladen ist.</summary>
    public static int GeladeneFirmaId
    {
        get { lock (_sync) { return _firmaId; } }
    }

    /// <summary>
    /// Setzt den Stand zurueck -- bei der Abmeldung, bevor der naechste Mandant anfaengt.
    /// </summary>
    public static void Invalidieren()
    {
        lock (_sync)
        {
            // The state and the tenant are cleared together under one lock.
            _generation++;
            _stand = null;
            _firmaId = 0;
        }
    }

    /// <summary>
    /// Laedt den Stand neu. Fehlt das Repository, ist die Firma ungueltig oder schlaegt das Laden
    /// fehl, wird der Stand verworfen und <see cref="Aktuell"/> bleibt leer.
    /// </summary>
    public static async Task LadeAsync(IOssKonfigurationRepository? repository, int firmaId)
    {
        // Invalid input also clears the previous tenant's state instead of leaving it in place.
        if (repository is null || firmaId <= 0)
        {
            Invalidieren();
            return;
        }

        long generation;
        lock (_sync) { generation = ++_generation; }
        try
        {
            var stand = await repository.LadeStandAsync().ConfigureAwait(false);
            // The await stays outside the lock; a later load, Invalidieren or Uebernimm has
            // raised the generation, and this late result is then dropped.
            lock (_sync)
            {
                if (_generation != generation) return;
                _stand = stand;
                _firmaId = firmaId;
            }
        }
        catch (Exception)
        {
            // Any load failure clears the state rather than keeping older data, unless newer
            // state has replaced it in the meantime.
            lock (_sync) { if (_generation == generation) Invalidieren(); }
        }
    }

    /// <summary>
    /// Laedt den Stand im Hintergrund, ohne die Mandantenanmeldung aufzuhalten. Laeuft bereits
    /// eine Ladung fuer dieselbe Firma, geschieht nichts.
    /// </summary>
    public static void LadeImHintergrund(IOssKonfigurationRepository? repository, int firmaId)
    {
        // Unlike LadeAsync, invalid input here returns without clearing the current state.
        if (repository is null || firmaId <= 0)
        {
            return;
        }

        /* Eine Ladung je Firma zur Zeit; weitere Aufrufe fuer dieselbe Firma werden uebergangen. */
        if (Interlocked.Exchange(ref _ladenLaeuft, firmaId) == firmaId)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await LadeAsync(repository, firmaId).ConfigureAwait(false);
            }
            finally
            {
                // Reset in finally so that a failed load does not block all later ones; a newer
                // background load for another firm keeps its mark.
                Interlocked.CompareExchange(ref _ladenLaeuft, 0, firmaId);
            }
        });
    }

    /// <summary>
    /// Haelt nach einem geglueckten Speichern fest, was die persistierte Tabelle zurueckgab --
    /// ohne einen weiteren Abruf.
    /// </summary>
    public static void Uebernimm(OssKonfigurationsStand? stand, int firmaId)
    {
        // A null state or invalid tenant is ignored and the current state is kept.
        if (stand is null || firmaId <= 0)
        {
            return;
        }

        lock (_sync)
        {
            _generation++;
            _stand = stand;
            _firmaId = firmaId;
        }
    }
}
