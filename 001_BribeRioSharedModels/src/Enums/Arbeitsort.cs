/*
 * Work location of an employee, with English member names and German labels. Office at 0 is the
 * default for an unset value.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Arbeitsort eines Mitarbeiters
/// </summary>
public enum Arbeitsort
{
    [Description("Büro")]
    Office = 0,

    [Description("Homeoffice")]
    HomeOffice = 1,

    [Description("Außendienst")]
    FieldService = 2,

    [Description("Kunde / Baustelle")]
    CustomerSite = 3,

    [Description("Dienstreise")]
    BusinessTrip = 4,

    /// <summary>
    /// Free, Vacation and SickLeave share this value range with real locations.
    /// </summary>
    [Description("Frei / nicht geplant")]
    Free = 5,

    [Description("Urlaub")]
    Vacation = 6,

    [Description("Krankheit")]
    SickLeave = 7,

    [Description("Schule")]
    School = 8,

    [Description("Sonstiges")]
    Other = 9
}
