/*
 * Cost categories for employee expenses, with explicit values 0 to 5; Sonstiges at 5 is the
 * catch-all, and display texts use slashes for combined categories.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum MitarbeiterKostenKategorie
{
    [Description("Arbeitsmittel")]        Arbeitsmittel       = 0,
    [Description("Fahrzeug / Mobilität")] FahrzeugMobilitaet  = 1,
    [Description("Weiterbildung")]         Weiterbildung       = 2,
    [Description("Reisekosten")]           Reisekosten         = 3,
    [Description("Material / Verbrauch")]  MaterialVerbrauch   = 4,
    [Description("Sonstiges")]             Sonstiges           = 5,
}
