namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Offen = 0, so a status left unset reads as Offen.
/// </summary>
public enum AnalyseKiEntwurfStatus
{
    Offen = 0,
    Bestaetigt,
    Verworfen,
    /// <summary>Die Ausführung ist beansprucht und läuft; ihr Ergebnis steht noch aus.</summary>
    AusfuehrungLaeuft,
    /// <summary>Die Ausführung lief, ihr Ergebnis ließ sich aber nicht sicher speichern.</summary>
    Unklar
}
