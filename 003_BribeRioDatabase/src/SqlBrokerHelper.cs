/*
 * Prepares a SQL Server database for SqlDependency in three steps. First it reads the broker and
 * AUTO_CLOSE flags of the connected database. Only if one of them needs changing does it switch
 * those settings over a separate connection to master that uses the same credentials. Finally it
 * grants the query-notification rights to the login from the connection string. Errors in that
 * last step are swallowed, while errors in the first two are passed on to the caller.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Threading.Tasks;

namespace BribeRio.Database;

/// <summary>
/// SqlDependency ist an "Service Broker" gebunden. Ohne aktiven Service
/// Broker und Query-Notification-Berechtigungen reagiert die Abhängigkeit
/// nicht.
///
/// Diese Helfer *versuchen* den Broker automatisch zu aktivieren und die
/// nötigen Berechtigungen zu vergeben.
/// </summary>
public static class SqlBrokerHelper
{
    /// <summary>
    /// Setzt AUTO_CLOSE aus und aktiviert Service Broker auf der
    /// Anwendungsdatenbank; vergibt danach die Query-Notification-Rechte.
    /// </summary>
    public static async Task EnsureSqlDependencyPrerequisitesAsync(string dbConnectionString)
    {
        // The target database comes from Initial Catalog and the login from User ID. If User ID is
        // empty, for example with integrated security, the grant phase is skipped.
        var csb = new SqlConnectionStringBuilder(dbConnectionString);
        var dbName = csb.InitialCatalog;
        var loginName = csb.UserID;

        int brokerEnabled;
        int autoCloseOn;

        // ---------- Phase 1: Broker/AUTO_CLOSE auf der Zieldatenbank ----------
        await using (var con = new SqlConnection(dbConnectionString))
        {
            await con.OpenAsync().ConfigureAwait(false);

            await using var check = con.CreateCommand();
            check.CommandType = CommandType.Text;
            check.CommandText = @"
SELECT
    is_broker_enabled,
    is_auto_close_on
FROM sys.databases
WHERE name = DB_NAME();";

            // DB_NAME() resolves to the catalog of this connection, so at most one row is
            // expected. If there is no row, the method throws before any change is made.
            await using var r = await check.ExecuteReaderAsync(CommandBehavior.SingleRow).ConfigureAwait(false);
            if (!await r.ReadAsync().ConfigureAwait(false))
                throw new InvalidOperationException(
                    "Konnte sys.databases für DB_NAME() nicht lesen.");
            // The columns are SQL bit values, which come back as bool; Convert.ToInt32 turns true
            // into 1 and false into 0 for the checks below.
            brokerEnabled = Convert.ToInt32(r.GetValue(0));
            autoCloseOn   = Convert.ToInt32(r.GetValue(1));
        }

        // ---------- Phase 2: Broker-Status ändern, falls nötig (eigene Verbindung) ----------
        if (brokerEnabled == 0 || autoCloseOn == 1)
        {
            // This connection opens master rather than the target database, so it does not itself
            // hold a session in the database it switches to SINGLE_USER.
            var masterCsb = new SqlConnectionStringBuilder(dbConnectionString) { InitialCatalog = "master" };

            await using var con2 = new SqlConnection(masterCsb.ConnectionString);
            await con2.OpenAsync().ConfigureAwait(false);

            if (autoCloseOn == 1)
            {
                await using var closeCmd = con2.CreateCommand();
                closeCmd.CommandType = CommandType.Text;
                // ALTER DATABASE cannot take the database name as a parameter, so the quoted name
                // is concatenated in. @db is used only in the IF EXISTS check, which makes the
                // statement do nothing if the flag has changed since phase 1.
                closeCmd.CommandText = @"
IF EXISTS (SELECT 1 FROM sys.databases WHERE name = @db AND is_auto_close_on = 1)
BEGIN
    ALTER DATABASE " + QuoteName(dbName) + @" SET AUTO_CLOSE OFF;
END";
                closeCmd.Parameters.Add(new SqlParameter("@db", SqlDbType.NVarChar, 128) { Value = dbName });
                await closeCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            if (brokerEnabled == 0)
            {
                var quotedDbName = QuoteName(dbName);
                await using var brokerCmd = con2.CreateCommand();
                brokerCmd.CommandType = CommandType.Text;
                // SINGLE_USER WITH ROLLBACK IMMEDIATE ends other sessions so the broker setting
                // can be applied. NEW_BROKER is chosen when another enabled database has the same
                // service_broker_guid. The CATCH block restores MULTI_USER before it rethrows, so
                // a failure does not leave the database locked.
                brokerCmd.CommandText = $@"
IF EXISTS (SELECT 1 FROM sys.databases WHERE name = @db AND is_broker_enabled = 0)
BEGIN
    BEGIN TRY
    ALTER DATABASE {quotedDbName} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
    IF EXISTS (SELECT 1
               FROM sys.databases d
               JOIN sys.databases andere
                 ON andere.service_broker_guid = d.service_broker_guid
                AND andere.database_id <> d.database_id
                AND andere.is_broker_enabled = 1
               WHERE d.name = @db)
        ALTER DATABASE {quotedDbName} SET NEW_BROKER;
    ELSE
        ALTER DATABASE {quotedDbName} SET ENABLE_BROKER;
    END TRY
    BEGIN CATCH
        ALTER DATABASE {quotedDbName} SET MULTI_USER;
        THROW;
    END CATCH;
    ALTER DATABASE {quotedDbName} SET MULTI_USER;
END";
                brokerCmd.Parameters.Add(new SqlParameter("@db", SqlDbType.NVarChar, 128) { Value = dbName });
                await brokerCmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        // ---------- Phase 3: Query-Notification-Rechte auf unsere Anwendungsdatenbank ----------
        // Fehler hier sind nicht tödlich und werden ignoriert.
        if (!string.IsNullOrWhiteSpace(loginName))
        {
            try
            {
                await using var con3 = new SqlConnection(dbConnectionString);
                await con3.OpenAsync().ConfigureAwait(false);

                await using var gcmd = con3.CreateCommand();
                gcmd.CommandType = CommandType.Text;
                // All six grants run as one batch against the login name, quoted with brackets.
                gcmd.CommandText = @"
GRANT SUBSCRIBE QUERY NOTIFICATIONS TO " + QuoteName(loginName) + @";
GRANT CREATE PROCEDURE TO " + QuoteName(loginName) + @";
GRANT CREATE QUEUE TO " + QuoteName(loginName) + @";
GRANT CREATE SERVICE TO " + QuoteName(loginName) + @";
GRANT REFERENCES ON CONTRACT::[DEFAULT] TO " + QuoteName(loginName) + @";
GRANT RECEIVE ON QueryNotificationErrorsQueue TO " + QuoteName(loginName) + ";";
                await gcmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch
            {
                // Fehlende Rechte des SQL-Kontos werden bewusst geschluckt.
            }
        }
    }

    /// <summary>
    /// Wraps a name in brackets and doubles any closing bracket, for example a]b becomes [a]]b].
    /// </summary>
    private static string QuoteName(string name)
        => "[" + name.Replace("]", "]]") + "]";
}
