/*
 * Defines the kinds of HR request that need approval, with German display text.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Values 0 to 4 are written out, and Urlaubsantrag is the default.
    /// </summary>
    public enum GenehmigungsTyp
    {
        [Description("Urlaubsantrag")]
        Urlaubsantrag = 0,
        [Description("Abwesenheit")]
        Abwesenheit = 1,
        [Description("Zeitkorrektur")]
        Zeitkorrektur = 2,
        [Description("Überstundenfreigabe")]
        Ueberstundenfreigabe = 3,
        [Description("Außendienst")]
        Aussendienst = 4
    }
}
