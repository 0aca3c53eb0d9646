/*
 * Asset booking kinds: depreciation, pooled item, residual book value or proceeds.
 */
namespace BribeRio.SharedModels.Tax.Euer;

public enum AnlagenBuchungsArt
{
    Abschreibung,
    Sammelposten,
    Restbuchwert,
    Erloes
}
