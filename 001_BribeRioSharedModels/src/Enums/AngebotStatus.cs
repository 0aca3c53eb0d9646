/*
 * States of an offer, with German labels. Offen at 0 is the default value, and MitAuftrag and
 * OhneAuftrag take the last two values, 6 and 7.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Status eines Angebots
/// </summary>
public enum AngebotStatus
{
    [Description("Offen")]
    Offen = 0,

    [Description("Entwurf")]
    Entwurf = 1,

    [Description("Versendet")]
    Versendet = 2,

    [Description("Angenommen")]
    Angenommen = 3,

    [Description("Abgelehnt")]
    Abgelehnt = 4,

    [Description("Abgelaufen")]
    Abgelaufen = 5,

    [Description("Mit Auftrag")]
    MitAuftrag = 6,

    [Description("Ohne Auftrag")]
    OhneAuftrag = 7
}
