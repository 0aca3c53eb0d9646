/*
 * Five reasons an authenticity check can report; values follow declaration order from zero.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum AuthenticityVerificationReasonEnum
    {
        NOT_AUTHENTIC,
        NOT_AS_DESCRIBED,
        CUSTOMIZED,
        MISCATEGORIZED,
        NOT_AUTHENTIC_NO_RETURN
    }
}
