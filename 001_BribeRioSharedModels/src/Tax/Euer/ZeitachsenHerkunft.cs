/*
 * Source of a date on the timeline; Unbekannt (0) applies when unset.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum ZeitachsenHerkunft
    {
        Unbekannt = 0,

        Wertstellung = 1,

        Buchung = 2,

        Erfassung = 3,

        Kopffeld = 4,

        Berechnung = 5,
    }
}
