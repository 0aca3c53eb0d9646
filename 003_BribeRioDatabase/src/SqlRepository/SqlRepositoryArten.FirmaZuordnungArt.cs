/*
 * Declares a three-member enum; the code here attaches no values or behavior to it.
 */
namespace BribeRio.Database.SqlRepository
{
    public enum FirmaZuordnungArt
    {
        EinladungAnnehmen,
        Bootstrap,
        EinladungErforderlich,
    }
}
