/*
 * Legal forms of a customer or invoice recipient, with explicit values 0 to 10, each with a German
 * display text giving the full name.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Bezeichnet die steuerliche Rechtsform eines Kunden bzw. Rechnungsempfängers
/// gemäß Finanzamt-Einordnung.
/// </summary>
public enum Rechtsform
{
    /// <summary>
    /// Einzelunternehmen is 0 and so the type's default value.
    /// </summary>
    [Description("Einzelunternehmen")]
    Einzelunternehmen = 0,

    [Description("Gesellschaft bürgerlichen Rechts (GbR)")]
    GbR = 1,

    [Description("Offene Handelsgesellschaft (OHG)")]
    OHG = 2,

    [Description("Kommanditgesellschaft (KG)")]
    KG = 3,

    [Description("Gesellschaft mit beschränkter Haftung (GmbH)")]
    GmbH = 4,

    [Description("GmbH & Co. KG")]
    GmbHCoKG = 5,

    [Description("Aktiengesellschaft (AG)")]
    AG = 6,

    [Description("Kommanditgesellschaft auf Aktien (KGaA)")]
    KGaA = 7,

    [Description("Stiftung")]
    Stiftung = 8,

    /// <summary>
    /// Verein at 9 and eV at 10 are separate members with separate values.
    /// </summary>
    [Description("Verein")]
    Verein = 9,

    [Description("e.V.")]
    eV = 10
}
