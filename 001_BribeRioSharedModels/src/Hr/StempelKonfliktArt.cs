namespace BribeRio.SharedModels.Hr;

/// <summary>
/// The namespace is BribeRio.SharedModels.Hr, not ...Enums.Hr, so a using directive must name it
/// that way.
/// </summary>
public enum StempelKonfliktArt
{
    /// <summary>Zwei Stempelungen überschneiden sich zeitlich.</summary>
    UeberlappendeAuftraege,
    /// <summary>Eine Tätigkeitsstempelung fällt in eine Pause — die Pause wird NICHT automatisch unterbrochen (BribeRio H 5.6c).</summary>
    AuftragInPause,
    /// <summary>Ein Auftrag liegt außerhalb einer Anwesenheitsklammer.</summary>
    AuftragAusserhalbAnwesenheit,
    /// <summary>Eine Anwesenheitsklammer endet nicht ordentlich gestempelt.</summary>
    FehlenderGehenStempel,
}
