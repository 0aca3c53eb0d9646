/*
 * Lifecycle of an expected delivery; the end states Abgelaufen and Storniert sit apart at eighty
 * and ninety.
 */
namespace BribeRio.SharedModels.Eingang
{
    public enum EingangserwartungStatus
    {
        Angekuendigt = 0,
        Unterwegs = 10,
        TeilweiseEingetroffen = 20,
        VollstaendigEingetroffen = 30,
        Abgelaufen = 80,
        Storniert = 90
    }
}
