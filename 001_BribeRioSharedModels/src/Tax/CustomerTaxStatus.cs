/*
 * Tax status of a customer; an unset value reads as Unknown (0).
 */
namespace BribeRio.SharedModels.Tax
{
    public enum CustomerTaxStatus
    {
        Unknown = 0,
        PrivateConsumer = 1,
        Business = 2,
        NonTaxableLegalPerson = 3
    }
}
