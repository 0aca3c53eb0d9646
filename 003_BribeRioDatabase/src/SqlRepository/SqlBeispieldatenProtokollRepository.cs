/*
 * Reads, counts, adds and deletes sample-data log entries in dbo.BeispieldatenProtokoll, always
 * limited to the company id that the provider returns at call time. AddAsync replaces the entry's
 * FirmaId with that value, so entries are written for the current company regardless of what the
 * caller set. Each method opens its own connection from the factory and disposes it when done. The
 * two delegates are the only state shared between calls.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Umsetzung von <see cref="IBeispieldatenProtokollRepository"/>
/// (Tabelle <c>BeispieldatenProtokoll</c>, nach Firma gekapselt).
/// </summary>
public class SqlBeispieldatenProtokollRepository : IBeispieldatenProtokollRepository
{
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Called on every operation rather than cached, so a changed company takes effect on the next
    /// call.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;

    public SqlBeispieldatenProtokollRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    public async Task<List<BeispieldatenProtokollEintrag>> GetAlleAsync()
    {
        var liste = new List<BeispieldatenProtokollEintrag>();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Ordering by id descending puts the highest ids first; each row is turned into an entry
        // by SqlModelMapper.
        cmd.CommandText = "SELECT * FROM dbo.BeispieldatenProtokoll WHERE firma_id = @fid ORDER BY id DESC;";
        cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            liste.Add(SqlModelMapper.Map<BeispieldatenProtokollEintrag>(r));
        return liste;
    }

    public async Task<int> ZaehleAsync()
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM dbo.BeispieldatenProtokoll WHERE firma_id = @fid;";
        cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
        var wert = await cmd.ExecuteScalarAsync();
        // COUNT(*) returns 0 for a company with no entries; the null and DBNull check only guards
        // the conversion.
        return wert == null || wert == DBNull.Value ? 0 : Convert.ToInt32(wert);
    }

    public async Task<BeispieldatenProtokollEintrag> AddAsync(BeispieldatenProtokollEintrag eintrag)
    {
        if (eintrag is null) throw new ArgumentNullException(nameof(eintrag));
        // Any FirmaId set by the caller is overwritten here.
        eintrag.FirmaId = _firmaIdProvider();
        // Only an unset timestamp is filled, and it is filled with local time from DateTime.Now.
        if (eintrag.AngelegtAm == default) eintrag.AngelegtAm = DateTime.Now;

        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // SCOPE_IDENTITY returns the identity created by this INSERT in this scope, so identities
        // created in other scopes do not change it.
        cmd.CommandText = @"
INSERT INTO dbo.BeispieldatenProtokoll
    (firma_id, entitaet, datensatz_id, schluessel, alt_wert_text, angelegt_am)
VALUES
    (@fid, @entitaet, @datensatzId, @schluessel, @altWert, @angelegtAm);
SELECT CAST(SCOPE_IDENTITY() AS INT);";
        cmd.Parameters.AddWithValue("@fid", eintrag.FirmaId);
        // A parameter whose Value is null counts as not supplied, so null strings are sent as
        // DBNull instead.
        cmd.Parameters.AddWithValue("@entitaet", (object?)eintrag.Entitaet ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@datensatzId", eintrag.DatensatzId);
        cmd.Parameters.AddWithValue("@schluessel", (object?)eintrag.Schluessel ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@altWert", (object?)eintrag.AltWertText ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@angelegtAm", eintrag.AngelegtAm);
        var neueId = await cmd.ExecuteScalarAsync();
        // If no id comes back, Id keeps whatever value it had before.
        if (neueId != null && neueId != DBNull.Value)
            eintrag.Id = Convert.ToInt32(neueId);
        return eintrag;
    }

    public async Task LoescheAsync(int id)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // The firma_id condition means an id that belongs to another company deletes nothing, and
        // no error is raised when no row matches.
        cmd.CommandText = "DELETE FROM dbo.BeispieldatenProtokoll WHERE id = @id AND firma_id = @fid;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task LoescheAlleAsync()
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Deletes every log entry of the current company only.
        cmd.CommandText = "DELETE FROM dbo.BeispieldatenProtokoll WHERE firma_id = @fid;";
        cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
        await cmd.ExecuteNonQueryAsync();
    }
}
