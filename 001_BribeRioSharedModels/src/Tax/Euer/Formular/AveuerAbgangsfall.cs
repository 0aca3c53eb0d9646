/*
 * Special disposal case: none, partial disposal or sale in instalments.
 */
namespace BribeRio.SharedModels.Tax.Euer.Formular;

public enum AveuerAbgangsfall
{
    Keiner,
    Teilabgang,
    Ratenverkauf
}
