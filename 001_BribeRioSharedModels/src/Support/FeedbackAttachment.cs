/*
 * Single file attachment whose content travels as Base64 text, typed as generic binary unless set
 * otherwise.
 */
namespace BribeRio.SharedModels.Support;

public sealed class FeedbackAttachment
{
    public string FileName { get; set; } = string.Empty;

    public string ContentType { get; set; } = "application/octet-stream";

    /// <summary>Dateiinhalt als Base64-String.</summary>
    public string ContentBase64 { get; set; } = string.Empty;
}
