/*
 * Check severity, rising from Hinweis (0) through Warnung to Fehler (2).
 */
namespace BribeRio.SharedModels.Tax
{
    public enum OssPruefSchwere
    {
        Hinweis = 0,

        Warnung = 1,

        Fehler = 2,
    }
}
