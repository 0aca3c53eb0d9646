/*
 * Status of a service request in steps of ten, except WartetAufDritten at forty-five; Storniert
 * sits apart at ninety.
 */
namespace BribeRio.SharedModels.Eingang
{
    public enum ServiceanfrageStatus
    {
        Neu = 0,
        InKlaerung = 10,
        WartetIntern = 20,
        WartetAufKunde = 30,
        WartetAufEinsendung = 40,
        WartetAufDritten = 45,
        InServiceauftragUeberfuehrt = 50,
        OhneServiceErledigt = 60,
        Geschlossen = 70,
        Storniert = 90
    }
}
