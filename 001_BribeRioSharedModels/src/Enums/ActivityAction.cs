/*
 * Kinds of action recorded for an activity. Each member carries a German display label through
 * DescriptionAttribute, while the numeric value is what gets stored or compared.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Was wurde getan?
/// </summary>
public enum ActivityAction
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 of an unset ActivityAction matches no named
    /// member.
    /// </summary>
    [Description("Erstellt")]
    Created = 1,

    [Description("Bearbeitet")]
    Updated = 2,

    [Description("Gelöscht")]
    Deleted = 3,

    [Description("Angesehen")]
    Viewed = 4,

    [Description("Exportiert")]
    Exported = 5,

    [Description("Importiert")]
    Imported = 6,

    [Description("Versendet")]
    Sent = 7,

    [Description("Gedruckt")]
    Printed = 8,

    [Description("Storniert")]
    Cancelled = 9,

    [Description("Abgeschlossen")]
    Completed = 10,

    [Description("Genehmigt")]
    Approved = 11,

    [Description("Abgelehnt")]
    Rejected = 12,

    [Description("Archiviert")]
    Archived = 13,

    [Description("Wiederhergestellt")]
    Restored = 14,

    [Description("Dupliziert")]
    Duplicated = 15,

    [Description("Bezahlt")]
    Paid = 16,

    [Description("Status geändert")]
    StatusChanged = 17,

    /// <summary>
    /// The jump from 17 to 98 leaves 18 to 97 unassigned below this pair.
    /// </summary>
    [Description("Anmeldung")]
    Login = 98, // Reserviert für System-Aktionen

    [Description("Abmeldung")]
    Logout = 99 // Reserviert für System-Aktionen
}
