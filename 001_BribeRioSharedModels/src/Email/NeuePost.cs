namespace BribeRio.SharedModels.Email;

/// <summary>
/// Neu eingegangene E-Mails je Postfach: je Konto die aktuelle Anzahl und die Adresse.
/// Rein synchron und im Speicher; keine Datenbank dahinter.
/// </summary>
public sealed record NeuesPostfach(int KontoId, string EmailAdresse, int Anzahl);

/// <summary>
/// Every member takes the same lock. Readers get numbers or a fresh list, never the live
/// dictionary.
/// </summary>
public sealed class NeueMailsProKonto
{
    private readonly object _schloss = new();
    private readonly Dictionary<int, NeuesPostfach> _neu = [];

    /// <summary>Alle betroffenen Konten, nach Anzahl absteigend, dann nach Adresse.</summary>
    public IReadOnlyList<NeuesPostfach> Betroffene
    {
        get
        {
            lock (_schloss)
            {
                // The list is built inside the lock, so later Melde or Quittiere calls do not
                // change what the caller holds.
                return _neu.Values.OrderByDescending(p => p.Anzahl).ThenBy(p => p.EmailAdresse, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }
    }

    /// <summary>Alle neuen Mails über alle Konten zusammen.</summary>
    public int Gesamt
    {
        get
        {
            lock (_schloss)
            {
                return _neu.Values.Sum(p => p.Anzahl);
            }
        }
    }

    /// <summary>Anzahl neuer Mails je Konto (0, wenn das Konto unauffällig ist).</summary>
    public int AnzahlFuer(int kontoId)
    {
        lock (_schloss)
        {
            return _neu.TryGetValue(kontoId, out var p) ? p.Anzahl : 0;
        }
    }

    /// <summary>
    /// Neue Mails eines Kontos melden; die Anzahl wird zum bisherigen Stand addiert.
    /// Die Adresse wird mitgemerkt; eine leere Adresse lässt die bisherige stehen.
    /// </summary>
    public void Melde(int kontoId, string emailAdresse, int anzahl)
    {
        // Non-positive ids and counts are ignored, so a stored count is always at least 1 and only
        // grows until quittiert.
        if (kontoId <= 0 || anzahl <= 0)
            return;

        var adresse = emailAdresse?.Trim() ?? "";
        lock (_schloss)
        {
            // Melde(3, "a@x", 2) then Melde(3, " ", 5) gives Anzahl 7 and keeps "a@x". A blank
            // first report stores an empty address.
            _neu[kontoId] = _neu.TryGetValue(kontoId, out var bisher)
                ? bisher with { Anzahl = bisher.Anzahl + anzahl, EmailAdresse = adresse.Length > 0 ? adresse : bisher.EmailAdresse }
                : new NeuesPostfach(kontoId, adresse, anzahl);
        }
    }

    /// <summary>
    /// Das Konto gilt als gesehen: sein Eintrag wird entfernt, keine Mail wird als
    /// gelesen markiert.
    /// </summary>
    public bool Quittiere(int kontoId)
    {
        lock (_schloss)
        {
            return _neu.Remove(kontoId);
        }
    }

    /// <summary>
    /// Alle Konten quittieren. Die Mails selbst werden nicht als gelesen markiert.
    /// </summary>
    /// <returns>Wahr, wenn mindestens ein Konto quittiert wurde.</returns>
    public bool QuittiereAlles()
    {
        lock (_schloss)
        {
            // False on an empty map tells the caller nothing was changed.
            if (_neu.Count == 0)
                return false;

            _neu.Clear();
            return true;
        }
    }
}
