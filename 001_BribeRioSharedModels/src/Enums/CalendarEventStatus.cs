/*
 * Calendar event states in gapped blocks: 0–3, 10–12, and Neutral at 20.
 */
namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Status eines Kalender-Ereignisses
/// </summary>
public enum CalendarEventStatus
{
    Geplant = 0,
    Bestaetigt = 1,
    Erledigt = 2,
    Abgesagt = 3,
    Anstehend = 10,
    FaelligHeute = 11,
    Ueberfaellig = 12,
    Neutral = 20
}
