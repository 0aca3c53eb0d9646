using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Wie wichtig ist die Aktivität?
/// </summary>
public enum ActivitySeverity
{
    /// <summary>
    /// Values rise with importance, so a numeric comparison such as "at least Warning" works.
    /// </summary>
    [Description("Info")]
    Info = 0,

    [Description("Wichtig")]
    Important = 1,

    [Description("Warnung")]
    Warning = 2,

    [Description("Kritisch")]
    Critical = 3
}
