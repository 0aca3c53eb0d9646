/*
 * Two stages of a goods return: announced, then goods received.
 */
namespace BribeRio.SharedModels.Enums;

public enum WarenrueckgabeStatus
{
    RueckgabeAngekuendigt,
    WareEingegangen
}
