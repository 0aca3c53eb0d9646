/*
 * Six draft kinds, numbered 0 to 5; a default value is Email.
 */
namespace BribeRio.Database.Analyse.Ki;

public enum AnalyseKiEntwurfTyp
{
    Email = 0,
    Termin,
    Aufgabe,
    Bestellung,
    Umbuchung,
    Beleg
}
