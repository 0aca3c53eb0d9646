/*
 * Lifecycle statuses of an invoice correction, with explicit values 0 to 5 and display texts on
 * the first four members.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Lebenszyklusstatus einer Rechnungskorrektur.
/// </summary>
public enum RechnungskorrekturStatus
{
    [Description("Entwurf")]
    Entwurf = 0,

    [Description("Ohne Bezug")]
    OhneBezug = 1,

    [Description("Mit Bezug")]
    MitBezug = 2,

    [Description("Storniert")]
    Abgeschlossen = 3,
    Erfolgt = 4,
    Erstellt = 5,
}
