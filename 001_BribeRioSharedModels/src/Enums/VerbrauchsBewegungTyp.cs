/*
 * Kinds of consumable stock movement, with explicit numbers 0–5 and German labels from
 * DescriptionAttribute.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Typ einer Verbrauchsbuchung.
/// </summary>
public enum VerbrauchsBewegungTyp
{
    [Description("Wareneingang")]
    Wareneingang = 0,

    [Description("Umbuchung")]
    Umbuchung = 1,

    [Description("Entnahme")]
    Entnahme = 2,

    /// <summary>
    /// The member is Rueckgabe, but its label keeps the umlaut: "Rückgabe".
    /// </summary>
    [Description("Rückgabe")]
    Rueckgabe = 3,

    [Description("Korrektur")]
    Korrektur = 4,

    [Description("Inventur")]
    Inventur = 5
}
