/*
 * Maintenance states numbered 0–5, each with a German label.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Status einer Wartung
/// </summary>
public enum WartungStatus
{
    /// <summary>
    /// The member Geplant shows the label "Anstehend", not "Geplant".
    /// </summary>
    [Description("Anstehend")]
    Geplant = 0,

    [Description("Fällig")]
    Faellig = 1,

    [Description("Überfällig")]
    Ueberfaellig = 2,

    [Description("In Durchführung")]
    InDurchfuehrung = 3,

    [Description("Erledigt")]
    Erledigt = 4,
    
    [Description("Abgebrochen")]
    Abgebrochen = 5
}
