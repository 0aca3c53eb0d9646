/*
 * Purpose of a shipment, with explicit values 0–4; the English member names carry German labels,
 * e.g. Sale shows "Verkauf".
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Grund/Bestimmung der Versendung
/// </summary>
public enum VersandGrund
{
    [Description("Verkauf")]
    Sale = 0,

    [Description("Geschenk")]
    Gift = 1,

    [Description("Retoure")]
    Return = 2,

    [Description("Reparatur")]
    Repair = 3,

    [Description("Muster")]
    Sample = 4
}
