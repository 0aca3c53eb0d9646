/*
 * Where a tax category came from; Fehlt (0) means it is missing.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum SteuerKategorieQuelle
    {
        Fehlt = 0,

        Snapshot = 1,

        Uebersteuerung = 2,
    }
}
