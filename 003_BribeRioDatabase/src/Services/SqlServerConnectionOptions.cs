using BribeRio.SharedModels;

namespace BribeRio.Database.Services;

/// <summary>Die Zugangsdaten zu einem SQL Server: Instanz, Datenbank und Anmeldung (<see cref="SqlServerConnectionService"/>).</summary>
public sealed class SqlServerConnectionOptions
{
    public string DataSource { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public SqlAuthMode AuthMode { get; set; } = SqlAuthMode.Windows;
    public string? Username { get; set; }
    public string? Password { get; set; }
    /// <summary>Sekunden bis zum Abbruch des Verbindungsaufbaus.</summary>
    public int ConnectTimeout { get; set; } = 15;
    /// <summary>Ordner der Datenbankdateien, soweit vorgegeben.</summary>
    public string? DatabasePath { get; set; }
}

/// <summary>Ergebnis von Prüfen oder Anlegen einer Datenbank.</summary>
public sealed class DatabaseInitializationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>Die Datenbank war schon da.</summary>
    public bool AlreadyExisted { get; set; }
}

/// <summary>Ergebnis eines Verbindungstests, mit den Angaben des Servers, soweit gelesen.</summary>
public sealed class ConnectionTestResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string? ServerVersion { get; set; }
    public string? Edition { get; set; }
    public bool? ServiceBrokerEnabled { get; set; }
}
