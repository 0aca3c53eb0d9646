/*
 * Finds SQL Server instances and checks which of them hold a given database.
 * DiscoverInstancesAsync lists local instances from the registry and, on request, adds instances
 * found on the network through the shared NetzSuche run. It then removes duplicates and puts local
 * instances first. FindDatabaseOnInstancesAsync probes the instances in parallel, up to a set
 * limit, through PruefeInstanzAsync. A probe returns a hit only when the database exists, and
 * cancellation through the token passes through every layer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using System.Runtime.CompilerServices;

namespace BribeRio.Installer.Services;

public static class SqlDiscoveryService
{
    /// <summary>
    /// Wartefrist des Installers auf Netzwerk-Ergebnisse.
    /// </summary>
    public static readonly TimeSpan NetzWartefrist = TimeSpan.FromSeconds(6);

    /// <summary>
    /// A single static run shared by all callers. Its delegate enumerates the network synchronously
    /// and wraps the finished list in a completed task.
    /// </summary>
    private static readonly GeteilterLauf<List<SqlInstanceInfo>> NetzSuche
        = new(() => Task.FromResult(NetzInstanzen()),
              NetzWartefrist,
              TimeSpan.FromSeconds(60),
              TimeSpan.FromMinutes(2),
              null);

    // ================================================================
    // DatenBANKEN & DATENSERVER-AUSWAHL — entdecken
    // ================================================================

    public static async Task<List<SqlInstanceInfo>> DiscoverInstancesAsync(
        bool includeNetwork,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        // Registry results go in first, so when the same DisplayName also comes from the network,
        // the GroupBy below keeps the local entry.
        var result = new List<SqlInstanceInfo>();

        // 1) Lokale Instanzen (schnell, Registry) — immer AUSFUEHREN.
        foreach (var i in GetLocalInstancesFromRegistry(log))
            result.Add(i);

        // 2) LAN (SqlDataSourceEnumerator) — nur bei Bedarf.
        if (includeNetwork)
        {
            try
            {
                log?.Invoke("Suche SQL Server im Netzwerk (SqlDataSourceEnumerator) …");

                // When fertig is false or netz is null, only a message is logged and no network
                // instances are added.
                var (fertig, netz) = await NetzSuche.AbwartenAsync(ct).ConfigureAwait(false);

                if (fertig && netz is not null)
                    result.AddRange(netz);
                else
                    log?.Invoke($"Netzwerk-Suche: keine Antwort nach " +
                                $"{NetzWartefrist.TotalSeconds:0} s (läuft im Hintergrund weiter).");
            }
            catch (OperationCanceledException)
            {
                log?.Invoke("Netzwerk-Suche abgebrochen.");
                // Rethrows only when the caller's own token was cancelled. A cancellation from
                // elsewhere is logged and swallowed, and discovery goes on with the local results.
                ct.ThrowIfCancellationRequested();
            }
            catch (Exception ex)
            {
                log?.Invoke("Netzwerk-Suche nicht möglich: " + ex.Message);
            }
        }

        // Doppelte Eintraege filtern (selber Server-Name + Instanz aus mehreren Quellen):
        return result
            .GroupBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(x => x.IsLocal)
            .ThenBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// SqlDataSourceEnumerator-Lauf.
    /// </summary>
    private static List<SqlInstanceInfo> NetzInstanzen()
    {
        var list = new List<SqlInstanceInfo>();

        // Each row's ServerName and InstanceName are read. A DBNull value turns into an empty
        // string through ToString.
        var dt = SqlDataSourceEnumerator.Instance.GetDataSources();
        foreach (DataRow row in dt.Rows)
        {
            var server = (row["ServerName"]?.ToString() ?? "").Trim();
            var inst   = (row["InstanceName"]?.ToString() ?? "").Trim();

            // Rows without a server name are dropped. An empty instance name becomes null, which
            // is the same form the registry path uses for the default instance.
            if (string.IsNullOrWhiteSpace(server))
                continue;

            list.Add(new SqlInstanceInfo
            {
                ServerName   = server,
                InstanceName = string.IsNullOrWhiteSpace(inst) ? null : inst,
                IsLocal      = IsLikelyLocal(server)
            });
        }

        return list;
    }

    // ----------------------------------------------------------------
    // Entdecken — DATENBANK auf irgendeinem SQL-Server
    // ----------------------------------------------------------------

    public static async Task<List<SqlDatabaseHit>> FindDatabaseOnAnyInstanceAsync(
        string databaseName,
        bool includeNetwork,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        var instances = await DiscoverInstancesAsync(includeNetwork, log, ct).ConfigureAwait(false);
        return await FindDatabaseOnInstancesAsync(instances, databaseName, log, ct).ConfigureAwait(false);
    }

    public static async Task<List<SqlDatabaseHit>> FindDatabaseOnInstancesAsync(
        IEnumerable<SqlInstanceInfo> instances,
        string databaseName,
        Action<string>? log = null,
        CancellationToken ct = default,
        int maxParallel = 4)
    {
        // Entries whose InstanceName is "__NEW__" are never probed. Sorting local instances first
        // keeps them first in the returned hits, because Task.WhenAll returns results in task
        // order.
        var list = instances
            .Where(i => i.InstanceName != "__NEW__")
            .OrderByDescending(i => i.IsLocal) // lokal zuerst
            .ToList();

        if (list.Count == 0)
        {
            log?.Invoke("Keine SQL Instanzen gefunden.");
            return new();
        }

        // Math.Max forces at least one slot. For example, maxParallel 0 gives 1, and with the
        // default of 4 only four connections are open at once.
        using var sem = new SemaphoreSlim(Math.Max(1, maxParallel));

        // ToList starts every lambda at once, and each one then waits for a semaphore slot.
        var tasks = list.Select(async inst =>
        {
            // If cancellation happens during this wait, the exception is thrown before the try, so
            // no slot is released that was never taken.
            await sem.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await PruefeInstanzAsync(inst, databaseName, log, ct).ConfigureAwait(false);
            }
            finally
            {
                sem.Release();
            }
        }).ToList();

        // Each probe catches its own connection errors. So WhenAll fails here mainly when the
        // caller cancels.
        var results = await Task.WhenAll(tasks).ConfigureAwait(false);

        // Null entries stand for instances without the database or that could not be reached, and
        // they are removed here.
        return results.Where(h => h != null).Select(h => h!).ToList();
    }

    /// <summary>
    /// Eine SQL Server-Instanz auf das Vorhandensein einer Datenbank un-
    /// tersuchen.
    ///
    /// <para>
    /// <b>Nur bestaetigte Treffer werden zurueckgegeben.</b> Fehler
    /// (unerreichbare Server, abgelehnte Logins, nicht-existierende DB)
    /// liefern null. Ein Abbruch ueber das CancellationToken wird
    /// weitergereicht.
    /// </para>
    /// </summary>
    private static async Task<SqlDatabaseHit?> PruefeInstanzAsync(
        SqlInstanceInfo inst,
        string databaseName,
        Action<string>? log,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        log?.Invoke($"Prüfe Instanz: {inst.DisplayName} …");

        // Connects to master with Windows authentication. Encryption is required, but the server
        // certificate is accepted without validation, and the 3-second timeout keeps slow hosts
        // from stalling the parallel probes.
        var csb = new SqlConnectionStringBuilder
        {
            DataSource = inst.DisplayName,
            InitialCatalog = "master",
            IntegratedSecurity = true,
            TrustServerCertificate = true,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            ConnectTimeout = 3 // kurz halten
        };

        try
        {
            await using var cn = new SqlConnection(csb.ConnectionString);
            await cn.OpenAsync(ct).ConfigureAwait(false);

            const string existsSql = """
            SELECT 1
            FROM sys.databases
            WHERE name = @db;
            """;

            await using (var cmd = new SqlCommand(existsSql, cn))
            {
                // The name is sent as an NVarChar(128) parameter and is never concatenated into
                // the SQL.
                cmd.Parameters.Add("@db", System.Data.SqlDbType.NVarChar, 128).Value = databaseName;
                var r = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // ExecuteScalarAsync returns null when no row matches, so a missing database ends
                // the probe without a hit.
                if (r == null)
                    return null;
            }

            // Version/Edition (bestmoeglich)
            const string verSql = """
            SELECT
                CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)),
                CAST(SERVERPROPERTY('Edition') AS nvarchar(200));
            """;

            // These stay null when the version query fails, and the hit is still returned.
            Version? ver2 = null;
            string? ed2 = null;

            try
            {
                await using var cmd2 = new SqlCommand(verSql, cn);
                await using var rr2 = await cmd2.ExecuteReaderAsync(ct).ConfigureAwait(false);
                if (await rr2.ReadAsync(ct).ConfigureAwait(false))
                {
                    var prod = rr2.GetString(0);
                    ed2 = rr2.GetString(1);
                    // Only the first space-separated token is parsed. For example, "15.0.2000.5"
                    // becomes Version 15.0.2000.5, and text that will not parse leaves ver2 null.
                    if (Version.TryParse(prod.Split(' ')[0], out var v))
                        ver2 = v;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation by the caller escapes. Any other error from this optional
                // query is ignored.
                throw;
            }
            catch
            {
                // ignorieren
            }

            log?.Invoke($"✅ GEFUNDEN: {databaseName} auf {inst.DisplayName}");

            return new SqlDatabaseHit
            {
                Instance = inst,
                DatabaseName = databaseName,
                ProductVersion = ver2,
                Edition = ed2
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            log?.Invoke($"⚠️ {inst.DisplayName}: kein Zugriff / nicht erreichbar ({ex.Message})");
            return null;
        }
    }

    // ----------------------------------------------------------------
    // Lokale Instanzen — Registry (schnell) — yield return streamt
    // ----------------------------------------------------------------

    private static IEnumerable<SqlInstanceInfo> GetLocalInstancesFromRegistry(Action<string>? log)
    {
        // Bei 32-Bit-Prozessen auf 64-Bit-Windows explizit view wählen
        var view = Environment.Is64BitOperatingSystem
            ? Microsoft.Win32.RegistryView.Registry64
            : Microsoft.Win32.RegistryView.Registry32;

        // Because this is an iterator, the keys are opened only when enumeration starts and are
        // disposed when it ends. Each log line appears as its item is consumed.
        using var baseKey =
            Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, view);

        const string subKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        using var instNames = baseKey.OpenSubKey(subKey, writable: false);
        // When no SQL instance names are registered, the sequence is simply empty.
        if (instNames is null)
            yield break;

        var valueNames = instNames.GetValueNames() ?? Array.Empty<string>();
        foreach (var valueName in valueNames)
        {
            // Each value name under the key is one instance. "MSSQLSERVER" is the default
            // instance, so it gets a null InstanceName and is reached as just ".".
            var isDefault = valueName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase);
            var instance = new SqlInstanceInfo
            {
                ServerName = ".",
                InstanceName = isDefault ? null : valueName,
                IsLocal = true
            };

            log?.Invoke("Lokale Instanz gefunden: " + instance.DisplayName);
            yield return instance;
        }
    }

    /// <summary>
    /// Returns true for ".", "(local)" or this machine's name, compared case-insensitively.
    /// Anything else, including empty input, counts as not local.
    /// </summary>
    private static bool IsLikelyLocal(string serverName)
    {
        if (string.IsNullOrWhiteSpace(serverName))
            return false;
        if (serverName == "." || serverName.Equals("(local)", StringComparison.OrdinalIgnoreCase))
            return true;
        if (serverName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }
}
