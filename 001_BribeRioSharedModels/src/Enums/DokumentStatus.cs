/*
 * Defines the processing states of a document, each with German display text.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Entwurf is 4, so default(DokumentStatus), which is 0, is Offen.
    /// </summary>
    public enum DokumentStatus
    {
        [Description("Offen")]
        Offen = 0,
        [Description("Teilweise")]
        Teilweise = 1,
        [Description("Abgeschlossen")]
        Abgeschlossen = 2,
        [Description("Storniert")]
        Storniert = 3,
        [Description("Entwurf")]
        Entwurf = 4,
    }
}
