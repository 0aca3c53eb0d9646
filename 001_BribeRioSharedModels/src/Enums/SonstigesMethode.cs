/*
 * Two methods for the Sonstiges case: Mengenminderung is 0 and FreieEingabe is 1.
 */
namespace BribeRio.SharedModels.Enums;

public enum SonstigesMethode
{
    Mengenminderung,
    FreieEingabe,
}
