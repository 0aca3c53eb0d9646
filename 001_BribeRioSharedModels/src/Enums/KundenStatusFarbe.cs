/*
 * Flag colours for a customer status, numbered 0 to 4, with German display texts.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>Flaggen-Farbe eines Kundenstatus (Rot/Gelb/Grün/Schwarz).</summary>
public enum KundenStatusFarbe
{
    /// <summary>
    /// Keine is 0, so the type's default value means no flag colour.
    /// </summary>
    [Description("Keine")]
    Keine = 0,

    [Description("Rot – Kritisch")]
    Red = 1,

    [Description("Gelb – Vorsicht")]
    Yellow = 2,

    [Description("Grün – Positiv")]
    Green = 3,

    [Description("Schwarz – Neutral / Info")]
    Black = 4
}
