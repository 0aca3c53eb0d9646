namespace BribeRio.SharedModels.Hr;

/// <summary>
/// Art eines Auswertungs-Segments im Zeitstrahl.
/// </summary>
public enum StempelSegmentArt
{
    /// <summary>
    /// Implicit values start at Auftrag = 0, so inserting a member shifts the later numbers.
    /// </summary>
    Auftrag,
    Intern,
    Pause,
    /// <summary>Arbeitszeitrelevante Zeit ohne Auftrag.</summary>
    NichtZugeordnet,
    /// <summary>Anwesenheitspunkt „kommen“.</summary>
    Kommen,
    /// <summary>Anwesenheitspunkt „gehen“.</summary>
    Gehen
}

/// <summary>
/// Konflikt-Art einer Zeitabdeckung.
/// </summary>
public enum StempelKonfliktArt
{
    /// <summary>
    /// Implicit values run from 0 in declaration order.
    /// </summary>
    UeberlappendeAuftraege,
    AuftragInPause,
    AuftragAusserhalbAnwesenheit,
    /// <summary>Fehlender „Gehen“-Stempel.</summary>
    FehlenderGehenStempel
}
