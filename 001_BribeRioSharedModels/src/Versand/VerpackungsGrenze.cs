/*
 * Names three packaging limits: length, girth measure and weight.
 */
namespace BribeRio.SharedModels.Versand;

public enum VerpackungsGrenze
{
    Laenge,
    Gurtmass,
    Gewicht
}
