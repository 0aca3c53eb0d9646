/*
 * Presence state of a user, with German labels. NichtEingestempelt at 0 is the default, so an
 * unset state reads as not clocked in.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Aktueller Anwesenheitsstatus eines Benutzers
/// </summary>
public enum AnwesenheitStatus
{
    [Description("Nicht eingestempelt")]
    NichtEingestempelt = 0,

    [Description("Anwesend")]
    Anwesend = 1,

    [Description("In Pause")]
    InPause = 2,

    [Description("Abwesend")]
    Abwesend = 3,

    [Description("Im Außendienst")]
    ImAussendienst = 4
}
