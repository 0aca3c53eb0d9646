/*
 * Defines the kinds of HR report, with German display text.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Values 0 to 6 are written out, so Arbeitszeitbericht is the default. New report kinds can
    /// take 7 onwards without touching the existing values.
    /// </summary>
    public enum HrBerichtTyp
    {
        [Description("Arbeitszeitbericht")]
        Arbeitszeitbericht = 0,

        [Description("Überstundenbericht")]
        Ueberstundenbericht = 1,

        [Description("Fehlzeitenbericht")]
        Fehlzeitenbericht = 2,

        [Description("Urlaubsübersicht")]
        Urlaubsuebersicht = 3,

        [Description("Resturlaubsliste")]
        Resturlaubsliste = 4,

        [Description("Monatsbericht")]
        Monatsbericht = 5,

        [Description("Außendienstbericht")]
        Aussendienstbericht = 6
    }
}
