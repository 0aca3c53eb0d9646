/*
 * VAT rule type. Values 0 to 4 are the standard rules, and ManuellerOverride is 9.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum VatRuleType
    {
        InlandStandard = 0,

        Kleinunternehmer = 1,

        InnergemeinschaftlichB2B = 2,

        EuB2C = 3,

        Ausfuhrlieferung = 4,

        ManuellerOverride = 9,
    }
}
