namespace BribeRio.SharedModels;

/// <summary>
/// Die Einstellungen des Programms (je Firma gespeichert in Firma_Einstellungen.AppConfig).
/// Hier stehen die Glieder, die ihre Aufrufer lesen und schreiben.
/// </summary>
public partial class AppConfig
{
    /// <summary>Die Firma, zu der diese Einstellungen gehören (beim Lesen gesetzt).</summary>
    public int ZugehoerigeFirmaId { get; set; }

    /// <summary>Noch nie aus der Datenbank geladen: ein leerer Platzhalter.</summary>
    public bool IstPlatzhalter { get; set; }

    // SQL-Server-Zugang (SqlServerConnectionService.FromAppConfig / WriteToAppConfig)
    public string? SqlServerInstance { get; set; }
    public string? SqlServerDatabaseName { get; set; }
    /// <summary>"Windows" oder "SqlLogin".</summary>
    public string? SqlServerAuthMode { get; set; }
    public string? SqlServerUsername { get; set; }
    public string? SqlServerPassword { get; set; }
    public string? SqlServerDatabasePath { get; set; }
}
