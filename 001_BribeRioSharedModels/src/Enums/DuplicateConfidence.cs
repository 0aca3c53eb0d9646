/*
 * Rates how sure a duplicate match is.
 */
namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// No values are written, so Hoch is 0 and the default.
    /// </summary>
    public enum DuplicateConfidence
    {
        Hoch,
        Mittel,
        Niedrig
    }
}
