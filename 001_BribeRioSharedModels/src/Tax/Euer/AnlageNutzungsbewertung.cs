/*
 * How an asset's use is rated: normal or as a checked value.
 */
namespace BribeRio.SharedModels.Tax.Euer;

public enum AnlageNutzungsbewertung
{
    Normal,
    GepruefterWert
}
