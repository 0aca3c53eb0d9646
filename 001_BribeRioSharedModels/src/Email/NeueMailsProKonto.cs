namespace BribeRio.SharedModels.Email;

/// <summary>
/// Neu empfangene Mails je Konto, bis sie quittiert werden.
/// Der Abruf meldet je Konto, die Ansicht fragt den Stand ab.
/// </summary>
public sealed record NeuesPostfach(int KontoId, string EmailAdresse, int Anzahl);

public sealed class NeueMailsProKonto
{
    private readonly object _schloss = new();
    private readonly Dictionary<int, NeuesPostfach> _neu = new();

    /// <summary>
    /// Returns a copy sorted by count descending, then address, so callers can hold it outside the
    /// lock.
    /// </summary>
    public IReadOnlyList<NeuesPostfach> Betroffene
    {
        get
        {
            lock (_schloss)
            {
                return _neu.Values
                    .OrderByDescending(p => p.Anzahl)
                    .ThenBy(p => p.EmailAdresse, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
    }

    public int Gesamt
    {
        get
        {
            lock (_schloss) { return _neu.Values.Sum(p => p.Anzahl); }
        }
    }

    public int AnzahlFuer(int kontoId)
    {
        lock (_schloss)
        {
            return _neu.TryGetValue(kontoId, out var p) ? p.Anzahl : 0;
        }
    }

    /// <summary>Zählt neue Mails eines Kontos hinzu; eine leere Adresse
    /// behält die bisher gemeldete.</summary>
    public void Melde(int kontoId, string emailAdresse, int anzahl)
    {
        // Non-positive account ids and counts are ignored, so every stored count stays positive.
        if (kontoId <= 0 || anzahl <= 0) { return; }

        var adresse = emailAdresse?.Trim() ?? "";
        lock (_schloss)
        {
            if (_neu.TryGetValue(kontoId, out var alt))
            {
                // Counts accumulate, e.g. 3 then 2 gives 5; a blank address keeps the stored one.
                _neu[kontoId] = alt with
                {
                    Anzahl = alt.Anzahl + anzahl,
                    EmailAdresse = adresse.Length > 0 ? adresse : alt.EmailAdresse,
                };
                return;
            }

            // A first report with blank address stores "" until a later report supplies one.
            _neu[kontoId] = new NeuesPostfach(kontoId, adresse, anzahl);
        }
    }

    /// <summary>Setzt die Zählung eines Kontos zurück.</summary>
    public bool Quittiere(int kontoId)
    {
        lock (_schloss) { return _neu.Remove(kontoId); }
    }

    public bool QuittiereAlles()
    {
        lock (_schloss)
        {
            // Returns false when nothing was pending, so callers can tell whether anything
            // changed.
            if (_neu.Count == 0) { return false; }

            _neu.Clear();
            return true;
        }
    }
}
