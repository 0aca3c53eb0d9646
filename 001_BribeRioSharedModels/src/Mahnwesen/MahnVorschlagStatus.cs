/*
 * Workflow states of a reminder proposal, each with a Description attribute that carries its
 * German display text; the explicit numbers keep every state's value fixed regardless of
 * declaration order.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Mahnwesen
{
    /// <summary>
    /// Workflow-Status eines KI-Mahnvorschlags.
    /// </summary>
    public enum MahnVorschlagStatus
    {
        [Description("Neu")]
        Neu = 0,
        [Description("Genehmigt")]
        Genehmigt = 1,
        [Description("Entwurf erstellt")]
        EntwurfErstellt = 2,
        [Description("Zurückgestellt")]
        Zurueckgestellt = 3,
        [Description("Ignoriert")]
        Ignoriert = 4,
        [Description("Mahnstopp")]
        Mahnstopp = 5,
        [Description("Erledigt (bezahlt)")]
        Erledigt = 6
    }
}
