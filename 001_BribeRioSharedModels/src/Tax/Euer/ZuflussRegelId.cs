/*
 * Text keys for the P11 inflow rules: short-period days and a due-date condition.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public static class ZuflussRegelId
    {
        public const string KurzeZeitTage = "P11-KURZE-ZEIT-TAGE";
        public const string FaelligkeitVoraussetzung = "P11-FAELLIGKEIT-VORAUSSETZUNG";
    }
}
