/*
 * Kinds of warehouse, implicitly numbered 0 to 4; reordering or inserting members changes the
 * numbers of those after them.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum LagerArt
{
    [Description("Handelslager")]
    Handelslager,

    [Description("Bestandslager / Verbrauchslager")]
    Bestandslager,

    [Description("Sperrlager")]
    Sperrlager,

    [Description("Außenlager")]
    Aussenlager,

    [Description("Werkstattlager")]
    Werkstattlager
}
