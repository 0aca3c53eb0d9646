/*
 * Storage location types, implicitly numbered 0 to 11 in declaration order; Standardplatz is 0 and
 * so the type's default value.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum LagerplatzTyp
{
    [Description("Standardplatz")]
    Standardplatz,

    [Description("Kleinteilefach")]
    Kleinteilefach,

    [Description("Palettenplatz")]
    Palettenplatz,

    [Description("Prüfplatz")]
    Pruefplatz,

    [Description("Retourenplatz")]
    Retourenplatz,

    [Description("Quarantäneplatz")]
    Quarantaeneplatz,

    [Description("Sperrlagerplatz")]
    Sperrlagerplatz,

    [Description("Wareneingang")]
    Wareneingang,

    [Description("Warenausgang")]
    Warenausgang,

    [Description("Verbrauchslagerplatz")]
    Verbrauchslagerplatz,
    /// <summary>
    /// SperrlagerFix and SperrlagerMobil are 10 and 11, values distinct from Sperrlagerplatz at 6.
    /// </summary>
    SperrlagerFix,
    SperrlagerMobil,
}
