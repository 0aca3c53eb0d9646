/*
 * Lists the depreciation methods of an asset card; Ungeklaert, listed first, is the default.
 */
namespace BribeRio.SharedModels.Tax.Euer.Formular;

public enum AveuerVerfahren
{
    Ungeklaert,
    Linear,
    Degressiv,
    ElektrofahrzeugStaffel,
    Gwg,
    Sammelposten,
    GepruefteEinzelberechnung,
    NichtAbnutzbar,
    DigitalEinjaehrig,
    LeistungsAfa
}
