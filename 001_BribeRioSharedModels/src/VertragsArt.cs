/*
 * Declares contract kinds; its only member is Unbekannt, with value 0.
 */
namespace BribeRio.SharedModels
{
    public enum VertragsArt
    {
        Unbekannt,
    }
}
