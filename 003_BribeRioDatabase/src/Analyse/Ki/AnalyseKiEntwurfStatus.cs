namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Offen = 0, so a status left unset reads as Offen.
/// </summary>
public enum AnalyseKiEntwurfStatus
{
    Offen = 0,
    Bestaetigt,
    Verworfen
}
