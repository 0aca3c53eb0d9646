/*
 * Units a deadline length can be given in; only months exist.
 */
namespace BribeRio.SharedModels
{
    public enum FristEinheit
    {
        Monate,
    }
}
