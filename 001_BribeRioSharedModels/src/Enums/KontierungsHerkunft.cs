/*
 * Says who set an account assignment: unknown, a person, or AI.
 */
namespace BribeRio.SharedModels.Enums
{
    public enum KontierungsHerkunft
    {
        Unbekannt,
        Mensch,
        KI,
    }
}
