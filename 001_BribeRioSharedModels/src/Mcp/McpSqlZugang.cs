using System.Text.Json;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Der SQL-Server-Zugang (Benutzername und Kennwort), den BribeRio an BribeRio für Claude übergibt.
/// Das Kennwort erscheint nicht in <see cref="ToString"/>.
/// </summary>
public sealed record McpSqlZugang(string Benutzer, string Kennwort)
{
	/// <summary>Befehl im MCP-Kanal, mit dem der Zugang übergeben wird.</summary>
	public const string Befehl = "mcp_sql_zugang";

	/// <summary>Mindestfassung von BribeRio AI (MCP) für die Anmeldung mit Benutzername und Kennwort.</summary>
	public const string AbServerFassung = "0.22.0";

	/// <summary>Hinweis für den Nutzer, wenn die installierte MCP-Fassung dafür zu alt ist.</summary>
	public const string ServerZuAltMeldung = "BribeRio ist am SQL Server mit Benutzername und Kennwort angemeldet. Dafür ist BribeRio AI (MCP) ab Version " + AbServerFassung + " erforderlich. Bitte in BribeRio unter Einstellungen → BribeRio AI (MCP) aktualisieren und das KI-Programm neu starten.";

	/// <summary>
	/// Only the user name is printed, so logs or debugger output built from ToString never show the
	/// password. Record equality still compares Kennwort.
	/// </summary>
	public override string ToString() => $"{nameof(McpSqlZugang)} {{ {nameof(Benutzer)} = {Benutzer} }}";
}

/// <summary>
/// Eine Verbindung des KI-Programms zum MCP-Dienst: Prozess, Startzeit und die gemeldeten Fassungen.
/// </summary>
public sealed record McpVerbindung(int Pid, DateTimeOffset Start, string? Client = null, string? ClientVersion = null, string? ServerVersion = null);
