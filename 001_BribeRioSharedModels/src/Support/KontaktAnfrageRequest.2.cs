namespace BribeRio.SharedModels.Support;

/// <summary>
/// Anfrage zum versenden einer Kontakt- bzw. Support-Nachricht.
/// </summary>
public sealed class KontaktAnfrageRequest
{
    /// <summary>
    /// Vollstaendiger Name des Absenders.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// E-Mail-Adresse fuer Antworten.
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Nachricht des Absenders.
    /// </summary>
    public string Nachricht { get; set; } = string.Empty;

    /// <summary>
    /// Optionales Anliegen (z. B. "Verkauf", "Support", "Allgemeine Frage").
    /// </summary>
    public string? Anliegen { get; set; }

    /// <summary>
    /// Honeypot-Feld fuer einfache Spamabwehr.
    /// </summary>
    public string? Website { get; set; }
}
