/*
 * Records which POP3 messages have been fetched for each mail account, always scoped to a company
 * id. ReserviereAsync inserts a row with angelegt 0, SetzeAngelegtAsync sets angelegt to 1,
 * SetzeVomServerGeloeschtAsync stamps a deletion time, and GetAllAsync reads the rows back. Every
 * operation opens its own connection from the factory and runs through TabelleAsync, so a
 * missing-table failure surfaces as one exception type.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

public class SqlEmailPop3AbholungRepository : IEmailPop3AbholungRepository
{
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Called again for each command, so each statement uses the company id current at that moment,
    /// not the one at construction.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;

    public SqlEmailPop3AbholungRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    /// <summary>
    /// Only SqlExceptions that EmailPop3NichtVerfuegbarException.IstFehlend accepts are rewrapped.
    /// Any other exception passes through unchanged.
    /// </summary>
    private static async Task<T> TabelleAsync<T>(Func<Task<T>> aufruf)
    {
        try { return await aufruf(); }
        catch (SqlException ex) when (EmailPop3NichtVerfuegbarException.IstFehlend(ex))
        { throw new EmailPop3NichtVerfuegbarException(ex); }
    }

    public Task<IReadOnlyList<EmailPop3AbholungModel>> GetAllAsync(int kontoId) =>
        TabelleAsync(async () =>
        {
            using var con = _connectionFactory(); await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Rows come back sorted by uid, and every row for the account is loaded into memory.
            cmd.CommandText = """
                SELECT id, firma_id, konto_id, uidl, uid, abgeholt_am, angelegt, vom_server_geloescht_am
                FROM dbo.Email_Pop3_Abholung WHERE firma_id=@firma_id AND konto_id=@konto_id ORDER BY uid;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            var liste = new List<EmailPop3AbholungModel>();
            using var r = await cmd.ExecuteReaderAsync();
            // Column 7 may be NULL, which gives a null VomServerGeloeschtAm. The other columns are
            // read without null checks.
            while (await r.ReadAsync())
                liste.Add(new EmailPop3AbholungModel
                {
                    Id = r.GetInt64(0),
                    FirmaId = r.GetInt32(1),
                    KontoId = r.GetInt32(2),
                    Uidl = r.GetString(3),
                    Uid = r.GetInt64(4),
                    AbgeholtAm = r.GetDateTime(5),
                    Angelegt = r.GetBoolean(6),
                    VomServerGeloeschtAm = r.IsDBNull(7) ? null : r.GetDateTime(7)
                });
            return (IReadOnlyList<EmailPop3AbholungModel>)liste;
        });

    /// <summary>
    /// Returns true when this call inserted the row and false when the insert hit a duplicate key.
    /// This lets concurrent fetchers decide which of them handles a message.
    /// </summary>
    public Task<bool> ReserviereAsync(int kontoId, string uidl, long uid) =>
        TabelleAsync(async () =>
        {
            using var con = _connectionFactory(); await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                INSERT INTO dbo.Email_Pop3_Abholung (firma_id, konto_id, uidl, uid, abgeholt_am, angelegt)
                VALUES (@firma_id, @konto_id, @uidl, @uid, SYSUTCDATETIME(), 0);
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            // A null uidl is stored as an empty string. SetzeAngelegtAsync maps null the same way,
            // so both calls address the same row.
            cmd.Parameters.AddWithValue("@uidl", uidl ?? "");
            cmd.Parameters.AddWithValue("@uid", uid);
            // SQL Server errors 2601 and 2627 are unique index and unique constraint violations.
            // Any other SqlException still propagates.
            try { await cmd.ExecuteNonQueryAsync(); return true; }
            catch (SqlException ex) when (ex.Number is 2601 or 2627) { return false; } // schon reserviert
        });

    public Task SetzeAngelegtAsync(int kontoId, string uidl) =>
        TabelleAsync(async () =>
        {
            using var con = _connectionFactory(); await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = """
                UPDATE dbo.Email_Pop3_Abholung SET angelegt=1 WHERE firma_id=@firma_id AND konto_id=@konto_id AND uidl=@uidl;
                """;
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@konto_id", kontoId);
            cmd.Parameters.AddWithValue("@uidl", uidl ?? "");
            await cmd.ExecuteNonQueryAsync();
            // The value exists only because TabelleAsync needs a result type. Callers see a plain
            // Task.
            return true;
        });

    public Task SetzeVomServerGeloeschtAsync(int kontoId, IReadOnlyCollection<string> uidls, DateTime wann) =>
        TabelleAsync(async () =>
        {
            // A null or empty list returns before any connection is opened.
            if (uidls == null || uidls.Count == 0) return true;
            using var con = _connectionFactory(); await con.OpenAsync();
            // Ordinal Distinct skips repeated uidls, so ["a","a","A"] runs two UPDATEs. Each
            // UPDATE runs on its own, so updates that succeed before a failing one stay applied.
            foreach (var uidl in uidls.Distinct(StringComparer.Ordinal))
            {
                using var cmd = con.CreateCommand();
                cmd.CommandText = """
                    UPDATE dbo.Email_Pop3_Abholung SET vom_server_geloescht_am=@wann
                    WHERE firma_id=@firma_id AND konto_id=@konto_id AND uidl=@uidl;
                    """;
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@konto_id", kontoId);
                cmd.Parameters.AddWithValue("@uidl", uidl);
                cmd.Parameters.AddWithValue("@wann", wann);
                await cmd.ExecuteNonQueryAsync();
            }
            return true;
        });
}
