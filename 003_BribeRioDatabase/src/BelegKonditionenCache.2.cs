/*
 * Holds the active condition blocks of one firm per document kind in static memory shared by all
 * callers, guarded by a single lock. Loading or taking over blocks for a different firm first
 * clears every kind cached so far, so the cache never mixes firms. Readers get an empty list until
 * a kind is loaded.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public static class BelegKonditionenCache
    {
        static readonly object _sync = new object();
        static int _firmaId;
        static readonly List<BelegKonditionsBaustein> Leer = new List<BelegKonditionsBaustein>();
        static readonly Dictionary<int, List<BelegKonditionsBaustein>> _jeBelegart = new Dictionary<int, List<BelegKonditionsBaustein>>();

        /// <summary>
        /// Liefert die geladenen Konditionsbausteine der Belegart oder eine leere Liste.
        /// </summary>
        public static IReadOnlyList<BelegKonditionsBaustein> Aktuell(DokumentArt art)
        {
            lock (_sync)
            {
                // Returns the stored list instance itself, or the shared empty list.
                return _jeBelegart.TryGetValue((int)art, out var liste) ? liste : Leer;
            }
        }

        public static int GeladeneFirmaId
        {
            get { lock (_sync) return _firmaId; }
        }

        public static bool IstGeladen(DokumentArt art)
        {
            lock (_sync) return _jeBelegart.ContainsKey((int)art);
        }

        public static void Invalidieren()
        {
            lock (_sync) { _jeBelegart.Clear(); _firmaId = 0; }
        }

        public static async Task LadeAsync(IBelegKonditionenRepository repository, int firmaId, DokumentArt art)
        {
            // Invalid input empties the whole cache and resets the firm to 0.
            if (repository is null || firmaId <= 0)
            {
                Invalidieren();
                return;
            }

            try
            {
                var geladen = await repository.LadeAktiveAsync(art).ConfigureAwait(false);
                lock (_sync)
                {
                    // Example: kind A is cached for firm 5; loading kind B for firm 7 drops A and
                    // sets the firm to 7.
                    if (_firmaId != firmaId)
                    {
                        _jeBelegart.Clear();
                        _firmaId = firmaId;
                    }
                    _jeBelegart[(int)art] = geladen ?? new List<BelegKonditionsBaustein>();
                }
            }
            catch (Exception)
            {
                // A failed load still stores an empty list, so IstGeladen reports the kind as
                // loaded and Aktuell returns no blocks.
                lock (_sync) _jeBelegart[(int)art] = new List<BelegKonditionsBaustein>();
            }
        }

        static int _ladenLaeuft;

        /// <summary>
        /// Lädt im Hintergrund, ohne den Aufrufer zu blockieren. Läuft bereits ein
        /// Ladevorgang, wird der Aufruf verworfen.
        /// </summary>
        public static void LadeImHintergrund(IBelegKonditionenRepository repository, int firmaId, DokumentArt art)
        {
            if (repository is null || firmaId <= 0) return;
            // The flag is shared by all kinds and firms, so while any load runs, a request for
            // another kind is dropped as well; the finally block resets the flag even when loading
            // throws.
            if (Interlocked.CompareExchange(ref _ladenLaeuft, 1, 0) != 0) return;
            _ = Task.Run(async () =>
            {
                try { await LadeAsync(repository, firmaId, art).ConfigureAwait(false); }
                finally { Interlocked.Exchange(ref _ladenLaeuft, 0); }
            });
        }

        public static void Uebernimm(IEnumerable<BelegKonditionsBaustein> bloecke, int firmaId, DokumentArt art)
        {
            if (bloecke is null || firmaId <= 0) return;
            var liste = new List<BelegKonditionsBaustein>();
            foreach (var baustein in bloecke)
                if (baustein is not null && baustein.Aktiv) liste.Add(baustein);
            lock (_sync)
            {
                if (_firmaId != firmaId)
                {
                    _jeBelegart.Clear();
                    _firmaId = firmaId;
                }
                _jeBelegart[(int)art] = liste;
            }
        }
    }
}
