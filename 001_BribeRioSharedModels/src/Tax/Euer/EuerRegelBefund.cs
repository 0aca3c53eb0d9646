/*
 * Rule check result. Bestaetigt is 0, so an unset field reads as confirmed.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum EuerRegelBefund
    {
        Bestaetigt = 0,

        VersionFehlt = 1,

        FingerabdruckAbgewichen = 2,
    }
}
