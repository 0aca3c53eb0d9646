/*
 * Rate kind of an OSS return line. Unbekannt (0) is the default, and Berichtigung (6) marks
 * corrections.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum OssSatzart
    {
        Unbekannt = 0,

        LandDesVerbrauchs = 1,

        DienstleistungenInland = 2,

        WarenAusInland = 3,

        DienstleistungenNiederlassung = 4,

        WarenAusAnderemMitgliedstaat = 5,

        Berichtigung = 6,
    }
}
