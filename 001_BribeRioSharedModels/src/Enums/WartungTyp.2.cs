/*
 * Kinds of maintenance, explicitly numbered 0–10. Einmalig and Wiederkehrend describe scheduling,
 * while the later members name specific tasks such as Oelwechsel or Kalibrierung.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Typ einer Wartung
/// </summary>
public enum WartungTyp
{
    [Description("Einmalige Wartung")]
    Einmalig = 0,

    [Description("Wiederkehrende Wartung")]
    Wiederkehrend = 1,

    [Description("Vorbeugende Wartung")]
    Vorbeugend = 2,

    [Description("Sicherheitsprüfung")]
    Sicherheitspruefung = 3,

    [Description("Sichtprüfung")]
    Sichtpruefung = 4,

    [Description("Ölwechsel")]
    Oelwechsel = 5,

    [Description("Filterwechsel")]
    Filterwechsel = 6,

    [Description("Reinigung")]
    Reinigung = 7,

    [Description("Schmierung")]
    Schmierung = 8,

    [Description("Kalibrierung")]
    Kalibrierung = 9,

    /// <summary>
    /// This is the highest value; because every member carries an explicit number, adding one at
    /// the end leaves 0–10 unchanged.
    /// </summary>
    [Description("Individuell")]
    Individuell = 10
}
