/*
 * Ways a recurring series ends: never, after a count, on a date.
 */
namespace BribeRio.SharedModels.Kalender;

public enum KalenderSerienEnde
{
    Nie,
    NachAnzahl,
    AmDatum
}
