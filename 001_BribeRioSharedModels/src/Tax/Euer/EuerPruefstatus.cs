/*
 * Euer check status; values rise from Frei (0) through Warnung to Sperrend (2).
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum EuerPruefstatus
    {
        Frei = 0,

        Warnung = 1,

        Sperrend = 2,
    }
}
