/*
 * Kinds of AfA slice: linear, immediate deduction, staggered or degressive.
 */
namespace BribeRio.SharedModels.Tax.Euer;

public enum AfaScheibenArt
{
    Linear,
    Sofortabzug,
    Staffel,
    Degressiv
}
