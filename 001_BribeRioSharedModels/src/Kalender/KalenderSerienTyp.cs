/*
 * Repeat intervals of a calendar series: weekly, yearly, daily, monthly.
 */
namespace BribeRio.SharedModels.Kalender;

public enum KalenderSerienTyp
{
    Woechentlich,
    Jaehrlich,
    Taeglich,
    Monatlich
}
