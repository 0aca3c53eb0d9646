namespace BribeRio.SharedModels.Support;

/// <summary>
/// Anfrage zum versenden einer Absturzmeldung inklusive vorverarbeiteter Mail.
/// </summary>
public sealed class CrashReportRequest
{
    /// <summary>
    /// Vor-gerenderter Betreff der E-Mail.
    /// </summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>
    /// Vor-gerenderter HTML-Body der E-Mail.
    /// </summary>
    public string HtmlBody { get; set; } = string.Empty;

    /// <summary>
    /// Vor-gerenderter Plain-Text-Body der E-Mail.
    /// </summary>
    public string PlainTextBody { get; set; } = string.Empty;

    /// <summary>
    /// Optionale Log-Datei als Base64-String.
    /// </summary>
    public string? LogFileBase64 { get; set; }

    /// <summary>
    /// Dateiname fuer den Log-Anhang.
    /// </summary>
    public string? LogFileName { get; set; }

    /// <summary>
    /// Anwendung (Default: "BribeRio").
    /// </summary>
    public string AppName { get; set; } = "BribeRio";

    /// <summary>
    /// Version fuer die Anzeige im Betreff/Header.
    /// </summary>
    public string? AppVersion { get; set; }
}
