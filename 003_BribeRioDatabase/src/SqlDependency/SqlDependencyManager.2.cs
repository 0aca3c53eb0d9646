/*
 * Keeps a reference count for each connection string so that SqlDependency.Start runs only for the
 * first user and SqlDependency.Stop only for the last. Example: two watchers on one string give
 * counts 1 then 2, and two releases give 1, then removal and Stop.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlDependency
{
    internal static class SqlDependencyManager
    {
        private static readonly ConcurrentDictionary<string, int> _refCounts = new();

        public static void Acquire(string connectionString)
        {
            // The count becomes 1 only when the key was absent, so only that call starts the
            // listener.
            if (_refCounts.AddOrUpdate(connectionString, 1, (_, c) => c + 1) == 1)
            {
                try
                {
                    // Startet intern je ConnectionString nur einmal
                    Microsoft.Data.SqlClient.SqlDependency.Start(connectionString);
                }
                catch (Exception)
                {
                    // Falls Start fehlschlägt, Eintrag wieder entfernen
                    _refCounts.TryRemove(connectionString, out _);
                }
            }
        }

        /// <summary>
        /// A string that was never acquired is ignored.
        /// </summary>
        public static void Release(string connectionString)
        {
            if (!_refCounts.TryGetValue(connectionString, out var current))
                return;

            var newValue = current - 1;
            if (newValue <= 0)
            {
                // The entry is removed only if the count is still the value read; if another
                // thread changed it, the call repeats with fresh data.
                if (!_refCounts.TryRemove(new KeyValuePair<string, int>(connectionString, current)))
                {
                    Release(connectionString);
                    return;
                }
                try
                {
                    Microsoft.Data.SqlClient.SqlDependency.Stop(connectionString);
                }
                catch {}
            }
            else if (!_refCounts.TryUpdate(connectionString, newValue, current))
            {
                Release(connectionString);
            }
        }
    }
}
