/*
 * Five metric formats, numbered 0 to 4; a default value is Euro.
 */
namespace BribeRio.Database.Analyse.Ki;

public enum KundenKennzahlFormat
{
    Euro = 0,
    Datum,
    Anzahl,
    Prozent,
    Text
}
