/*
 * Row kind in the asset schedule. No member is 0, so an unassigned field holds an unnamed value.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum AnlagenspiegelArt
    {
        Einzelgut = 1,

        Sammelposten = 2,

        Summe = 3,
    }
}
