/*
 * Defines the decision states of an approval request, with German display text.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Values 0 to 3 are written out, so Offen is the default.
    /// </summary>
    public enum GenehmigungsStatus
    {
        [Description("Offen")]
        Offen = 0,
        [Description("Genehmigt")]
        Genehmigt = 1,
        [Description("Abgelehnt")]
        Abgelehnt = 2,
        [Description("Rueckfrage")]
        Rueckfrage = 3
    }
}
