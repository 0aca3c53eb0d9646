namespace BribeRio.Database.Analyse.Ki;

/// <summary>Ergebnis einer Kundenanalyse: Werte je SpaltenKey und Kunde, Fehler je SpaltenKey.</summary>
public sealed class KundenKennzahlErgebnis
{
    public DateTime Stand { get; init; }
    /// <summary>
    /// Outer key is the SpaltenKey, inner key the customer id. Fehler uses the same SpaltenKey
    /// keys.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<int, object>> Werte { get; init; } =
        new Dictionary<string, IReadOnlyDictionary<int, object>>();
    public IReadOnlyDictionary<string, string> Fehler { get; init; } =
        new Dictionary<string, string>();
}
