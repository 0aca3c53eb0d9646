namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Art des optional am Eingang geführten Bezugsobjekts.
/// Der Verwendungszweck bleibt immer der fachliche Grund.
/// </summary>
public enum VerwendungszweckReferenzArt
{
    /// <summary>
    /// Gaps of ten leave room to insert related kinds without renumbering stored values.
    /// </summary>
    Keine = 0,
    Mitarbeiter = 10,
    Reparatur = 20,
}
