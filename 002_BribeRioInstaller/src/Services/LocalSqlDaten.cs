namespace BribeRio.Installer.Services;

/// <summary>
/// Verbindungsdaten der lokalen SQL-Instanz.
/// </summary>
public sealed class LocalSqlDaten
{
    /// <summary>
    /// These default to "" rather than null.
    /// </summary>
    public string ConnectionString { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public DateTime SavedAt { get; set; }
}
