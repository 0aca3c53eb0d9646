/*
 * Feedback message with a type, a description, optional sender details and any number of
 * Base64-encoded file attachments.
 */
namespace BribeRio.SharedModels.Support;

/// <summary>Feedback-Anfrage an das Backend.</summary>
public sealed class FeedbackRequest
{
    public string Typ { get; set; } = string.Empty;

    public string Beschreibung { get; set; } = string.Empty;

    public string? AbsenderEmail { get; set; }

    public string? MachineName { get; set; }

    public string? UserName { get; set; }

    /// <summary>
    /// Starts as an empty list, so callers can add attachments without a null check.
    /// </summary>
    public List<FeedbackAttachment> Attachments { get; set; } = new();
}
