namespace BribeRio.SharedModels.Kontierung;

/// <summary>
/// Der menschliche Entscheidungszustand eines Kontierungsvorschlages.
/// </summary>
public enum BuchungsVorschlagStatus
{
    /// <summary>
    /// Offen is 0 and the default, meaning no decision has been made yet.
    /// </summary>
    Offen,
    Uebernommen,
    Geaendert,
    Abgelehnt
}
