/*
 * Kind of record a calendar entry points to; Keine means none.
 */
namespace BribeRio.SharedModels.Kalender;

public enum KalenderQuelleZielTyp
{
    Keine,
    Dokument,
    Versand,
}
