/*
 * Four field types, numbered 0 to 3; a default value is Text.
 */
namespace BribeRio.Database.Analyse.Ki;

public enum AnalyseKiFeldTyp
{
    Text = 0,
    Zahl,
    Datum,
    JaNein
}
