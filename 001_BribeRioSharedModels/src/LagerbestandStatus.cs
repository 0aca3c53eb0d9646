/*
 * Two stock states of a row: critical or not available.
 */
namespace BribeRio.SharedModels;

public enum LagerbestandStatus
{
    Kritisch,
    NichtVerfuegbar
}
