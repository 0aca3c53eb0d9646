/*
 * Defines the condition in which goods were received, with German display text.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// VollstaendigErhalten is 0, so a value that was never set reads as complete receipt.
    /// </summary>
    public enum EmpfangsZustand
    {
        [Description("Vollständig erhalten")]
        VollstaendigErhalten = 0,

        [Description("Teilweise erhalten")]
        TeilweiseErhalten = 1,

        [Description("Beschädigt erhalten")]
        BeschaedigtErhalten = 2,

        [Description("Annahme unter Vorbehalt")]
        AnnahmeUnterVorbehalt = 3
    }
}
