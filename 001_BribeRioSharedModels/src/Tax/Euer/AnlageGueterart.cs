/*
 * Two asset kinds: motor vehicle or plot of land.
 */
namespace BribeRio.SharedModels.Tax.Euer;

public enum AnlageGueterart
{
    Kfz,
    Grundstueck
}
