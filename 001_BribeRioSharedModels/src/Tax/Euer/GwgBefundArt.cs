/*
 * Gwg finding kind; Ohne (0), no finding, is the default.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum GwgBefundArt
    {
        Ohne = 0,

        KommtAlsGwgInBetracht = 1,

        GrenzeNichtHinterlegt = 2,

        DichtAnDerGrenze = 3,
    }
}
