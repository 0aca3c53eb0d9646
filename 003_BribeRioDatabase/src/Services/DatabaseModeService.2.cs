using BribeRio.SharedModels;

namespace BribeRio.Database.Services
{
    /// <summary>
    /// Service that holds the current database mode (cloud vs SQL server)
    /// and publishes changes to interested parties.
    /// </summary>
    public sealed class DatabaseModeService
    {
        private SqlServerConnectionOptions? _sqlOptions;
        private DatabaseMode _mode = DatabaseMode.Cloud;

        /// <summary>
        /// Current database mode.
        /// </summary>
        public DatabaseMode CurrentMode => _mode;

        /// <summary>
        /// Raised when <see cref="CurrentMode"/> changes.
        /// </summary>
        public event EventHandler<DatabaseMode>? ModeChanged;

        /// <summary>
        /// Returns <c>true</c> when running in local SQL Server mode.
        /// </summary>
        public bool IsLocal => _mode == DatabaseMode.SqlServerLocal;

        /// <summary>
        /// Returns <c>true</c> when running in cloud mode.
        /// </summary>
        public bool IsCloud => _mode == DatabaseMode.Cloud;

        /// <summary>
        /// Switch to local SQL-server mode and record the options.
        /// </summary>
        public void SetLocalMode(SqlServerConnectionOptions opts)
        {
            // The event is raised even if the mode did not change.
            _mode = DatabaseMode.SqlServerLocal;
            _sqlOptions = opts ?? throw new ArgumentNullException(nameof(opts));
            ModeChanged?.Invoke(this, _mode);
        }

        /// <summary>
        /// Switch back to cloud mode.
        /// </summary>
        public void SetCloudMode()
        {
            _mode = DatabaseMode.Cloud;
            _sqlOptions = null;
            ModeChanged?.Invoke(this, _mode);
        }

        /// <summary>
        /// Returns the SQL options used when in local mode, or <c>null</c> for cloud mode.
        /// </summary>
        public SqlServerConnectionOptions? CurrentSqlOptions => _sqlOptions;

        /// <summary>
        /// Helper to map string value (eg from settings) to mode.
        /// </summary>
        public void SetFromString(string mode, SqlServerConnectionOptions? sqlOpts = null)
        {
            if (string.Equals(mode, "local", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mode, nameof(DatabaseMode.SqlServerLocal), StringComparison.OrdinalIgnoreCase))
            {
                // Accepts "local" or the enum name in any casing; any other value, including null,
                // selects cloud mode. Missing options become default options.
                SetLocalMode(sqlOpts ?? new SqlServerConnectionOptions());
            }
            else
            {
                SetCloudMode();
            }
        }

        /// <summary>
        /// Provides the string representation that can be stored in settings.
        /// </summary>
        public string ModeString => IsLocal ? "local" : "cloud";

        /// <summary>
        /// User-facing German text for display; ModeString, not these labels, is the value meant
        /// for storing in settings.
        /// </summary>
        public string ModeLabel => IsLocal ? "SQL Server (Lokal)" : "Cloud-Modus (Supabase)";

        public string ModeDescription => IsLocal
            ? "Sie verwenden aktuell einen lokalen SQL Server als Datenbank."
            : "Sie verwenden aktuell den Cloud-Dienst Supabase. SQL Server ist nicht aktiv.";
    }
}
