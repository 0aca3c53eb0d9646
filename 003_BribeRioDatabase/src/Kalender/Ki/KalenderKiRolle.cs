/*
 * Four chat roles, numbered 0 to 3; a default value is System.
 */
namespace BribeRio.Database.Kalender.Ki;

public enum KalenderKiRolle
{
    System = 0,
    User,
    Assistant,
    Tool
}
