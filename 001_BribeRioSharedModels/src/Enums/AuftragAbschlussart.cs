using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Grober Abschlussmodus eines Auftrags. 0 = keine
/// Abschlussart gesetzt (offener Vorgang). Nur anhängen —
/// Reihenfolge ist festgelegt, neue Werte immer hinten ergänzen.
/// </summary>
public enum AuftragAbschlussart
{
    /// <summary>
    /// Zero marks an order that is still open and has no completion type.
    /// </summary>
    [Description("Keine")]
    Keine = 0,

    [Description("Erfolgreich abgeschlossen")]
    Erfolgreich = 1,

    [Description("Storniert")]
    Storniert = 2,

    [Description("Teilstorniert")]
    Teilstorniert = 3,
}
