/*
 * Activity kinds booked in the workshop, explicitly numbered 0–6 with German labels.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums.Werkstatt;

public enum WerkstattTaetigkeit
{
    [Description("Diagnose")]         Diagnose     = 0,
    [Description("Demontage")]        Demontage    = 1,
    [Description("Reparatur")]        Reparatur    = 2,
    [Description("Montage")]          Montage      = 3,
    /// <summary>
    /// Test shows "Test / QS", a longer label than its member name.
    /// </summary>
    [Description("Test / QS")]        Test         = 4,
    [Description("Dokumentation")]    Dokumentation = 5,
    [Description("Sonstiges")]        Sonstiges    = 6
}
