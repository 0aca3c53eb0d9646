/*
 * Billing enums: header billing progress, the kind of each down-payment plan line, and the finding
 * kinds reported by the down-payment plan check.
 */
using System.ComponentModel.DataAnnotations;

namespace BribeRio.SharedModels.Abrechnung;

/// <summary>Abrechnungsstatus auf Kopfdatenebene.</summary>
public enum AbrechnungsStatus
{
    NichtAbgerechnet,
    TeilweiseAbgerechnet,
    VollstaendigAbgerechnet,
    Abgeschlossen
}

/// <summary>Typ einer Abschlagsplan-Position (prozentsatzbasiert, fixbetrag oder Meilenstein).</summary>
public enum AbschlagsPlanTyp
{
    Prozent,
    FixBetrag,
    Meilenstein
}

public enum AbschlagsPlanBefundArt
{
    /// <summary>
    /// Explicit values start at 1, so a default of 0 matches no finding kind.
    /// </summary>
    UngueltigerWert = 1,
    OhneBetrag = 2,
    UeberDerAuftragssumme = 3,
    AbgerechnetGeaendert = 4
}
