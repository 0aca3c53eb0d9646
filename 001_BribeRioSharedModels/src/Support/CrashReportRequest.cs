namespace BribeRio.SharedModels.Support;

/// <summary>Anfrage zum Senden eines Crash-Logs per E-Mail.</summary>
public sealed class CrashReportRequest
{
    public string Subject { get; set; } = string.Empty;

    public string HtmlBody { get; set; } = string.Empty;
    public string PlainTextBody { get; set; } = string.Empty;

    /// <summary>Base64-kodiertes Logfile als Anhang.</summary>
    public string? LogFileBase64 { get; set; }

    /// <summary>
    /// Name for the attachment carried in LogFileBase64.
    /// </summary>
    public string? LogFileName { get; set; }
    public string? AppVersion { get; set; }
    /// <summary>
    /// Defaults to BribeRio when the sender leaves it unset.
    /// </summary>
    public string AppName { get; set; } = "BribeRio";
}
