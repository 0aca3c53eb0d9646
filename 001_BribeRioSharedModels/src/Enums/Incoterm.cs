/*
 * Lists the supported Incoterms, and each description pairs the code with its full English name.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{

    /// <summary>
    /// Values 0 to 5 follow the file order rather than the alphabet, and DAP is 0, so it is the
    /// default term.
    /// </summary>
    public enum Incoterm
    {
        [Description("DAP – Delivered at Place")]
        DAP = 0,

        [Description("DDP – Delivered Duty Paid")]
        DDP = 1,

        [Description("EXW – Ex Works")]
        EXW = 2,

        [Description("FCA – Free Carrier")]
        FCA = 3,

        [Description("CPT – Carriage Paid To")]
        CPT = 4,

        [Description("CIP – Carriage and Insurance Paid To")]
        CIP = 5
    }
}
