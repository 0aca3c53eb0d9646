using System.Collections.Generic;
using System.Linq;

namespace BribeRio.Database.Analyse.Ki
{
    /// <summary>
    /// Merkt sich die ausgewerteten Analyse-Ergebnisse, damit sie spaeter weiterverwendet werden
    /// koennen, ohne dass der Nutzer das Ergebnis abtippen muesste. Jeder Ergebnislauf bekommt
    /// eine eigene ID, ueber die genau das richtige Ergebnis gefunden wird. Es werden hoechstens
    /// MaxErgebnisse Ergebnisse gehalten, die aeltesten fallen heraus.
    /// </summary>
    public sealed class AnalyseKiErgebnisSpeicher
    {
        /// <summary>
        /// With 20, the 21st stored result evicts the oldest one, and Hole returns null for its id
        /// from then on.
        /// </summary>
        public const int MaxErgebnisse = 20;

        private readonly Dictionary<string, AnalyseKiTabelle> _ergebnisse = new();
        private readonly LinkedList<string> _reihenfolge = new();
        private readonly object _lock = new();
        /// <summary>
        /// Never reset, not even by Leeren. Ids therefore keep counting after a clear, and an old
        /// id is not reused for a different table.
        /// </summary>
        private int _laufnummer;

        /// <summary>Legt ein neues Ergebnis ab und gibt seine ID zurueck.</summary>
        public string Ablegen(AnalyseKiTabelle tabelle)
        {
            lock (_lock)
            {
                // The counter is incremented first, so the first id is "r1", then "r2", and so on.
                var id = $"r{++_laufnummer}";
                _ergebnisse[id] = tabelle;
                _reihenfolge.AddLast(id);
                // The new entry sits at the end, so eviction always removes older entries and
                // never the one just stored.
                while (_reihenfolge.Count > MaxErgebnisse)
                {
                    var ziel = _reihenfolge.First!.Value;
                    _reihenfolge.RemoveFirst();
                    _ergebnisse.Remove(ziel);
                }
                return id;
            }
        }

        public AnalyseKiTabelle? Hole(string ergebnisId)
        {
            lock (_lock) return _ergebnisse.TryGetValue(ergebnisId, out var t) ? t : null;
        }

        /// <summary>
        /// Uebernimmt ein Ergebnis unter einer bereits vergebenen ID.
        /// </summary>
        public void AblegenMitId(string ergebnisId, AnalyseKiTabelle tabelle)
        {
            lock (_lock)
            {
                // Re-storing an existing id replaces its table and moves it to the newest
                // position, so it is evicted last.
                if (_ergebnisse.ContainsKey(ergebnisId)) _reihenfolge.Remove(ergebnisId);
                _ergebnisse[ergebnisId] = tabelle;
                _reihenfolge.AddLast(ergebnisId);
                // Laufnummer nachziehen, damit kuenftige IDs nicht kollidieren
                if (ergebnisId.Length > 1 && ergebnisId[0] == 'r' &&
                    int.TryParse(ergebnisId[1..], out var nr) && nr > _laufnummer)
                    _laufnummer = nr;
                while (_reihenfolge.Count > MaxErgebnisse)
                {
                    var ziel = _reihenfolge.First!.Value;
                    _reihenfolge.RemoveFirst();
                    _ergebnisse.Remove(ziel);
                }
            }
        }

        /// <summary>Alle (ID, Tabelle)-Paare in Ablagereihenfolge.</summary>
        public IReadOnlyList<(string Id, AnalyseKiTabelle Tabelle)> Alle()
        {
            // Depends on _reihenfolge and _ergebnisse always holding the same ids. Every change to
            // either happens under the same lock.
            lock (_lock) return _reihenfolge.Select(id => (id, _ergebnisse[id])).ToList();
        }

        /// <summary>
        /// Leert den Speicher, etwa beim Zuruecksetzen des Gespraechs.
        /// </summary>
        public void Leeren()
        {
            lock (_lock)
            {
                _ergebnisse.Clear();
                _reihenfolge.Clear();
            }
        }
    }
}
