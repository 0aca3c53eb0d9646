/*
 * Disposal kind: none, sale, private withdrawal or scrapping; Keine is the default value.
 */
namespace BribeRio.SharedModels.Tax.Euer.Formular;

public enum AveuerAbgangsart
{
    Keine,
    Verkauf,
    Privatentnahme,
    Verschrottung
}
