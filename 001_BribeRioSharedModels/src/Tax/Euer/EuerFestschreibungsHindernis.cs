/*
 * Obstacle to locking a Euer period. Keines (0) means none, and each other value names one
 * blocking condition.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum EuerFestschreibungsHindernis
    {
        Keines = 0,

        KeinBericht = 1,

        RechtFehlt = 2,

        BerichtSperrt = 3,

        VerfasserFehlt = 4,

        RegelstandFehlt = 5,

        ZeitraumIstKeinWirtschaftsjahr = 6,

        BestandHatSichGeaendert = 7,
    }
}
