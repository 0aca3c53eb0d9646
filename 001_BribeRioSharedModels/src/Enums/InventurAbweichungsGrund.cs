/*
 * Defines the reasons for an inventory count difference, with German display text.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// No numbers are written, so the values run 0 to 13 by position and Zaehlfehler is the default.
/// Inserting a reason anywhere but the end shifts the numbers of all later reasons, so new reasons
/// belong after UnerwartetGefunden.
/// </summary>
public enum InventurAbweichungsGrund
{
    [Description("Zählfehler")]
    Zaehlfehler,

    [Description("Beschädigt")]
    Beschaedigt,

    [Description("Fehlt")]
    Fehlt,

    [Description("Umgelagert")]
    Umgelagert,

    [Description("Falsch gebucht")]
    FalschGebucht,

    [Description("Sonstige Abweichung")]
    SonstigeAbweichung,

    [Description("Schwund / Verlust")]
    SchwundVerlust,

    [Description("Diebstahl")]
    Diebstahl,

    [Description("Bruch")]
    Bruch,

    [Description("Retourenfehler")]
    Retourenfehler,

    [Description("Wareneingang nicht gebucht")]
    WareneingangNichtGebucht,

    [Description("Warenausgang nicht gebucht")]
    WarenausgangNichtGebucht,

    [Description("Falsch eingelagert")]
    FalschEingelagert,

    [Description("Unerwartet gefunden")]
    UnerwartetGefunden
}
