/*
 * Physical structure types for warehouse areas, implicitly numbered 0 to 11 in declaration order,
 * each with a German display text.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum LagerStrukturTyp
{
    [Description("Regal")]
    Regal,

    [Description("Liftanlage")]
    Liftanlage,

    [Description("Kardex / Shuttle")]
    KardexShuttle,

    [Description("Schubladenschrank")]
    Schubladenschrank,

    [Description("Boxensystem")]
    Boxensystem,

    [Description("Palettenplatz")]
    Palettenplatz,

    [Description("Bodenplatz")]
    Bodenplatz,

    [Description("Wareneingangsfläche")]
    Wareneingangflaeche,

    [Description("Warenausgangsfläche")]
    Warenausgangflaeche,

    [Description("Prüfplatz")]
    Pruefplatz,

    /// <summary>
    /// Aussenlager and Werkstattlager also appear in LagerArt, but the two are separate types with
    /// different values: 10 and 11 here, 3 and 4 there.
    /// </summary>
    [Description("Außenlager")]
    Aussenlager,

    [Description("Werkstattlager")]
    Werkstattlager
}
