/*
 * Immutable record for one proposal entry, with string identifiers, creation and optional decision
 * times, and the proposed fields, values and per-key value counts. Collections default to empty
 * instances and the state defaults to "offen".
 */
namespace BribeRio.SharedModels.Steuerung;

public sealed record EigeneFelderVorschlagEintrag
{
    public string VorschlagId { get; init; } = "";
    public string Art { get; init; } = "";
    public string Modul { get; init; } = "";
    public string Stand { get; init; } = "offen";
    public DateTime Erstellt { get; init; }
    public DateTime? Entschieden { get; init; }
    /// <summary>
    /// Unlike the other strings, this has no initializer, so it stays null unless set.
    /// </summary>
    public string Anlass { get; init; }
    public IReadOnlyList<EigeneFelderEintragErgebnis> Felder { get; init; } = Array.Empty<EigeneFelderEintragErgebnis>();
    public IReadOnlyDictionary<string, int> WerteZaehler { get; init; } = new Dictionary<string, int>();
    public IReadOnlyList<EigenerFeldwertErgebnis> Werte { get; init; } = Array.Empty<EigenerFeldwertErgebnis>();
    public bool WerteGekuerzt { get; init; }
}
