using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Bezeichnet den anderen deutschen Rechnungsbeleg-Typ.
/// Formbasis für die Korrekturbeleg-Erstellung.
/// </summary>
public enum Korrekturbelegart
{
    /// <summary>
    /// Berichtigungsrechnung is 0, so an unset field reads as a correction invoice; no member
    /// stands for "not set".
    /// </summary>
    [Description("Berichtigungsrechnung")]
    Berichtigungsrechnung = 0,

    [Description("Stornorechnung")]
    Stornorechnung = 1,

    [Description("Korrekturgutschrift")]
    Korrekturgutschrift = 2
}
