/*
 * Employment model of an employee, with German labels. Vollzeit has value 0, so an unset field
 * reads as full-time.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Arbeitsmodell eines Mitarbeiters
/// </summary>
public enum Arbeitsmodell
{
    [Description("Vollzeit")]
    Vollzeit = 0,

    [Description("Teilzeit")]
    Teilzeit = 1,

    [Description("Minijob")]
    Minijob = 2,

    [Description("Werkstudent")]
    Werkstudent = 3,

    [Description("Praktikum")]
    Praktikum = 4,

    [Description("Freiberuflich")]
    Freiberuflich = 5
}
