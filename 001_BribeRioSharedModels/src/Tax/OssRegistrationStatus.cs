/*
 * OSS registration state; NotRegistered (0) is the default for an unset field.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum OssRegistrationStatus
    {
        NotRegistered = 0,

        RegistrationPlanned = 1,

        Registered = 2,

        Cancelled = 3,

        Excluded = 4,
        Deregistered = 5,
    }
}
