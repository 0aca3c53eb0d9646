/*
 * Stages of an OSS filing duty; MeldungFehlt, with value zero, is the default.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum OssPflichtStand
    {
        MeldungFehlt,
        InArbeit,
        Freigegeben,
        Exportiert,
        ZahlungOffen,
        Erledigt,
    }
}
