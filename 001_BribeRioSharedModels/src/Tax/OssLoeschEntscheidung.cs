/*
 * Deletion decision. Erlaubt (0) allows it, and each Gesperrt value blocks it with a reason.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum OssLoeschEntscheidung
    {
        Erlaubt = 0,

        GesperrtAufbewahrung = 1,

        GesperrtInMeldung = 2,

        GesperrtUebermittelt = 3,

        GesperrtUnbekannteFrist = 4,
    }
}
