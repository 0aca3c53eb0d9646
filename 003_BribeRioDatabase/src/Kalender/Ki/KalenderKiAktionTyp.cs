/*
 * Four action types, numbered 0 to 3; a default value is AngebotOeffnen.
 */
namespace BribeRio.Database.Kalender.Ki;

public enum KalenderKiAktionTyp
{
    AngebotOeffnen = 0,
    OffeneRechnungen,
    FreieSlots,
    Aendern
}
