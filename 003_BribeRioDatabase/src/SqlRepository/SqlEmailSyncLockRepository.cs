/*
 * Keeps a per-firm, per-account lease in dbo.EmailSyncLock so that one owner at a time holds the
 * sync for an account. Each method opens its own connection from the factory and reads the firm id
 * from the provider at call time. VersucheSperrenAsync creates a missing row already expired, then
 * takes the lease if it has expired or already belongs to the caller. If that fails, it reports
 * the current holder. VerlaengereAsync moves the expiry forward and GibFreiAsync sets it one
 * second into the past, both only for a matching owner.
 */
using Microsoft.Data.SqlClient;
using BribeRio.Database;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Server-Implementierung der konto-weiten Sync-Sperre. Pro Aufruf wird eine
/// kurz lebig geoeffnete Verbindung aus der Factory verwendet; Ausnahmen (z. B. DB
/// nicht erreichbar) werden NICHT hier gefangen.
/// </summary>
public class SqlEmailSyncLockRepository : IEmailSyncLockRepository
{
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Invoked on every call, so the firm id is not fixed at construction.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;

    public SqlEmailSyncLockRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    /// <summary>int32-sicherer Sekunden-Wert: sehr lange Dauern werden auf den
    /// int32-Bereich begrenzt statt ueberzulaufen.</summary>
    private static int Sekunden(TimeSpan dauer)
    {
        // Example: 90.7 seconds becomes 90 because the cast truncates toward zero, and
        // TimeSpan.MaxValue exceeds the int range, so it returns int.MaxValue.
        double sekunden = dauer.TotalSeconds;
        if (sekunden > int.MaxValue)
        {
            return int.MaxValue;
        }
        if (sekunden < int.MinValue)
        {
            return int.MinValue;
        }
        return (int)sekunden;
    }

    public async Task<EmailSyncSperrErgebnis> VersucheSperrenAsync(int kontoId, string owner, TimeSpan dauer)
    {
        int firmaId = _firmaIdProvider();
        using SqlConnection con = _connectionFactory();
        await con.OpenAsync();

        // Eine Transaktion: fehlende Zeile anlegen (ueber WITH (UPDLOCK, HOLDLOCK) serialisiert),
        // dann die Sperre uebernehmen, wenn sie abgelaufen ist oder bereits diesem Owner gehoert.
        using (SqlCommand cmd = con.CreateCommand())
        {
            // UPDLOCK with HOLDLOCK keeps the key range locked until COMMIT, so two concurrent
            // callers cannot both insert the row. The placeholder is inserted already expired, so
            // the following UPDATE claims it in the same transaction. The owner match lets a
            // holder who calls again renew its own lease.
            cmd.CommandText = @"
SET NOCOUNT ON;
SET XACT_ABORT ON;
BEGIN TRANSACTION;

IF NOT EXISTS (SELECT 1 FROM dbo.EmailSyncLock WITH (UPDLOCK, HOLDLOCK)
               WHERE firma_id=@firma_id AND konto_id=@konto_id)
    INSERT INTO dbo.EmailSyncLock (firma_id, konto_id, [owner], gueltig_bis)
    VALUES (@firma_id, @konto_id, N'', DATEADD(SECOND, -1, SYSDATETIME()));

UPDATE dbo.EmailSyncLock WITH (ROWLOCK, UPDLOCK)
SET [owner]=@owner, gueltig_bis=DATEADD(SECOND, @sekunden, SYSDATETIME())
WHERE firma_id=@firma_id AND konto_id=@konto_id
  AND (gueltig_bis < SYSDATETIME() OR [owner]=@owner);

SELECT @@ROWCOUNT;
COMMIT;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            // A null owner is sent as an empty string, the same owner value the placeholder row
            // gets.
            cmd.Parameters.AddWithValue("@owner", owner ?? "");
            cmd.Parameters.AddWithValue("@sekunden", Sekunden(dauer));

            object? ergebnis = await cmd.ExecuteScalarAsync();
            // @@ROWCOUNT from the UPDATE is 1 when the lease was taken or renewed and 0 when
            // another owner holds an unexpired lease. Null or DBNull is treated as 0.
            int zeilen = ergebnis == null || ergebnis == DBNull.Value ? 0 : Convert.ToInt32(ergebnis);
            if (zeilen > 0)
            {
                return new EmailSyncSperrErgebnis { Erhalten = true };
            }
        }

        // Nicht erhalten (fremde gueltige Sperre): vorhandenen Halter zurueckgeben.
        using (SqlCommand cmd = con.CreateCommand())
        {
            // This runs after the commit as a separate statement, so the owner read here may
            // already differ from the one that blocked the UPDATE. If no row is found, an empty
            // string is returned.
            cmd.CommandText = @"SELECT TOP 1 [owner] FROM dbo.EmailSyncLock
WHERE firma_id=@firma_id AND konto_id=@konto_id;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            cmd.Parameters.AddWithValue("@konto_id", kontoId);

            object? halter = await cmd.ExecuteScalarAsync();
            return new EmailSyncSperrErgebnis
            {
                Erhalten = false,
                GehaltenVon = halter == null || halter == DBNull.Value ? "" : halter.ToString()!
            };
        }
    }

    public async Task VerlaengereAsync(int kontoId, string owner, TimeSpan dauer)
    {
        using SqlConnection con = _connectionFactory();
        await con.OpenAsync();

        using SqlCommand cmd = con.CreateCommand();
        cmd.CommandText = @"
UPDATE dbo.EmailSyncLock SET gueltig_bis=DATEADD(SECOND, @sekunden, SYSDATETIME())
WHERE firma_id=@firma_id AND konto_id=@konto_id AND [owner]=@owner;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@konto_id", kontoId);
        cmd.Parameters.AddWithValue("@owner", owner ?? "");
        cmd.Parameters.AddWithValue("@sekunden", Sekunden(dauer));

        // The affected row count is not checked, so extending a lease the caller does not hold
        // changes nothing and raises no error.
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task GibFreiAsync(int kontoId, string owner)
    {
        using SqlConnection con = _connectionFactory();
        await con.OpenAsync();

        using SqlCommand cmd = con.CreateCommand();
        // The row and its owner stay in place and only the expiry is moved into the past, so the
        // next VersucheSperrenAsync by any owner succeeds through the expiry condition.
        cmd.CommandText = @"
UPDATE dbo.EmailSyncLock SET gueltig_bis=DATEADD(SECOND, -1, SYSDATETIME())
WHERE firma_id=@firma_id AND konto_id=@konto_id AND [owner]=@owner;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@konto_id", kontoId);
        cmd.Parameters.AddWithValue("@owner", owner ?? "");

        await cmd.ExecuteNonQueryAsync();
    }
}
