/*
 * How a registration takes effect; NormalNextQuarter (0) is the default.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum RegistrationEffectiveMode
    {
        NormalNextQuarter = 0,

        FirstSupplySpecialStart = 1,
    }
}
