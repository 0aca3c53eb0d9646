/*
 * Unit of an Afa rule's value; an unset field defaults to Unbekannt (0).
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum AfaRegelEinheit
    {
        Unbekannt = 0,

        Betrag = 1,

        Jahre = 2,

        Tage = 3,
        Faktor = 4,
        Kennzeichen = 5,
        Prozent = 6,
    }
}
