/*
 * Seller's position against the OSS threshold. Unknown is 0, and WaiverActive, NotApplicable and
 * NotRelevant sit apart from the exceedance states.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum OssThresholdStatus
    {
        Unknown = 0,

        BelowThreshold = 1,

        ExceededByThisTransaction = 2,

        AlreadyExceededCurrentYear = 3,

        ExceededPreviousYear = 4,

        WaiverActive = 5,

        NotApplicable = 6,

        NotRelevant = 7,
    }
}
