/*
 * Ten-day finding; NichtAnwendbar (0), not applicable, is the default value.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum ZehnTageBefundArt
    {
        NichtAnwendbar = 0,

        Verschoben = 1,

        NichtEntscheidbar = 2,
    }
}
