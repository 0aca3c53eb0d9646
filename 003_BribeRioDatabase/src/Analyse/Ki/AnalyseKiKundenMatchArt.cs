/*
 * Customer match kinds; None is zero, so a default value means None.
 */
namespace BribeRio.Database.Analyse.Ki;

public enum AnalyseKiKundenMatchArt
{
    None = 0,
    Exact,
    Similar
}
