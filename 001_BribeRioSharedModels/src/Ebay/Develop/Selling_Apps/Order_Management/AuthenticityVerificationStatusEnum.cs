/*
 * Four authenticity verification outcomes, from PENDING to PASSED_WITH_EXCEPTION, numbered from
 * zero.
 */
namespace BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management
{
    public enum AuthenticityVerificationStatusEnum
    {
        PENDING,
        PASSED,
        FAILED,
        PASSED_WITH_EXCEPTION
    }
}
