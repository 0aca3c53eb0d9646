/*
 * Storage location statuses, implicitly numbered from 0 (Aktiv) to 6 (Wartung) in declaration
 * order.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum LagerplatzStatus
{
    [Description("Aktiv")]
    Aktiv,

    [Description("Inaktiv")]
    Inaktiv,

    [Description("Gesperrt")]
    Gesperrt,

    [Description("Reserviert")]
    Reserviert,

    [Description("In Prüfung")]
    InPruefung,

    [Description("Archiviert")]
    Archiviert,
    /// <summary>
    /// Wartung is 6; inserting members above it would renumber it.
    /// </summary>
    Wartung,
}
