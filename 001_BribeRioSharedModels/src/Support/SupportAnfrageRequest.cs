/*
 * Website support report with contact, classification and problem-detail fields. Data annotations
 * mark category, first and last name, email, urgency, summary and description as required, and
 * check the email for address format. All other fields are optional free text.
 */
using System.ComponentModel.DataAnnotations;

namespace BribeRio.SharedModels.Support;

/// <summary>Support-Meldung von der Website.</summary>
public sealed class SupportAnfrageRequest
{
    [Required] public string Kategorie { get; set; } = string.Empty;
    [Required] public string Vorname { get; set; } = string.Empty;
    [Required] public string Nachname { get; set; } = string.Empty;
    public string? Unternehmen { get; set; }
    public string? Name { get; set; }
    public string? Telefon { get; set; }
    [Required, EmailAddress] public string Email { get; set; } = string.Empty;
    public string? Kundennummer { get; set; }
    public string? Tarif { get; set; }
    public string? Version { get; set; }
    [Required] public string Dringlichkeit { get; set; } = string.Empty;

    [Required] public string Zusammenfassung { get; set; } = string.Empty;
    [Required] public string Beschreibung { get; set; } = string.Empty;

    public string? Modul { get; set; }
    public string? ReproSchritte { get; set; }
    public string? ErwartetesVerhalten { get; set; }
    public string? TatsaechlichesVerhalten { get; set; }
    /// <summary>
    /// Free text rather than a number, so no count or range is enforced here.
    /// </summary>
    public string? AnzahlBetroffene { get; set; }
    public string? Workaround { get; set; }

    /// <summary>Honeypot — muss leer bleiben.</summary>
    public string? Website { get; set; }

    /// <summary>
    /// Reuses FeedbackAttachment with Base64 content, but unlike FeedbackRequest.Attachments this
    /// list starts as null, so readers must check for null before iterating.
    /// </summary>
    public List<FeedbackAttachment>? Anhaenge { get; set; }
}
