/*
 * Marks a case contact as outgoing, incoming or an internal note.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Values step by 10, and Ausgehend is 0, so an unset direction reads as outgoing.
    /// </summary>
    public enum FallKontaktRichtung
    {
        [Description("Von uns")]
        Ausgehend = 0,

        [Description("Von der Gegenseite")]
        Eingehend = 10,

        [Description("Interne Notiz")]
        InterneNotiz = 20
    }
}
