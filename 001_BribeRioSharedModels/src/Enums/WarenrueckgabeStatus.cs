/*
 * Two return states: RueckgabeAngekuendigt is 0 and the default, and WareEingegangen is 1.
 */
namespace BribeRio.SharedModels.Enums;

public enum WarenrueckgabeStatus
{
    RueckgabeAngekuendigt,
    WareEingegangen,
}
