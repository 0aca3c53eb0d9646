/*
 * States of a field-service trip, with German labels. Geplant at 0 is the default, and Storniert
 * and Abgelehnt are separate values.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Status einer Außendienstfahrt
/// </summary>
public enum AussendienstStatus
{
    [Description("Geplant")]
    Geplant = 0,

    [Description("Unterwegs")]
    Unterwegs = 1,

    [Description("Abgeschlossen")]
    Abgeschlossen = 2,

    [Description("Storniert")]
    Storniert = 3,

    [Description("Abgelehnt")]
    Abgelehnt = 4
}
