/*
 * Sales tax status; Unbekannt (0) is the default for unset fields.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum UmsatzsteuerStatusArt
    {
        Unbekannt = 0,

        Regelbesteuerung = 1,

        Kleinunternehmer = 2,

        Sonstiges = 3,
    }
}
