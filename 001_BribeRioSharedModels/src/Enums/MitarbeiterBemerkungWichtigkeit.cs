/*
 * Importance of an employee remark, rising from Normal 0 to SehrWichtig 2.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum MitarbeiterBemerkungWichtigkeit
{
    [Description("Normal")]       Normal      = 0,
    [Description("Wichtig")]      Wichtig     = 1,
    [Description("Sehr wichtig")] SehrWichtig = 2,
}
