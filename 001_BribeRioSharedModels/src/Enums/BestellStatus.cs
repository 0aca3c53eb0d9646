/*
 * States of an order, with German labels. The member Bestätigt keeps the umlaut in its identifier,
 * and Offen at 0 is the default.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Status einer Bestellung
/// </summary>
public enum BestellStatus
{
    [Description("Offen")]
    Offen = 0,

    [Description("Bestätigt")]
    Bestätigt = 1,

    [Description("In Bearbeitung")]
    InBearbeitung = 2,

    [Description("Teilversendet")]
    Teilversendet = 3,

    [Description("Versendet")]
    Versendet = 4,

    [Description("Storniert")]
    Storniert = 5
}
