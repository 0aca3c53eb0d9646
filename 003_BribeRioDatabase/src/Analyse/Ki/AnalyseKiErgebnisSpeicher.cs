namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Haelt die Ergebnisse der KI-Analysefunktionen serverseitig vor, damit Exportfunktionen dieselbe
/// unveraenderte Tabelle zum Download anbieten koennen. FIFO-begrenzt, damit der Prozessspeicher nicht
/// mit der Zahl analysierter Tabellen waechst.
/// </summary>
public sealed class AnalyseKiErgebnisSpeicher
{
    /// <summary>Maximale Anzahl vorgehaltener Ergebnisse; aelteste werden verdraengt (FIFO).</summary>
    public const int MaxErgebnisse = 20;

    private readonly Dictionary<string, AnalyseKiTabelle> _ergebnisse = [];
    private readonly LinkedList<string> _reihenfolge = [];
    private readonly object _lock = new();
    /// <summary>
    /// Only ever increases. It is not reset by eviction or Leeren, so IDs are never handed out
    /// twice.
    /// </summary>
    private int _laufnummer;

    /// <summary>
    /// Legt die Tabelle ab und gibt ihre ID zurueck. Die aelteste Tabelle wird verdraengt, sobald die
    /// Kapazitaetsgrenze erreicht ist.
    /// </summary>
    public string Ablegen(AnalyseKiTabelle tabelle)
    {
        lock (_lock)
        {
            // Pre-increment, so the first ID is "r1".
            var id = $"r{++_laufnummer}";
            _ergebnisse[id] = tabelle;
            _reihenfolge.AddLast(id);
            while (_reihenfolge.Count > MaxErgebnisse)
            {
                var aelteste = _reihenfolge.First!.Value;
                _reihenfolge.RemoveFirst();
                _ergebnisse.Remove(aelteste);
            }
            return id;
        }
    }

    /// <summary>Liefert die Tabelle zur ID oder null, falls sie verdraengt wurde oder unbekannt ist.</summary>
    public AnalyseKiTabelle? Hole(string ergebnisId)
    {
        // A null ergebnisId makes the dictionary throw ArgumentNullException.
        lock (_lock) return _ergebnisse.TryGetValue(ergebnisId, out var t) ? t : null;
    }

    /// <summary>Legt eine Tabelle unter einer vorgegebenen ID ab (z. B. zur Wiederherstellung persistierter Ergebnisse).</summary>
    public void AblegenMitId(string ergebnisId, AnalyseKiTabelle tabelle)
    {
        lock (_lock)
        {
            // Storing an existing ID again moves it to the end, so it counts as the newest entry.
            if (_ergebnisse.ContainsKey(ergebnisId)) _reihenfolge.Remove(ergebnisId);
            _ergebnisse[ergebnisId] = tabelle;
            _reihenfolge.AddLast(ergebnisId);

            // Laufnummer anheben, damit neu vergebene IDs nicht mit wiederhergestellten kollidieren
            if (ergebnisId.Length > 1 && ergebnisId[0] == 'r' && int.TryParse(ergebnisId[1..], out var n) && n > _laufnummer)
                _laufnummer = n;

            while (_reihenfolge.Count > MaxErgebnisse)
            {
                var aelteste = _reihenfolge.First!.Value;
                _reihenfolge.RemoveFirst();
                _ergebnisse.Remove(aelteste);
            }
        }
    }

    /// <summary>Alle vorgehaltenen Ergebnisse in Anlegereihenfolge.</summary>
    public IReadOnlyList<(string Id, AnalyseKiTabelle Tabelle)> Alle()
    {
        lock (_lock)
            return _reihenfolge.Select(id => (id, _ergebnisse[id])).ToList();
    }

    /// <summary>Leert den Speicher.</summary>
    public void Leeren()
    {
        lock (_lock) { _ergebnisse.Clear(); _reihenfolge.Clear(); }
    }
}
