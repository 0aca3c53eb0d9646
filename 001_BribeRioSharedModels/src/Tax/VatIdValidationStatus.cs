/*
 * VAT ID check result. NotChecked (0) is the default, and ServiceUnavailable is separate from
 * Invalid.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum VatIdValidationStatus
    {
        NotChecked = 0,

        Valid = 1,

        Invalid = 2,

        ServiceUnavailable = 3,

        NotProvided = 4,
    }
}
