/*
 * Origin of an intake, in steps of ten; zero stands for unknown.
 */
namespace BribeRio.SharedModels.Eingang
{
    public enum EingangHerkunft
    {
        Unbekannt = 0,
        Kundenanfrage = 10,
        Serviceauftrag = 20,
        Kundenauftrag = 30,
        Einkauf = 40,
        Retoure = 50,
        Direktannahme = 60
    }
}
