/*
 * Coverage finding for an asset; Gedeckt (0), covered, is the default.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum AnlagegutDeckungsGrund
    {
        Gedeckt = 0,

        ZuWenigNeutralisiert = 1,

        ZuVielNeutralisiert = 2,
    }
}
