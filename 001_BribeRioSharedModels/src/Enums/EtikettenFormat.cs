/*
 * Defines label sizes, and each description names the storage location the size fits.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Values run from 0 to 2 from smallest to largest, and Klein is the default.
    /// </summary>
    public enum EtikettenFormat
    {
        [Description("Klein (Fächer)")]
        Klein = 0,

        [Description("Mittel (Regale / Schränke)")]
        Mittel = 1,

        [Description("Groß (Zonen / Hallen / Liftsysteme)")]
        Gross = 2
    }
}
