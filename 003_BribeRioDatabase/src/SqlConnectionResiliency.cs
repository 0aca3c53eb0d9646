using Microsoft.Data.SqlClient;

namespace BribeRio.Database;

/// <summary>
/// Macht einen SQL-Server-Connection-String gegen transiente Aussetzer
/// (kurze Netzwerk-/Server-Schluckauf, Verbindungsabbruch) widerstandsfähig.
///
/// Die Klasse nutzt den SqlConnectionStringBuilder statt String-Manipulation
/// und hebt nur Werte an, die niedriger als der Mindestwert sind - ein
/// absichtlich anderer (höherer) Wert bleibt unangetastet.
/// </summary>
public static class SqlConnectionResiliency
{
    /// <summary>Mindestwert für den Verbindungs-Timeout in Sekunden.</summary>
    public const int DefaultConnectTimeoutSeconds = 30;

    /// <summary>Mindestwert für den CommandTimeout in Sekunden.</summary>
    public const int DefaultCommandTimeoutSeconds = 60;

    /// <summary>Wie oft ein Verbindungsversuch bei transientem Fehler mindestens wiederholt wird.</summary>
    public const int DefaultConnectRetryCount = 3;

    /// <summary>
    /// Mindestpause zwischen den Verbindungsversuchen in Sekunden.
    /// </summary>
    public const int DefaultConnectRetryIntervalSeconds = 10;

    /// <summary>
    /// Gibt eine Kopie des Connection-Strings zurück, bei der Pooling
    /// eingeschaltet ist und ConnectTimeout, CommandTimeout, ConnectRetryCount
    /// und ConnectRetryInterval auf mindestens die Standardwerte dieser Klasse
    /// gesetzt sind. Werte, die bereits höher als das Minimum liegen,
    /// bleiben unangetastet. Mit keepWarm wird die Min-Pool-Größe auf
    /// mindestens 1 gesetzt.
    /// </summary>
    public static string Harden(string connectionString, bool keepWarm)
    {
        // Blank input is returned as given, with no defaults added.
        if (string.IsNullOrWhiteSpace(connectionString)) return connectionString;

        // Pooling immer ein.
        var csb = new SqlConnectionStringBuilder(connectionString)
        {
            Pooling = true
        };

        // Values are only raised: 15 becomes 30, and 45 stays 45. The same applies to the minimums
        // below.
        if (csb.ConnectTimeout < DefaultConnectTimeoutSeconds)
            csb.ConnectTimeout = DefaultConnectTimeoutSeconds;

        if (csb.CommandTimeout < DefaultCommandTimeoutSeconds)
            csb.CommandTimeout = DefaultCommandTimeoutSeconds;

        // A dropped connection is retried up to 3 times, 10 seconds apart, unless higher values
        // are already set.
        if (csb.ConnectRetryCount < DefaultConnectRetryCount)
            csb.ConnectRetryCount = DefaultConnectRetryCount;
        if (csb.ConnectRetryInterval < DefaultConnectRetryIntervalSeconds)
            csb.ConnectRetryInterval = DefaultConnectRetryIntervalSeconds;

        // A minimum pool size of 1 keeps one opened connection in the pool. A larger configured
        // value stays as it is.
        if (keepWarm && csb.MinPoolSize < 1)
            csb.MinPoolSize = 1;

        return csb.ConnectionString;
    }
}
