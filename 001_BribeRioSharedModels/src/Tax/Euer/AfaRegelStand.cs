/*
 * Whether an Afa rule is open or confirmed; Offen (0) is the default.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum AfaRegelStand
    {
        Offen = 0,

        Bestaetigt = 1,
    }
}
