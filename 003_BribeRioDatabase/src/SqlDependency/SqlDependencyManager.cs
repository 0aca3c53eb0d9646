using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlDependency;

    /// <summary>
    /// Verwaltet die gemeinsame SqlDependency-Empfangsschleife pro Verbindung.
    /// </summary>
    /// <remarks>
    /// Warum zählt man die Nutzung und startet nicht einfach beim ersten Watcher?
    /// Ursache: <c>SqlDependency.Stop(connectionString)</c> beendet die gemeinsame Empfangsschleife
    /// für die GANZE Verbindung – damit auch die Meldungen aller anderen Filter derselben Verbindung.
    /// Damit ein zweiter Filter einen ersten nicht stumm schaltet, zählt diese Verwaltung die
    /// laufenden Filter je Verbindung und stoppt erst beim letzten.
    /// </remarks>
    internal static class SqlDependencyManager
    {
        private static readonly object _sperre = new();
        /// <summary>
        /// For each connection string, this holds the number of active watchers and whether Start
        /// succeeded. An entry exists from the first Acquire until the last Release.
        /// </summary>
        private static readonly Dictionary<string, (int Anzahl, bool Gestartet)> _stand = new();

        /// <summary>Eine weitere laufende Beobachtung melden; noch ohne Start.</summary>
        public static void Acquire(string connectionString)
        {
            lock (_sperre)
            {
                _stand.TryGetValue(connectionString, out var v);
                // A missing key reads as (0, false), so the first Acquire stores (1, false).
                // Starting is left to SicherGestartet so that a failed start can be retried by the
                // caller's loop.
                _stand[connectionString] = (v.Anzahl + 1, v.Gestartet);
            }
        }

        /// <summary>
        /// Startet die Empfangsschleife, sobald mindestens eine Beobachtung aktiv ist.
        /// Gibt false zurück, wenn keine Beobachtung aktiv ist oder der Start fehlschlug.
        /// </summary>
        public static bool SicherGestartet(string connectionString)
        {
            lock (_sperre)
            {
                // With no entry or a zero count, every watcher has already released, so a receiver
                // started here would never be stopped.
                if (!_stand.TryGetValue(connectionString, out var v) || v.Anzahl <= 0) return false;
                if (v.Gestartet) return true;
                try
                {
                    Microsoft.Data.SqlClient.SqlDependency.Start(connectionString);
                    // The flag is set only after Start returns, so a failed Start is attempted
                    // again on the next call.
                    _stand[connectionString] = (v.Anzahl, true);
                    return true;
                }
                catch (Exception ex)
                {
                    SqlTableDependencyWatcher.Melde($"Empfänger für Datenbankmeldungen nicht gestartet: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Eine Beobachtung beendet. Wird der Zähler 0, Empfänger stoppen.
        /// Unbekannte Verbindungen werden ignoriert, sodass ein doppeltes <c>Dispose</c>
        /// den Zähler nicht durcheinanderbringt.
        /// </summary>
        public static void Release(string connectionString)
        {
            bool stoppen;
            lock (_sperre)
            {
                if (!_stand.TryGetValue(connectionString, out var v)) return;
                if (v.Anzahl > 1) { _stand[connectionString] = (v.Anzahl - 1, v.Gestartet); return; }
                _stand.Remove(connectionString);
                // Stop is needed only if Start succeeded. It runs outside the lock, so calls for
                // other connections are not held while it runs.
                stoppen = v.Gestartet;
            }
            if (stoppen)
                try { Microsoft.Data.SqlClient.SqlDependency.Stop(connectionString); } catch { }
        }
    }
