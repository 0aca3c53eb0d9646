/*
 * Kind of object a history entry refers to, in steps of ten, starting at zero.
 */
namespace BribeRio.SharedModels.Eingang
{
    public enum EingangHistorieObjektTyp
    {
        Serviceanfrage = 0,
        Eingangserwartung = 10,
        Eingangsvorgang = 20,
        Eingangsposition = 30,
        Reparatur = 40,
        Eingangsanhang = 50
    }
}
