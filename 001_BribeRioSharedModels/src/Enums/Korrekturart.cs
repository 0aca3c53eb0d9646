using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Bezeichnet, auf welche Weise die gebuchte Rechnung korrigiert werden soll.
/// </summary>
public enum Korrekturart
{
    /// <summary>
    /// Zero is what an unassigned field holds, so a correction without a chosen kind is never
    /// mistaken for one of the real kinds.
    /// </summary>
    [Description("Nicht gesetzt")]
    NichtGesetzt = 0,

    [Description("Angaben berichtigen – Betrag bleibt gleich")]
    AngabenBerichtigen = 1,

    [Description("Rechnungsbetrag mindern")]
    BetragMindern = 2,

    [Description("Betrag nachberechnen")]
    BetragNachberechnen = 3,

    [Description("Rechnung vollständig stornieren")]
    VollstaendigStornieren = 4,

    [Description("Rechnung stornieren und neu erstellen")]
    StornierenUndNeuErstellen = 5,

    /// <summary>Wert, der beim Lesen alter Dokumente ohne Korrekturart-Feld verwendet wird.</summary>
    [Description("Unbekannt (Altbestand)")]
    LegacyUnbekannt = 99
}
