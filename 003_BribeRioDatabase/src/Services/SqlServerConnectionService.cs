/*
 * Turns SqlServerConnectionOptions into SqlClient connection strings, copies them to and from
 * AppConfig, and runs setup work against SQL Server: connection and reachability probes, existence
 * checks, database creation and per-login user mapping. BuildCsb is the single place where options
 * become a connection string; the public builders add validation and pick either the target
 * database or master as catalog. Reachability probes, existence checks, creation, listing and user
 * mapping connect to master and address the target database by name. The async operations report
 * failures through result objects, empty lists or null instead of throwing, except
 * AutoBuildLocalConnectionStringAsync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.Services;

/// <summary>
/// Bildet globale Zugangsdaten ([SqlServerConnectionOptions]) auf Provider-
/// spezifische Verbindungszeichenfolgen ab, überträgt sie in die
/// [AppConfig] und stellt Verbindungs-/Setup-Funktionen bereit.
///
/// <para>
/// Scope: das Backend ist schema-basiert — alle Tabellen leben innerhalb
/// einer einzelnen Datenbank. Diese Datenbank wird explizit ausgewählt
/// (Admin-Mode oder Connection-Screen) oder beim ersten Start automatisch
/// angelegt.
/// </para>
/// </summary>
public static class SqlServerConnectionService
{
    /// <summary>
    /// Standard-Kandidatenliste für <see cref="DetectBestLocalDataSourceAsync"/>.
    /// Reihenfolge: SQLEXPRESS01 vor SQLEXPRESS vor LocalDB.
    /// </summary>
    public static readonly string[] DefaultLocalCandidates = new[]
    {
        @"127.0.0.1\SQLEXPRESS01",
        @"127.0.0.1\SQLEXPRESS",
        @".\SQLEXPRESS01",
        @".\SQLEXPRESS",
        @"(localdb)\MSSQLLocalDB"
    };

    // ------------------------------------------------------------------ //
    //  Connection String Building
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Baut eine Microsoft.Data.SqlClient-Connection-String aus den global
    /// konfigurierten Zugangsdaten. Die Ziel-Datenbank ist in der Connection-
    /// String enthalten.
    /// </summary>
    public static string BuildConnectionString(SqlServerConnectionOptions opts)
    {
        // Null is rejected before ValidateOptions runs, because ValidateOptions reads
        // opts.DataSource without its own null check and would otherwise fail with
        // NullReferenceException.
        if (opts is null) throw new ArgumentNullException(nameof(opts));
        ValidateOptions(opts, requireDatabase: true);
        // The validated DatabaseName becomes InitialCatalog, so opening a connection with this
        // string fails while that database does not exist yet; EnsureDatabaseExistsAsync creates
        // it.
        return BuildCsb(opts, catalog: opts.DatabaseName).ConnectionString;
    }

    /// <summary>
    /// Baut eine Connection-String, die auf die master-Datenbank zeigt.
    /// </summary>
    public static string BuildMasterConnectionString(SqlServerConnectionOptions opts)
    {
        if (opts is null) throw new ArgumentNullException(nameof(opts));
        // The database name is not required here, so this works before a database has been chosen
        // or created.
        ValidateOptions(opts, requireDatabase: false);
        return BuildCsb(opts, catalog: "master").ConnectionString;
    }

    /// <summary>Gibt sowohl die DB-spezifische als auch die master-Connection zurück.</summary>
    public static (string Master, string Active) BuildBothConnectionStrings(SqlServerConnectionOptions opts)
        => (BuildMasterConnectionString(opts), BuildConnectionString(opts));

    // ------------------------------------------------------------------ //
    //  Parsing / Mapping
    // ------------------------------------------------------------------ //

    /// <summary>Liest eine bestehende Connection-String zurück in <see cref="SqlServerConnectionOptions"/>.</summary>
    public static SqlServerConnectionOptions ParseConnectionString(string connectionString)
    {
        // Empty or whitespace input is rejected up front; malformed text that is not empty makes
        // the SqlConnectionStringBuilder constructor throw instead.
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("Connection string is empty.", nameof(connectionString));

        var csb = new SqlConnectionStringBuilder(connectionString);
        // Integrated Security decides the auth mode, and in Windows mode user and password are set
        // to null. DatabasePath has no connection-string keyword, so it stays unset on the parsed
        // options.
        return new SqlServerConnectionOptions
        {
            DataSource = csb.DataSource,
            DatabaseName = csb.InitialCatalog,
            AuthMode = csb.IntegratedSecurity ? SqlAuthMode.Windows : SqlAuthMode.SqlLogin,
            Username = csb.IntegratedSecurity ? null : csb.UserID,
            Password = csb.IntegratedSecurity ? null : csb.Password,
            ConnectTimeout = csb.ConnectTimeout
        };
    }

    /// <summary>Erstellt SqlServerConnectionOptions aus den globalen AppConfig-SQL-Feldern.</summary>
    public static SqlServerConnectionOptions FromAppConfig(AppConfig cfg)
    {
        if (cfg is null) throw new ArgumentNullException(nameof(cfg));
        // Only the exact, case-sensitive text "SqlLogin" selects SQL authentication; null or any
        // other value, for example "sqllogin", falls back to Windows. A missing database name
        // becomes "BribeRio", and a missing instance becomes "", which ValidateOptions rejects.
        return new SqlServerConnectionOptions
        {
            DataSource = cfg.SqlServerInstance ?? "",
            DatabaseName = cfg.SqlServerDatabaseName ?? "BribeRio",
            AuthMode = cfg.SqlServerAuthMode == "SqlLogin"
                ? SqlAuthMode.SqlLogin
                : SqlAuthMode.Windows,
            Username = cfg.SqlServerUsername,
            Password = cfg.SqlServerPassword,
            DatabasePath = cfg.SqlServerDatabasePath
        };
    }

    /// <summary>Schreibt die Optionen zurück in <see cref="AppConfig"/>.</summary>
    public static void WriteToAppConfig(AppConfig cfg, SqlServerConnectionOptions opts)
    {
        if (cfg is null) throw new ArgumentNullException(nameof(cfg));
        if (opts is null) throw new ArgumentNullException(nameof(opts));

        cfg.SqlServerInstance = opts.DataSource;
        cfg.SqlServerDatabaseName = opts.DatabaseName;
        // Mirrors FromAppConfig: the enum is stored as the text "SqlLogin" or "Windows", which
        // FromAppConfig maps back to the same mode.
        cfg.SqlServerAuthMode = opts.AuthMode == SqlAuthMode.SqlLogin ? "SqlLogin" : "Windows";
        // Bei Windows-Auth: Credentials explizit leeren (keine stale Werte aus früheren SQL-Login-Sessions)
        cfg.SqlServerUsername = opts.AuthMode == SqlAuthMode.SqlLogin ? opts.Username : null;
        cfg.SqlServerPassword = opts.AuthMode == SqlAuthMode.SqlLogin ? opts.Password : null;
        cfg.SqlServerDatabasePath = opts.DatabasePath;
    }

    /// <summary>Löscht alle SQL-Server-Einstellungen aus <see cref="AppConfig"/>.</summary>
    public static void ClearAppConfig(AppConfig cfg)
    {
        // A null config is ignored here, whereas the other AppConfig methods throw
        // ArgumentNullException.
        if (cfg is null) return;
        cfg.SqlServerInstance = null;
        cfg.SqlServerDatabaseName = null;
        cfg.SqlServerAuthMode = null;
        cfg.SqlServerUsername = null;
        cfg.SqlServerPassword = null;
        cfg.SqlServerDatabasePath = null;
    }

    // ------------------------------------------------------------------ //
    //  Validation
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Prüft ob ein Datenbankname für SQL Server sicher ist.
    /// Erlaubt nur: Buchstaben, Ziffern, Unterstrich, Bindestrich.
    /// </summary>
    public static bool IsValidDatabaseName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Every character must pass, and char.IsLetterOrDigit also accepts non-ASCII letters and
        // digits. Example: "BribeRio_2" and "my-db" pass, "my db" and "a;b" fail.
        return name.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-');
    }

    /// <summary>Bereinigt einen Datenbanknamen auf SQL-sichere Zeichen.</summary>
    public static string SanitizeDatabaseName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        // Drops disallowed characters instead of rejecting the name, so "Bribe Rio!" becomes
        // "BribeRio"; a name made only of disallowed characters yields "".
        return new string(name.Where(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-').ToArray());
    }

    /// <summary>Prüft ein <see cref="SqlServerConnectionOptions"/> auf Vollständigkeit.</summary>
    public static void ValidateOptions(SqlServerConnectionOptions opts, bool requireDatabase = true)
    {
        // Checks run in this order and the first failure throws, so options with both an empty
        // server and an empty name report only the server. opts must not be null.
        if (string.IsNullOrWhiteSpace(opts.DataSource))
            throw new ArgumentException("Server/Instanz darf nicht leer sein.");
        if (requireDatabase && string.IsNullOrWhiteSpace(opts.DatabaseName))
            throw new ArgumentException("Datenbankname darf nicht leer sein.");
        // Skipped when requireDatabase is false, so master connections accept any stored name
        // without checking it.
        if (requireDatabase && !IsValidDatabaseName(opts.DatabaseName))
            throw new ArgumentException($"Ungültiger Datenbankname: '{opts.DatabaseName}'. Erlaubt sind Buchstaben, Zahlen, Unterstrich und Bindestrich.");
        // A SQL login needs a user name, but no password is demanded; BuildCsb passes a missing
        // password on as "".
        if (opts.AuthMode == SqlAuthMode.SqlLogin && string.IsNullOrWhiteSpace(opts.Username))
            throw new ArgumentException("Bei SQL Login muss ein Benutzername angegeben werden.");
    }

    // ------------------------------------------------------------------ //
    //  Verbindungstest
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Öffnet eine echte Verbindung gegen die Ziel-Datenbank.
    /// Quote: https://learn.microsoft.com/en-us/dotnet/api/microsoft.data.sqlclient.sqlconnection
    /// </summary>
    public static async Task<ConnectionTestResult> TestConnectionAsync(
        SqlServerConnectionOptions opts, CancellationToken ct = default)
    {
        try
        {
            // Incomplete options throw ArgumentException here, which the first catch below turns
            // into a failed result carrying the plain message.
            ValidateOptions(opts);
            var connStr = BuildConnectionString(opts);

            await using var con = new SqlConnection(connStr);
            // Opens against the target catalog, not master, so a missing database or a login
            // without access to it fails here with a SqlException.
            await con.OpenAsync(ct);

            // Server-Metadaten sammeln
            string? version = null, edition = null;
            bool? brokerEnabled = null;
            try
            {
                // One row from sys.databases for the current database supplies is_broker_enabled,
                // while SERVERPROPERTY adds version and edition to that same row.
                await using var cmd = new SqlCommand(
                    @"SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)),
                                 CAST(SERVERPROPERTY('Edition') AS nvarchar(200)),
                                 is_broker_enabled
                          FROM sys.databases
                          WHERE name = DB_NAME()", con);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                if (await r.ReadAsync(ct))
                {
                    version = r.IsDBNull(0) ? null : r.GetString(0);
                    edition = r.IsDBNull(1) ? null : r.GetString(1);
                    // A NULL flag is reported as false; brokerEnabled stays null only when no row
                    // was read or the query threw.
                    brokerEnabled = !r.IsDBNull(2) && r.GetBoolean(2);
                }
            }
            catch { /* Metadaten optional */ }

            // Reached even when the metadata query threw, because that failure is swallowed; the
            // three metadata fields are then null and Success is still true.
            return new ConnectionTestResult
            {
                Success = true,
                Message = $"Verbindung erfolgreich. Server: {con.DataSource}, Datenbank: {con.Database}",
                ServerVersion = version,
                Edition = edition,
                ServiceBrokerEnabled = brokerEnabled
            };
        }
        catch (ArgumentException ex)
        {
            return new ConnectionTestResult { Success = false, Message = ex.Message };
        }
        catch (SqlException ex)
        {
            // Server and network errors get the "SQL Fehler:" prefix, while validation messages
            // from the catch above carry no prefix.
            return new ConnectionTestResult { Success = false, Message = $"SQL Fehler: {ex.Message}" };
        }
        catch (Exception ex)
        {
            // Everything else, including OperationCanceledException from ct, ends here, so
            // cancellation yields a failed result rather than an exception.
            return new ConnectionTestResult { Success = false, Message = $"Fehler: {ex.Message}" };
        }
    }

    /// <summary>
    /// Prüft nur, ob der SQL-Server (Instanz) erreichbar ist — ohne auf die
    /// Ziel-Datenbank zu testen.
    /// </summary>
    public static async Task<ConnectionTestResult> TestServerConnectivityAsync(
        SqlServerConnectionOptions opts, CancellationToken ct = default)
    {
        try
        {
            ValidateOptions(opts, requireDatabase: false);
            var connStr = BuildMasterConnectionString(opts);

            // Linking keeps the caller's token in effect while adding a local deadline; disposing
            // the source at method end stops its timer.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The deadline is ConnectTimeout but at least 3 seconds: a timeout of 2 gives 3
            // seconds, 15 gives 15. The connection string's own timeout comes from BuildCsb with a
            // floor of 2.
            cts.CancelAfter(TimeSpan.FromSeconds(Math.Max(opts.ConnectTimeout, 3)));

            await using var con = new SqlConnection(connStr);
            await con.OpenAsync(cts.Token);
            // A trivial round trip shows the server answers queries after login; the 2-second
            // command timeout keeps the probe short.
            await using var cmd = new SqlCommand("SELECT 1", con) { CommandTimeout = 2 };
            await cmd.ExecuteScalarAsync(cts.Token);

            return new ConnectionTestResult
            {
                Success = true,
                Message = $"Server {con.DataSource} erreichbar."
            };
        }
        catch (Exception ex)
        {
            // Every failure, including validation errors and the deadline cancellation, returns
            // the raw exception message without a prefix.
            return new ConnectionTestResult { Success = false, Message = ex.Message };
        }
    }

    // ------------------------------------------------------------------ //
    //  Datenbank-Management
    // ------------------------------------------------------------------ //

    /// <summary>Prüft ob die konfigurierte Datenbank existiert.</summary>
    public static async Task<DatabaseInitializationResult> CheckDatabaseExistsAsync(
        SqlServerConnectionOptions opts, CancellationToken ct = default)
    {
        try
        {
            // The name is validated even though the query runs on master, so invalid names fail
            // here instead of being looked up.
            ValidateOptions(opts, requireDatabase: true);
            var connStr = BuildMasterConnectionString(opts);

            await using var con = new SqlConnection(connStr);
            await con.OpenAsync(ct);

            await using var cmd = new SqlCommand(
                "SELECT 1 FROM sys.databases WHERE name = @db;", con);
            cmd.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = opts.DatabaseName;
            // ExecuteScalar returns null when sys.databases has no matching row, so any non-null
            // value means the database exists. Success only says the query ran; AlreadyExisted
            // carries the answer.
            var exists = await cmd.ExecuteScalarAsync(ct) is not null;

            return new DatabaseInitializationResult
            {
                Success = true,
                AlreadyExisted = exists,
                Message = exists
                    ? $"Datenbank '{opts.DatabaseName}' existiert."
                    : $"Datenbank '{opts.DatabaseName}' existiert nicht."
            };
        }
        catch (Exception ex)
        {
            return new DatabaseInitializationResult { Success = false, Message = $"Fehler: {ex.Message}" };
        }
    }

    /// <summary>
    /// Legt die Datenbank an falls sie noch nicht existiert.
    /// Falls SQL Login konfiguriert ist, erhält das Login zusätzlich
    /// Zugriff auf die Datenbank.
    /// </summary>
    public static async Task<DatabaseInitializationResult> EnsureDatabaseExistsAsync(
        SqlServerConnectionOptions opts, CancellationToken ct = default)
    {
        try
        {
            ValidateOptions(opts, requireDatabase: true);

            // The filtered name is used for every later SQL step; once ValidateOptions has
            // accepted the name, filtering leaves it unchanged.
            var safeName = SanitizeDatabaseName(opts.DatabaseName);
            if (string.IsNullOrWhiteSpace(safeName))
            {
                return new DatabaseInitializationResult
                {
                    Success = false,
                    Message = "Ungültiger Datenbankname."
                };
            }

            // Creation and user mapping need server scope, so this connects to master rather than
            // to a database that may not exist yet.
            var connStr = BuildMasterConnectionString(opts);

            await using var con = new SqlConnection(connStr);
            await con.OpenAsync(ct);

            // 1. Existenz prüfen (parametrisiert)
            var alreadyExisted = false;
            {
                // The block scope disposes the check command before the CREATE command runs on the
                // same connection.
                await using var checkCmd = new SqlCommand(
                    "SELECT 1 FROM sys.databases WHERE name = @db;", con);
                checkCmd.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = safeName;
                var result = await checkCmd.ExecuteScalarAsync(ct);
                alreadyExisted = result is not null;
            }

            // 2. CREATE DATABASE (parametrisiert)
            if (!alreadyExisted)
            {
                // CREATE DATABASE takes no parameter for the name, so the name is passed as a
                // parameter and spliced into dynamic SQL through QUOTENAME, which brackets it and
                // doubles any closing bracket.
                var createSql = @"
DECLARE @db sysname = @dbName;
DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@db) + N';';
EXEC (@sql);";
                await using var createCmd = new SqlCommand(createSql, con);
                createCmd.Parameters.Add("@dbName", SqlDbType.NVarChar, 128).Value = safeName;
                await createCmd.ExecuteNonQueryAsync(ct);
            }

            // 3. Falls SQL Login: sicherstellen, dass das Login Zugriff auf die DB hat
            if (opts.AuthMode == SqlAuthMode.SqlLogin &&
                !string.IsNullOrWhiteSpace(opts.Username))
            {
                // Runs whether or not the database was just created, so an existing database also
                // gets the login mapped; errors inside are swallowed and do not change the result.
                await EnsureLoginHasDatabaseAccessAsync(con, safeName, opts.Username, ct);
            }

            return new DatabaseInitializationResult
            {
                Success = true,
                AlreadyExisted = alreadyExisted,
                Message = alreadyExisted
                    ? $"Datenbank '{safeName}' existiert bereits."
                    : $"Datenbank '{safeName}' erfolgreich angelegt."
            };
        }
        catch (SqlException ex)
        {
            // The SQL error number is kept in the message, so different server errors can be told
            // apart.
            return new DatabaseInitializationResult { Success = false, Message = $"SQL Fehler: {ex.Number} - {ex.Message}" };
        }
        catch (Exception ex)
        {
            return new DatabaseInitializationResult { Success = false, Message = $"Fehler: {ex.Message}" };
        }
    }

    /// <summary>Listet alle benutzerdefinierten Datenbanken auf dem Server auf.</summary>
    public static async Task<List<string>> ListAllDatabasesAsync(
        SqlServerConnectionOptions opts, CancellationToken ct = default)
    {
        try
        {
            // BuildMasterConnectionString validates server and login, so incomplete options throw
            // here and end in the catch below.
            var connStr = BuildMasterConnectionString(opts);
            await using var con = new SqlConnection(connStr);
            await con.OpenAsync(ct);

            // database_id greater than 4 leaves out the first four databases, which the summary
            // counts as not user-defined; names come back sorted.
            await using var cmd = new SqlCommand(
                @"SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name;", con);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            var list = new List<string>();
            while (await reader.ReadAsync(ct)) list.Add(reader.GetString(0));
            return list;
        }
        catch
        {
            // Any failure, whether validation, connection or query, yields an empty list, so
            // callers cannot tell an unreachable server from a server without user databases.
            return new List<string>();
        }
    }

    // ------------------------------------------------------------------ //
    //  Auto-Discovery
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Probiert <see cref="DefaultLocalCandidates"/> der Reihe nach und gibt
    /// die erste erreichbare Instanz zurück (null = keine gefunden).
    /// </summary>
    public static async Task<string?> DetectBestLocalDataSourceAsync(
        SqlAuthMode authMode = SqlAuthMode.Windows,
        string? username = null, string? password = null,
        CancellationToken ct = default)
    {
        foreach (var ds in DefaultLocalCandidates)
        {
            // Probes use master as catalog and a 2-second connect timeout;
            // TestServerConnectivityAsync then applies its 3-second cancel floor.
            var test = new SqlServerConnectionOptions
            {
                DataSource = ds, DatabaseName = "master",
                AuthMode = authMode, Username = username, Password = password,
                ConnectTimeout = 2
            };
            // Candidates are tried one after another in array order, so the first reachable entry
            // wins even if a later one would also answer. With SQL login and no user name, every
            // probe fails validation and the result is null.
            if ((await TestServerConnectivityAsync(test, ct)).Success) return ds;
        }
        return null;
    }

    /// <summary>
    /// Erkennt einen lokalen SQL-Server, legt die Datenbank an und gibt eine
    /// fertig nutzbare Connection-String zurück (für den First-Run-Fallback).
    /// </summary>
    public static async Task<string> AutoBuildLocalConnectionStringAsync(
        string databaseName = "BribeRio",
        CancellationToken ct = default)
    {
        // Only Windows authentication is used for discovery and creation; finding no instance
        // throws before any database work starts.
        var dataSource = await DetectBestLocalDataSourceAsync(SqlAuthMode.Windows, ct: ct)
            ?? throw new InvalidOperationException(
                "Keine lokale SQL Server Instanz gefunden. Bitte SQL Server Express oder LocalDB installieren.");

        var opts = new SqlServerConnectionOptions
        {
            DataSource = dataSource,
            DatabaseName = databaseName,
            AuthMode = SqlAuthMode.Windows
        };

        // A failed creation is turned back into an exception carrying the result message, so this
        // method either returns a usable string or throws.
        var result = await EnsureDatabaseExistsAsync(opts, ct);
        if (!result.Success) throw new InvalidOperationException(result.Message);

        // Built only after the database exists, so the string's InitialCatalog can be opened right
        // away.
        return BuildConnectionString(opts);
    }

    // ------------------------------------------------------------------ //
    //  Security / Display
    // ------------------------------------------------------------------ //

    /// <summary>Maskiert das Passwort in einer Connection-String für Log-Ausgaben.</summary>
    public static string MaskConnectionString(string? connectionString)
    {
        // Missing and unparseable input get distinct placeholder texts instead of an exception, so
        // the method can be called directly when logging.
        if (string.IsNullOrWhiteSpace(connectionString)) return "(nicht konfiguriert)";
        try
        {
            var csb = new SqlConnectionStringBuilder(connectionString);
            // Only a non-empty password is replaced; the result is regenerated by the builder, so
            // keyword spelling and order may differ from the input.
            if (!string.IsNullOrWhiteSpace(csb.Password)) csb.Password = "*****";
            return csb.ConnectionString;
        }
        catch { return "(ungültig)"; }
    }

    // ------------------------------------------------------------------ //
    //  Setup & Setup Helpers
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Stellt sicher, dass ein expliziter SQL-Login Zugriff auf die DB hat.
    /// Falls das Login noch kein User-Mapping hat, wird es angelegt.
    /// </summary>
    public static async Task EnsureLoginAccessFromConnectionStringAsync(
        string? connectionString,
        CancellationToken ct = default)
    {
        // Only a SQL-login string naming a database leads to work; null, Windows authentication, a
        // missing user or a missing database all return silently.
        if (string.IsNullOrWhiteSpace(connectionString)) return;

        try
        {
            var opts = ParseConnectionString(connectionString);
            if (opts.AuthMode != SqlAuthMode.SqlLogin || string.IsNullOrWhiteSpace(opts.Username)) return;
            if (string.IsNullOrWhiteSpace(opts.DatabaseName)) return;

            var safeName = SanitizeDatabaseName(opts.DatabaseName);
            if (string.IsNullOrWhiteSpace(safeName)) return;

            // Connects to master with that same login, so the login must be able to open master
            // for the mapping step to run; any failure is swallowed below.
            var masterConnStr = BuildMasterConnectionString(opts);
            await using var con = new SqlConnection(masterConnStr);
            await con.OpenAsync(ct);
            await EnsureLoginHasDatabaseAccessAsync(con, safeName, opts.Username, ct);
        }
        catch
        {
            // Fehler sind nicht kritisch (z.B. Login existiert schon ohne DB-Zugriff)
        }
    }

    /// <summary>
    /// Stellt sicher, dass ein SQL-Login Zugriff auf die DB hat.
    /// Legt das Login falls nötig als User in der DB an.
    /// </summary>
    private static async Task EnsureLoginHasDatabaseAccessAsync(
        SqlConnection masterCon, string databaseName, string loginName,
        CancellationToken ct)
    {
        // Runs one batch on the master connection. First, a dynamic statement creates a user with
        // the login's name and adds it to db_owner, but only if the target database has no user of
        // that name yet. Then a second dynamic statement grants SUBSCRIBE QUERY NOTIFICATIONS. USE
        // inside each dynamic string switches database only for that EXEC, so the connection stays
        // on master. QUOTENAME(@login, '''') makes the login a quoted string literal for the WHERE
        // clause.
        try
        {
            // In der DB einen Benutzer anlegen falls noch nicht vorhanden
            var sql = @"
DECLARE @db   sysname = @dbName;
DECLARE @login sysname = @loginName;
DECLARE @sql  nvarchar(max);

-- Check if user already exists in the target database
SET @sql = N'
    IF NOT EXISTS (
        SELECT 1 FROM ' + QUOTENAME(@db) + N'.sys.database_principals
        WHERE name = ' + QUOTENAME(@login, '''') + N'
    )
    BEGIN
        USE ' + QUOTENAME(@db) + N';
        CREATE USER ' + QUOTENAME(@login) + N' FOR LOGIN ' + QUOTENAME(@login) + N';
        ALTER ROLE db_owner ADD MEMBER ' + QUOTENAME(@login) + N';
    END';

EXEC (@sql);

-- Grant SUBSCRIBE QUERY NOTIFICATIONS for SqlDependency / Service Broker
SET @sql = N'USE ' + QUOTENAME(@db) + N'; GRANT SUBSCRIBE QUERY NOTIFICATIONS TO ' + QUOTENAME(@login) + N';';
EXEC (@sql);";

            await using var cmd = new SqlCommand(sql, masterCon);
            cmd.Parameters.Add("@dbName", SqlDbType.NVarChar, 128).Value = databaseName;
            cmd.Parameters.Add("@loginName", SqlDbType.NVarChar, 128).Value = loginName;
            cmd.CommandTimeout = 10;
            // The grant runs on every call, including when the user already existed; an existing
            // user is not added to db_owner again.
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch
        {
            // Nicht werfen - das Login hat vielleicht schon Admin-Rechte
        }
    }

    /// <summary>
    /// Shared builder behind every connection string in this class; the catalog is passed in so the
    /// same login settings serve both the target database and master.
    /// </summary>
    private static SqlConnectionStringBuilder BuildCsb(
        SqlServerConnectionOptions opts, string catalog)
    {
        // Encryption is requested, while TrustServerCertificate accepts the server certificate
        // without chain validation. A ConnectTimeout below 2, such as 0, is raised to 2 seconds.
        var csb = new SqlConnectionStringBuilder
        {
            DataSource = opts.DataSource,
            InitialCatalog = catalog,
            TrustServerCertificate = true,
            Encrypt = true,
            Pooling = true,
            ConnectTimeout = Math.Max(opts.ConnectTimeout, 2)
        };

        // In Windows mode any stored user and password are left out of the string.
        if (opts.AuthMode == SqlAuthMode.Windows)
        {
            csb.IntegratedSecurity = true;
        }
        else
        {
            csb.IntegratedSecurity = false;
            // Null credentials are written as empty strings.
            csb.UserID = opts.Username ?? "";
            csb.Password = opts.Password ?? "";
        }

        return csb;
    }
}
