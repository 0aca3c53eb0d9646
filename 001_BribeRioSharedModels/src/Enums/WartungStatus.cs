/*
 * Maintenance states with explicit values 0 to 5 and German labels.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum WartungStatus
{
    /// <summary>
    /// Geplant is labelled „Anstehend“, so its display text differs from the member name.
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
    Abgebrochen = 5,
}
