namespace BribeRio.SharedModels.Mcp;

/// <summary>Ordner und Pfade der Umgebung, einmal geholt, damit die Logik selbst testbar bleibt.</summary>
public sealed record KiUmgebung(
    string Benutzerordner,
    string AppData,
    string LocalAppData,
    string? CodexHome = null,
    string? ClaudeConfigDir = null)
{
    /// <summary>Die laufende Umgebung.</summary>
    public static KiUmgebung Aktuell() => new(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        Leer(System.Environment.GetEnvironmentVariable("CODEX_HOME")),
        Leer(System.Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR")));

    /// <summary>
    /// Aus den zwei bekannten Basispfaden den Benutzerordner ableiten, für die Tests.
    /// </summary>
    public static KiUmgebung Aus(string appData, string localAppData) => new(
        System.IO.Directory.GetParent(System.IO.Path.TrimEndingDirectorySeparator(localAppData))?.Parent?.FullName
            ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
        appData,
        localAppData);

    /// <summary>
    /// A variable that is set but blank or whitespace-only becomes null, so it behaves exactly like
    /// an unset one; otherwise surrounding whitespace is removed, e.g. " C:\x " becomes "C:\x".
    /// </summary>
    private static string? Leer(string? wert) => string.IsNullOrWhiteSpace(wert) ? null : wert.Trim();
}
