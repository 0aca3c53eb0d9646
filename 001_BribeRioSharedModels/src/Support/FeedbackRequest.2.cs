using System.Collections.Generic;

namespace BribeRio.SharedModels.Support;

/// <summary>
/// Anfrage zum versenden einer Feedback- oder Verbesserungsmeldung.
/// </summary>
public sealed class FeedbackRequest
{
    /// <summary>
    /// Typ/Kategorie des Feedbacks (z. B. "Verbesserungsvorschlag", "Anregung", "Bug").
    /// </summary>
    public string Typ { get; set; } = string.Empty;

    /// <summary>
    /// Freitext-Beschreibung.
    /// </summary>
    public string Beschreibung { get; set; } = string.Empty;

    /// <summary>
    /// Optionale Anhaenge.
    /// </summary>
    public List<FeedbackAttachment> Attachments { get; set; } = new();

    /// <summary>
    /// Optional die E-Mail-Adresse fuer Rueckfragen.
    /// </summary>
    public string? AbsenderEmail { get; set; }

    /// <summary>
    /// Optionaler Rechnername der meldenden Workstation.
    /// </summary>
    public string? MachineName { get; set; }

    /// <summary>
    /// Optionaler Benutzername der Workstation.
    /// </summary>
    public string? UserName { get; set; }
}

/// <summary>
/// Repraesentiert einen Anhang im Feedback (als Base64 gesendet).
/// </summary>
public sealed class FeedbackAttachment
{
    /// <summary>
    /// Dateiname.
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// MIME-Content-Type (z. B. "application/pdf", "image/jpeg").
    /// </summary>
    public string ContentType { get; set; } = "application/octet-stream";

    /// <summary>
    /// Inhalt als Base64-codierter String.
    /// </summary>
    public string ContentBase64 { get; set; } = string.Empty;
}
