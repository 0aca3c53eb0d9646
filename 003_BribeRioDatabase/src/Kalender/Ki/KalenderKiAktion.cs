/*
 * Four appointment actions, numbered 0 to 3; a default value is Anlegen.
 */
namespace BribeRio.Database.Kalender.Ki;

public enum KalenderKiAktion
{
    Anlegen = 0,
    Verschieben,
    Absagen,
    Loeschen
}
