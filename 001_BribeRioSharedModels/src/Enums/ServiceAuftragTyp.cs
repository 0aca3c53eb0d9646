/*
 * Service order kinds with explicit values 0 to 10; Pause (5) and Fahrtzeit (6) are listed
 * alongside the work kinds.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum ServiceAuftragTyp
{
    [Description("Reparatur")]
    Reparatur = 0,

    [Description("Montage")]
    Montage = 1,

    [Description("Demontage")]
    Demontage = 2,

    [Description("Wartung / Service")]
    WartungService = 3,

    [Description("Sonstiges")]
    Sonstiges = 4,

    [Description("Pause")]
    Pause = 5,

    [Description("Fahrtzeit")]
    Fahrtzeit = 6,
    /// <summary>
    /// The members from Bestellung (7) to NachbesserungKostenpflichtig (10) have no Description
    /// attribute, unlike those above.
    /// </summary>
    Bestellung = 7,
    Garantie = 8,
    Kundendienstleistung = 9,
    NachbesserungKostenpflichtig = 10,
}
