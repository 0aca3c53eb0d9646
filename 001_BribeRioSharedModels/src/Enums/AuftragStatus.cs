/*
 * Order states with German labels. VollstaendigGeliefert sits at 6, after Storniert, so the
 * numeric order does not follow the order of delivery progress.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Status eines Auftrags
/// </summary>
public enum AuftragStatus
{
    [Description("Entwurf")]
    Entwurf = 0,

    [Description("Offen")]
    Offen = 1,

    [Description("In Bearbeitung")]
    InBearbeitung = 2,

    [Description("Teilweise geliefert")]
    TeilweiseGeliefert = 3,

    [Description("Abgeschlossen")]
    Abgeschlossen = 4,

    [Description("Storniert")]
    Storniert = 5,

    [Description("Vollständig geliefert")]
    VollstaendigGeliefert = 6
}
