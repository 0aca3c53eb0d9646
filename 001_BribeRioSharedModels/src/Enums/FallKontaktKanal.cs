/*
 * Defines the channel used for contact within a case, with German display text.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Values step by 10 up to Sonstiges at 90, leaving gaps between them. EMail is 0 and therefore
    /// the default channel.
    /// </summary>
    public enum FallKontaktKanal
    {
        [Description("E-Mail")]
        EMail = 0,

        [Description("Telefon")]
        Telefon = 10,

        [Description("Lieferantenportal")]
        Portal = 20,

        [Description("Chat")]
        Chat = 30,

        [Description("Brief")]
        Brief = 40,

        [Description("Persönlich")]
        Persoenlich = 50,

        [Description("Sonstiges")]
        Sonstiges = 90
    }
}
