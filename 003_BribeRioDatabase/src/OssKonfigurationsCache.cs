using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database;

/// <summary>
/// Haelt den Stand der OSS-Konfiguration einer Firma als Kopie im Speicher.
///
/// <see cref="LadeAsync"/> laedt den Stand asynchron ueber
/// <see cref="IOssKonfigurationRepository.LadeStandAsync"/>; ab da arbeiten alle Lesezugriffe
/// gegen den Arbeitsspeicher. Ein neuer Stand wird ueber
/// <see cref="Uebernimm"/> uebernommen und ersetzt die Kopie sofort.
/// </summary>
public static class OssKonfigurationsCache
{
    private static readonly object _sync = new object();
    private static readonly OssKonfigurationsStand Leer = new OssKonfigurationsStand();

    private static OssKonfigurationsStand _stand;
    private static int _firmaId;            // Firma, zu der der aktuelle Stand gehoert.
    private static long _generation;        // zaehlt jede Aenderung des Standes und jeden Ladevorgang
    private static int _zustandFirmaId;     // Firma, zu der Zustand/LetzterFehler gehoeren.
    private static OssKonfigurationsLadezustand _zustand = OssKonfigurationsLadezustand.NichtGeladen;
    private static string _letzterFehler;

    /// <summary>Aktuelle Kopie; nie null. Solange nichts geladen ist, gilt der leere Stand.</summary>
    public static OssKonfigurationsStand Aktuell
    {
        get { lock (_sync) { return _stand ?? Leer; } }
    }

    /// <summary>True, wenn ein Stand im Speicher liegt.</summary>
    public static bool IstGeladen
    {
        get { lock (_sync) { return _stand != null; } }
    }

    /// <summary>Firma, zu der der aktuell im Speicher liegende Stand gehoert.</summary>
    public static int GeladeneFirmaId
    {
        get { lock (_sync) { return _firmaId; } }
    }

    /// <summary>Fehler des letzten fehlgeschlagenen Ladevorgangs.</summary>
    public static string LetzterFehler
    {
        get { lock (_sync) { return _letzterFehler; } }
    }

    /// <summary>
    /// Liefert ausschliesslich den Stand der angefragten Firma.
    /// Ohne passenden Stand gibt es bewusst den leeren Stand statt des Standes einer anderen Firma.
    /// </summary>
    public static OssKonfigurationsStand AktuellFuer(int firmaId)
    {
        lock (_sync)
            return firmaId > 0 && _stand != null && _firmaId == firmaId ? _stand : Leer;
    }

    /// <summary>Ladezustand fuer die angefragte Firma; der Zustand einer anderen Firma gilt als nicht geladen.</summary>
    public static OssKonfigurationsLadezustand ZustandFuer(int firmaId)
    {
        lock (_sync)
        {
            if (firmaId <= 0) return OssKonfigurationsLadezustand.NichtGeladen;
            // A held copy of this firm reports Geladen even while _zustand is ErneutLaden, so
            // SichereGeladenAsync never starts a reload while a copy exists.
            if (_stand != null && _firmaId == firmaId) return OssKonfigurationsLadezustand.Geladen;
            // Load state keeps its own firm id because a load or failure for one firm can exist
            // while no copy, or another firm's copy, is held.
            return _zustandFirmaId == firmaId ? _zustand : OssKonfigurationsLadezustand.NichtGeladen;
        }
    }

    /// <summary>Entlaedt Kopie und Ladezustand; ein parallel noch laufender Erfolg wird per Generation ignoriert.</summary>
    public static void Invalidieren()
    {
        lock (_sync)
        {
            _generation++;
            _stand = null;
            _firmaId = 0;
            _zustandFirmaId = 0;
            _zustand = OssKonfigurationsLadezustand.NichtGeladen;
            _letzterFehler = null;
        }
    }

    /// <summary>
    /// Laedt die Konfiguration asynchron ueber das Repository.
    /// Ohne Repository oder gueltige Firma wird der Cache entladen.
    /// </summary>
    public static async System.Threading.Tasks.Task LadeAsync(IOssKonfigurationRepository repository, int firmaId)
    {
        // Unlike SichereGeladenAsync and LadeImHintergrund, invalid input here unloads the cache
        // rather than leaving it as it is.
        if (repository == null || firmaId <= 0) { Invalidieren(); return; }
        long generation = BeginneLaden(firmaId);
        await LadeMitGenerationAsync(repository, firmaId, generation).ConfigureAwait(false);
    }

    /// <summary>Beginnt einen neuen Ladevorgang; Rueckgaben frueherer Ladevorgaenge werden damit ignoriert.</summary>
    private static long BeginneLaden(int firmaId)
    {
        lock (_sync)
        {
            long generation = ++_generation;
            // Ein Stand derselben Firma bleibt waehrend des Ladens erhalten; ein fremder Firmenstand wird entfernt.
            if (_stand == null || _firmaId != firmaId)
            {
                _stand = null;
                _firmaId = 0;
            }
            _zustandFirmaId = firmaId;
            // ErneutLaden signals that a copy of the same firm stays readable while the load runs.
            _zustand = _stand != null ? OssKonfigurationsLadezustand.ErneutLaden : OssKonfigurationsLadezustand.Laedt;
            return generation;
        }
    }

    private static async System.Threading.Tasks.Task LadeMitGenerationAsync(IOssKonfigurationRepository repository, int firmaId, long meineGeneration)
    {
        try
        {
            OssKonfigurationsStand geladen = await repository.LadeStandAsync().ConfigureAwait(false);
            lock (_sync)
            {
                // A later BeginneLaden, Invalidieren or Uebernimm has raised the generation;
                // dropping this result keeps an older load from overwriting newer data or another
                // firm's state.
                if (_generation != meineGeneration) return;
                // A null result is stored as the shared empty stand, so the firm then counts as
                // loaded and SichereGeladenAsync does not fetch it again.
                _stand = geladen ?? Leer;
                _firmaId = firmaId;
                _zustandFirmaId = firmaId;
                _zustand = OssKonfigurationsLadezustand.Geladen;
                _letzterFehler = null;
            }
        }
        catch (System.Exception ex)
        {
            lock (_sync)
            {
                if (_generation != meineGeneration) return;
                _letzterFehler = ex.Message;
                _zustandFirmaId = firmaId;
                // A failed reload keeps the existing copy of the same firm readable and reports
                // ErneutLaden; only without such a copy does the state become Fehler.
                _zustand = _stand != null && _firmaId == firmaId
                    ? OssKonfigurationsLadezustand.ErneutLaden
                    : OssKonfigurationsLadezustand.Fehler;
            }
        }
    }

    /// <summary>
    /// Stellt sicher, dass der Stand der Firma geladen ist; ist er bereits geladen, geschieht nichts.
    /// </summary>
    public static async System.Threading.Tasks.Task SichereGeladenAsync(IOssKonfigurationRepository repository, int firmaId)
    {
        if (repository == null || firmaId <= 0)
            return;

        OssKonfigurationsLadezustand zustand = ZustandFuer(firmaId);
        // Laedt is not Geladen, so a call during a running load starts a new one and the first
        // load's result is dropped.
        if (zustand == OssKonfigurationsLadezustand.Geladen)
            return;

        await LadeAsync(repository, firmaId).ConfigureAwait(false);
    }

    /// <summary>
    /// Startet den Ladevorgang fire-and-forget ueber denselben Generation-Guard.
    /// </summary>
    public static void LadeImHintergrund(IOssKonfigurationRepository repository, int firmaId)
    {
        if (repository == null || firmaId <= 0)
            return;

        // The generation is taken before Task.Run, so the state is already Laedt when this method
        // returns and any later call supersedes this load.
        long generation = BeginneLaden(firmaId);
        _ = System.Threading.Tasks.Task.Run(() => LadeMitGenerationAsync(repository, firmaId, generation));
    }

    /// <summary>
    /// Macht den uebergebenen Stand zur Kopie der Firma; der alte Stand wird dadurch ersetzt
    /// und laufende Ladevorgaenge werden ignoriert.
    /// </summary>
    public static void Uebernimm(OssKonfigurationsStand stand, int firmaId)
    {
        if (stand == null || firmaId <= 0)
            return;

        lock (_sync)
        {
            // Raising the generation makes loads still running discard their results instead of
            // replacing this saved stand.
            _generation++;
            _stand = stand;
            _firmaId = firmaId;
            _zustandFirmaId = firmaId;
            _zustand = OssKonfigurationsLadezustand.Geladen;
            _letzterFehler = null;
        }
    }
}
