/*
 * What a Euer finding is attached to. Numbering starts at 1, with no 0.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum EuerFeststellungTraeger
    {
        Zahlungsvorgang = 1,

        Zuordnung = 2,

        Anlagegut = 3,

        Beleg = 4,
    }
}
