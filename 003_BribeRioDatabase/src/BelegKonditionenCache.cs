using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;

namespace BribeRio.Database;

/// <summary>
/// Hält die für die speichernden Einstiege benötigten Beleg-Konditionen bereit.
/// </summary>
/// <remarks>
/// Die Sätze gelten nur für die Firmen-Bindung, für die sie geladen wurden; ein Wechsel der Firma verwirft alle
/// Sätze. Ein veralteter Ladevorgang überschreibt keinen neueren Stand derselben Belegart.
/// </remarks>
public static class BelegKonditionenCache
{
    private static readonly object _sync = new();
    /// <summary>
    /// Shared result for every miss. It is handed out only as IReadOnlyList.
    /// </summary>
    private static readonly List<BelegKonditionsBaustein> Leer = [];
    private static readonly Dictionary<int, List<BelegKonditionsBaustein>> _jeBelegart = [];
    /// <summary>
    /// Latest request number per document type. A load stores its result only if its number is
    /// still the latest here, so an older load that finishes late never overwrites a newer one.
    /// </summary>
    private static readonly Dictionary<int, long> _anforderungen = [];
    /// <summary>
    /// The key includes the generation, so a run left over from an earlier company binding does not
    /// block a run for the current one.
    /// </summary>
    private static readonly HashSet<(long Generation, int Belegart)> _hintergrundLaeufe = [];
    private static int _firmaId;
    /// <summary>
    /// Incremented on every company switch and every invalidation. Loads compare it to discard
    /// results that belong to an earlier binding.
    /// </summary>
    private static long _generation;
    private static long _naechsteAnforderung;

    /// <summary>
    /// Gibt den aktuell in die Firmen-Bindung geladenen Konditionssatz zurück.
    /// </summary>
    public static IReadOnlyList<BelegKonditionsBaustein> Aktuell(DokumentArt art)
    {
        lock (_sync)
        {
            return _jeBelegart.TryGetValue((int)art, out var bloecke) ? bloecke : Leer;
        }
    }

    /// <summary>
    /// Gibt den aktuell geladenen Satz nur zurück, wenn der Aufrufkontext seine Firmen-ID bestätigt.
    /// </summary>
    /// <param name="art">Belegart.</param>
    /// <param name="firmaId">Erwartete aktive Firmen-ID; eine ungültige Bindung liefert keine Konditionen.</param>
    public static IReadOnlyList<BelegKonditionsBaustein> Aktuell(DokumentArt art, int firmaId)
    {
        lock (_sync)
        {
            // A firmaId of zero or less never matches. This also covers the zero left behind by
            // Invalidieren.
            return firmaId > 0 && _firmaId == firmaId && _jeBelegart.TryGetValue((int)art, out var bloecke)
                ? bloecke
                : Leer;
        }
    }

    /// <summary>
    /// Gibt die aktuell gebundene Firma des geladenen Satzes zurück.
    /// </summary>
    public static int GeladeneFirmaId
    {
        get
        {
            lock (_sync)
            {
                return _firmaId;
            }
        }
    }

    /// <summary>
    /// Gibt an, ob für die aktuelle Firmen-Bindung ein Konditionssatz vorhanden ist.
    /// </summary>
    public static bool IstGeladen(DokumentArt art)
    {
        lock (_sync)
        {
            return _jeBelegart.ContainsKey((int)art);
        }
    }

    /// <summary>
    /// Verwirft alle geladenen Sätze und die Firmen-Bindung.
    /// </summary>
    public static void Invalidieren()
    {
        lock (_sync)
        {
            _jeBelegart.Clear();
            _anforderungen.Clear();
            _firmaId = 0;
            // Raising the generation makes every pending load drop its result.
            _generation++;
        }
    }

    /// <summary>
    /// Lädt die Bausteine einer Belegart für die gerade aktive Firma.
    /// </summary>
    public static Task LadeAsync(IBelegKonditionenRepository repository, int firmaId, DokumentArt art)
    {
        // An unusable repository or company clears the whole cache instead of keeping the previous
        // company's sets.
        if (repository == null || firmaId <= 0)
        {
            Invalidieren();
            return Task.CompletedTask;
        }

        var (generation, anforderung) = Beginne(firmaId, art);
        return LadeStandAsync(repository, firmaId, art, generation, anforderung);
    }

    private static (long Generation, long Anforderung) Beginne(int firmaId, DokumentArt art)
    {
        lock (_sync)
        {
            // Switching company drops all types and all pending request numbers.
            if (_firmaId != firmaId)
            {
                _jeBelegart.Clear();
                _anforderungen.Clear();
                _firmaId = firmaId;
                _generation++;
            }
            // Numbers are global across all types and never reused. For example, type A gets 5, B
            // gets 6, then A gets 7, and a load for A that finishes with 5 is discarded.
            var anforderung = ++_naechsteAnforderung;
            _anforderungen[(int)art] = anforderung;
            return (_generation, anforderung);
        }
    }

    private static bool IstAktuell(int firmaId, DokumentArt art, long generation, long anforderung)
    {
        return _firmaId == firmaId && _generation == generation
            && _anforderungen.TryGetValue((int)art, out var aktuell) && aktuell == anforderung;
    }

    private static async Task LadeStandAsync(IBelegKonditionenRepository repository, int firmaId, DokumentArt art,
        long generation, long anforderung)
    {
        try
        {
            var bloecke = await repository.LadeAktiveAsync(art).ConfigureAwait(false);
            lock (_sync)
            {
                // Checked under the lock after the await. A switch or a newer load during the
                // query wins.
                if (!IstAktuell(firmaId, art, generation, anforderung)) return;
                _jeBelegart[(int)art] = bloecke ?? [];
            }
        }
        catch (Exception)
        {
            // A failed load stores nothing, so IstGeladen keeps reporting the previous state for
            // this type, and the error is passed on to the caller.
            throw;
        }
    }

    /// <summary>
    /// Lädt die Bausteine im Hintergrund, ohne den ersten Dokumentdruck auf die Netzlatenz zu warten.
    /// </summary>
    /// <remarks>
    /// Der Ladevorgang läuft auf dem Threadpool; je Firmen-Bindung und Belegart läuft höchstens ein Hintergrundladen.
    /// </remarks>
    public static void LadeImHintergrund(IBelegKonditionenRepository repository, int firmaId, DokumentArt art)
    {
        if (repository == null || firmaId <= 0)
        {
            return;
        }
        (long Generation, long Anforderung) stand;
        lock (_sync)
        {
            // Only a run for the same company and generation is skipped. A different company goes
            // through Beginne and gets a new generation.
            if (_firmaId == firmaId && _hintergrundLaeufe.Contains((_generation, (int)art)))
            {
                return;
            }
            // Beginne takes _sync again. Monitor locks are reentrant on the same thread.
            stand = Beginne(firmaId, art);
            _hintergrundLaeufe.Add((stand.Generation, (int)art));
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await LadeStandAsync(repository, firmaId, art, stand.Generation, stand.Anforderung).ConfigureAwait(false);
            }
            finally
            {
                lock (_sync)
                {
                    // Removed even when the load failed or was discarded, so later background
                    // loads in this generation are not blocked.
                    _hintergrundLaeufe.Remove((stand.Generation, (int)art));
                }
            }
        });
    }

    /// <summary>
    /// Übernimmt die aktiven Bausteine eines soeben gespeicherten Konditionssatzes.
    /// </summary>
    /// <param name="bloecke">soeben gespeicherter Konditionssatz.</param>
    /// <param name="firmaId">Firmen-ID aus demselben aktiven Schreibkontext wie <paramref name="art"/> und
    /// <paramref name="bloecke"/>.</param>
    /// <param name="art">Belegart.</param>
    public static void Uebernimm(IEnumerable<BelegKonditionsBaustein>? bloecke, int firmaId, DokumentArt art)
    {
        // A null set leaves the cache unchanged. An empty set is stored as empty.
        if (bloecke == null || firmaId <= 0) return;
        var liste = new List<BelegKonditionsBaustein>();
        foreach (var baustein in bloecke)
        {
            if (baustein != null && baustein.Aktiv)
            {
                liste.Add(baustein);
            }
        }

        lock (_sync)
        {
            if (_firmaId != firmaId)
            {
                _jeBelegart.Clear();
                _anforderungen.Clear();
                _firmaId = firmaId;
                _generation++;
            }
            // A fresh request number makes any load already running for this type discard its
            // result, so it cannot replace the set just saved.
            _anforderungen[(int)art] = ++_naechsteAnforderung;
            _jeBelegart[(int)art] = liste;
        }
    }
}
