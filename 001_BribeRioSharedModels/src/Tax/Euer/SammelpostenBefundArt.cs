/*
 * Sammelposten finding kind; Ohne (0), no finding, is the default.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum SammelpostenBefundArt
    {
        Ohne = 0,

        JahreswahlWidersprochen = 1,

        RegelNichtHinterlegt = 2,

        AusserhalbDesBandes = 3,
    }
}
