/*
 * Kind of drift: changed, missing or new. No member has the value 0.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum EuerDriftArt
    {
        Geaendert = 1,

        Fehlt = 2,

        Neu = 3,
    }
}
