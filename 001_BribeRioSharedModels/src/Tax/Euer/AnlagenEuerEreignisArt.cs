/*
 * Asset event kinds for the EÜR: depreciation, use, pooled item or disposal.
 */
namespace BribeRio.SharedModels.Tax.Euer;

public enum AnlagenEuerEreignisArt
{
    Abschreibung,
    Nutzung,
    Sammelposten,
    Abgang
}
