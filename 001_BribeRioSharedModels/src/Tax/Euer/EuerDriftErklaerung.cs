/*
 * Explanation found for a drift; Keine (0), none, is the default.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum EuerDriftErklaerung
    {
        Keine = 0,

        Storno = 1,

        Nachzuegler = 2,
    }
}
