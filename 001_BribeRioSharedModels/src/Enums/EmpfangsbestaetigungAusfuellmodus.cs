/*
 * Selects whether a receipt confirmation is printed blank for signing or records a confirmation
 * already given.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// ZumUnterschreiben is 0 and the default.
/// </summary>
public enum EmpfangsbestaetigungAusfuellmodus
{
    [Description("Zum Unterschreiben")]
    ZumUnterschreiben = 0,

    [Description("Bestätigung erfassen")]
    Erfasst = 1
}
