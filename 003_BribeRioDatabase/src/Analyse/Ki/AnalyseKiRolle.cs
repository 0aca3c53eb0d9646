/*
 * Four message roles, numbered 0 to 3; a default value is System.
 */
namespace BribeRio.Database.Analyse.Ki;

public enum AnalyseKiRolle
{
    System = 0,
    User,
    Assistant,
    Tool
}
