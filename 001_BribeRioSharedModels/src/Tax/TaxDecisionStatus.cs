/*
 * Status of a tax decision. AutomaticApproved is 0, so an unset value reads as approved.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum TaxDecisionStatus
    {
        AutomaticApproved = 0,

        ManualApproved = 1,

        TaxReviewRequired = 2,

        Invalid = 3,
        BlockedAssumption = 4,
    }
}
