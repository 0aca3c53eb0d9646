/*
 * Checks for and creates SQL Server databases for the installer. Each method parses a server
 * connection string into connection options that name the target database, then passes them to
 * SqlServerConnectionService. Both methods return a (Result, Message) pair and do not throw: any
 * exception becomes Result false with an "Error:" message. SqlInstanceInfo and SqlDatabaseHit only
 * carry data about a server instance and a database found on it.
 */
using BribeRio.Database.Services;
using BribeRio.SharedModels;

namespace BribeRio.Installer.Services
{
    public static class SqlDatabaseProvisioning
    {
        public static async Task<(bool Result, string Message)> EnsureDatabaseExistsAsync(string serverConnectionString, string databaseName, CancellationToken ct = default)
        {
            // An empty or whitespace name is rejected before the service's own name check, so each
            // of the two failures returns its own message.
            if (string.IsNullOrWhiteSpace(databaseName))
            {
                return (false, "Database name is empty.");
            }

            if (!SqlServerConnectionService.IsValidDatabaseName(databaseName))
            {
                return (false, $"Invalid database name: '{databaseName}'.");
            }

            try
            {
                var serverOptions = SqlServerConnectionService.ParseConnectionString(serverConnectionString);
                // Only the server, authentication mode and credentials are taken from the parsed
                // string, and the database name comes from the parameter. ConnectTimeout is raised
                // to at least 10, so a parsed 5 becomes 10 and 30 stays 30.
                var options = new SqlServerConnectionOptions
                {
                    DataSource = serverOptions.DataSource,
                    DatabaseName = databaseName,
                    AuthMode = serverOptions.AuthMode,
                    Username = serverOptions.Username,
                    Password = serverOptions.Password,
                    ConnectTimeout = Math.Max(serverOptions.ConnectTimeout, 10)
                };

                var result = await SqlServerConnectionService.EnsureDatabaseExistsAsync(options, ct);
                if (!result.Success)
                {
                    return (false, result.Message);
                }
                // A database that already existed counts as ensured, just like a newly created one.
                return (true, result.Message);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Unlike EnsureDatabaseExistsAsync, this method does not validate the name and keeps the
        /// parsed timeout as it is.
        /// </summary>
        public static async Task<(bool Result, string Message)> DatabaseExistsAsync(string serverConnectionString, string databaseName, CancellationToken ct = default)
        {
            try
            {
                var serverOptions = SqlServerConnectionService.ParseConnectionString(serverConnectionString);
                var options = new SqlServerConnectionOptions
                {
                    DataSource = serverOptions.DataSource,
                    DatabaseName = databaseName,
                    AuthMode = serverOptions.AuthMode,
                    Username = serverOptions.Username,
                    Password = serverOptions.Password,
                    ConnectTimeout = serverOptions.ConnectTimeout
                };

                var result = await SqlServerConnectionService.CheckDatabaseExistsAsync(options, ct);
                // Result is AlreadyExisted alone, so a missing database gives false and only
                // Message tells the caller more.
                return (result.AlreadyExisted, result.Message);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}");
            }
        }
    }

    public sealed class SqlInstanceInfo
    {
        public string ServerName { get; init; } = "";
        public string? InstanceName { get; init; }
        public bool IsLocal { get; init; }
        /// <summary>
        /// A server "srv" with instance "inst" gives "srv\inst". A blank instance gives just "srv".
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(InstanceName)
            ? ServerName
            : ServerName + "\\" + InstanceName;
    }

    /// <summary>
    /// Version and Edition are nullable, so a found database can lack either of them.
    /// </summary>
    public sealed class SqlDatabaseHit
    {
        public SqlInstanceInfo Instance { get; init; } = new();
        public string DatabaseName { get; init; } = "";
        public Version? ProductVersion { get; init; }
        public string? Edition { get; init; }
    }
}
