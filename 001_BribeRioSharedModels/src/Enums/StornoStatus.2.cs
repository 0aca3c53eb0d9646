using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Steuerungsstatus einer Rechnung. Die Rechnung bleibt unveraendert; der Status
/// lebt auf der Rechnungsnummer.
/// </summary>
public enum StornoStatus
{
    /// <summary>
    /// AusgestelltGebucht is the implicit 0 and the default. StornoReko is fixed at 1.
    /// </summary>
    [Description("Ausgestellt / Gebucht")]
    AusgestelltGebucht,
    /// <summary>
    /// Hinweis: Unter der Rechnungsnummer steht eine neuere Datenversion als zum
    /// Buchungszeitpunkt (ZPSTB 12-5). Das ist CUISINE-typisch und im normalen
    /// Ablauf kein Fehler. Eine Kassenzählung oder ein Storno einer realen
    /// Einnahme wird nicht blockiert.
    /// </summary>
    [Description("StornoReko")]
    StornoReko = 1
}
