/*
 * Holds the current choice between the Supabase cloud backend and a local SQL Server, starting in
 * cloud mode, and raises ModeChanged after each switch. Local mode always carries connection
 * options, and switching to cloud clears them. SetFromString maps configuration text onto the two
 * setters, and the string properties render the current mode for display.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database.Services
{
    public sealed class DatabaseModeService
    {
        private DatabaseMode _mode = DatabaseMode.SupabaseCloud;
        private SqlServerConnectionOptions? _sqlOptions;

        public DatabaseMode CurrentMode => _mode;
        public bool IsLocal => _mode == DatabaseMode.SqlServerLocal;
        public bool IsCloud => _mode == DatabaseMode.SupabaseCloud;
        public SqlServerConnectionOptions? CurrentSqlOptions => _sqlOptions;

        public event EventHandler<DatabaseMode>? ModeChanged;

        public void SetLocalMode(SqlServerConnectionOptions opts)
        {
            _mode = DatabaseMode.SqlServerLocal;
            _sqlOptions = opts ?? throw new ArgumentNullException(nameof(opts));
            // Raised on every call, even when the mode was already local.
            ModeChanged?.Invoke(this, _mode);
        }

        public void SetCloudMode()
        {
            _mode = DatabaseMode.SupabaseCloud;
            _sqlOptions = null;
            ModeChanged?.Invoke(this, _mode);
        }

        public void SetFromString(string mode, SqlServerConnectionOptions? sqlOpts = null)
        {
            // Only "local" or "SqlServerLocal" in any casing selects local; any other text,
            // including null, falls back to cloud. Missing options become default options.
            if (string.Equals(mode, "local", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mode, "SqlServerLocal", StringComparison.OrdinalIgnoreCase))
            {
                SetLocalMode(sqlOpts ?? new SqlServerConnectionOptions());
            }
            else
            {
                SetCloudMode();
            }
        }

        public string ModeString => IsLocal ? "local" : "cloud";
        public string ModeLabel => IsLocal ? "SQL Server (Lokal)" : "Cloud-Modus (Supabase)";
        public string ModeDescription => IsLocal
            ? "Sie verwenden aktuell einen lokalen SQL Server als Datenbank."
            : "Sie verwenden aktuell den Cloud-Dienst Supabase. SQL Server ist nicht aktiv.";
    }
}
