/*
 * Reads and writes the bank connections of one company (firma) in the FirmaBankverbindungen table
 * through plain parameterized ADO.NET commands. Every public method first calls GetCtx to fetch
 * the current company id (and, for inserts, the user id), opens a fresh connection from the
 * factory, runs one command batch and disposes it again. Reads, updates, deletes and the default
 * switch all filter on firma_id, so a caller only reaches rows of the company the provider returns
 * at that moment. No state is kept between calls besides the three injected delegates.
 */
using System.Collections.ObjectModel;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

public sealed class SqlFirmaBankverbindungRepository : IFirmaBankverbindungRepository
{
    /// <summary>
    /// Invoked once per method call; each call gets its own connection, which the method opens and
    /// disposes.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;
    private const string Tbl = "FirmaBankverbindungen";

    public SqlFirmaBankverbindungRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory;
        _firmaIdProvider = firmaIdProvider;
        _userIdProvider = userIdProvider;
    }

    /// <summary>
    /// Both providers are called anew on every operation, so a change of company or user takes
    /// effect on the next call; a null user id becomes Guid.Empty.
    /// </summary>
    private (int firmaId, Guid userId) GetCtx()
    {
        var firmaId = _firmaIdProvider();
        var userId = _userIdProvider() ?? Guid.Empty;
        return (firmaId, userId);
    }

    public async Task<ObservableCollection<FirmaBankverbindung>> GetAllAsync()
    {
        // Only the company id filters reads; rows created by any user of that company are
        // returned.
        var (firmaId, _) = GetCtx();
        var list = new List<FirmaBankverbindung>();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Sorting by sort_nr and then id keeps rows with equal sort_nr in a fixed order, e.g.
        // sort_nr 1 for ids 7 and 3 gives 3 before 7.
        cmd.CommandText = @"
SELECT id, firma_id, user_id, kontoinhaber, iban, bic, bank, blz,
       bezeichnung, ist_standard, sort_nr, created_at
FROM dbo.[FirmaBankverbindungen]
WHERE firma_id = @firma_id
ORDER BY sort_nr, id;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Map(r));

        // A new collection is built per call; with no matching rows it is empty, not null.
        return new ObservableCollection<FirmaBankverbindung>(list);
    }

    public async Task<FirmaBankverbindung> AddAsync(FirmaBankverbindung model)
    {
        var (firmaId, userId) = GetCtx();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // OUTPUT INSERTED.id makes the insert return the new identity as a one-row result, which
        // ExecuteScalarAsync reads.
        cmd.CommandText = @"
INSERT INTO dbo.[FirmaBankverbindungen]
  (firma_id, user_id, kontoinhaber, iban, bic, bank, blz, bezeichnung, ist_standard, sort_nr, created_at)
OUTPUT INSERTED.id
VALUES (@firma_id, @user_id, @kontoinhaber, @iban, @bic, @bank, @blz, @bezeichnung, @ist_standard, @sort_nr, @created_at);";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@user_id", userId);
        cmd.Parameters.AddWithValue("@kontoinhaber", (object?)model.Kontoinhaber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@iban", (object?)model.IBAN ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bic", (object?)model.BIC ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bank", (object?)model.Bank ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@blz", (object?)model.BLZ ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bezeichnung", (object?)model.Bezeichnung ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ist_standard", model.IstStandard);
        cmd.Parameters.AddWithValue("@sort_nr", model.SortNr);
        cmd.Parameters.AddWithValue("@created_at", model.CreatedAt);

        // The cast expects the id column to come back as an int; after that, FirmaId and UserId on
        // the model are overwritten with the context values, not with whatever the caller set.
        model.Id = (int)(await cmd.ExecuteScalarAsync())!;
        model.FirmaId = firmaId;
        model.UserId = userId;
        return model;
    }

    public async Task<FirmaBankverbindung> UpdateAsync(FirmaBankverbindung model)
    {
        var (firmaId, _) = GetCtx();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // firma_id, user_id and created_at are left untouched; the id only matches if the row
        // belongs to the current company.
        cmd.CommandText = @"
UPDATE dbo.[FirmaBankverbindungen]
SET kontoinhaber = @kontoinhaber, iban = @iban, bic = @bic,
    bank = @bank, blz = @blz, bezeichnung = @bezeichnung,
    ist_standard = @ist_standard, sort_nr = @sort_nr
WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", model.Id);
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@kontoinhaber", (object?)model.Kontoinhaber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@iban", (object?)model.IBAN ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bic", (object?)model.BIC ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bank", (object?)model.Bank ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@blz", (object?)model.BLZ ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bezeichnung", (object?)model.Bezeichnung ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ist_standard", model.IstStandard);
        cmd.Parameters.AddWithValue("@sort_nr", model.SortNr);

        // The affected row count is not read, so the passed model is returned unchanged whether or
        // not a row was updated.
        await cmd.ExecuteNonQueryAsync();
        return model;
    }

    public async Task DeleteAsync(int id)
    {
        var (firmaId, _) = GetCtx();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // An id that does not exist or belongs to another company deletes nothing and raises no
        // error.
        cmd.CommandText = @"
DELETE FROM dbo.[FirmaBankverbindungen]
WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task SetStandardAsync(int id)
    {
        var (firmaId, _) = GetCtx();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Both statements run as one batch: first every row of the company is cleared, then the
        // chosen one is set. For ids 4 and 9 with 4 as default, calling with 9 leaves only 9 set;
        // with an id outside the company, all flags end up cleared.
        cmd.CommandText = @"
UPDATE dbo.[FirmaBankverbindungen] SET ist_standard = 0 WHERE firma_id = @firma_id;
UPDATE dbo.[FirmaBankverbindungen] SET ist_standard = 1 WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// NULL text columns are mapped to empty strings, so saving a loaded model writes empty strings
    /// back instead of NULL.
    /// </summary>
    private static FirmaBankverbindung Map(SqlDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        UserId = r.GetGuid(r.GetOrdinal("user_id")),
        Kontoinhaber = r.IsDBNull(r.GetOrdinal("kontoinhaber")) ? string.Empty : r.GetString(r.GetOrdinal("kontoinhaber")),
        IBAN = r.IsDBNull(r.GetOrdinal("iban")) ? string.Empty : r.GetString(r.GetOrdinal("iban")),
        BIC = r.IsDBNull(r.GetOrdinal("bic")) ? string.Empty : r.GetString(r.GetOrdinal("bic")),
        Bank = r.IsDBNull(r.GetOrdinal("bank")) ? string.Empty : r.GetString(r.GetOrdinal("bank")),
        BLZ = r.IsDBNull(r.GetOrdinal("blz")) ? string.Empty : r.GetString(r.GetOrdinal("blz")),
        Bezeichnung = r.IsDBNull(r.GetOrdinal("bezeichnung")) ? string.Empty : r.GetString(r.GetOrdinal("bezeichnung")),
        IstStandard = r.GetBoolean(r.GetOrdinal("ist_standard")),
        SortNr = r.GetInt32(r.GetOrdinal("sort_nr")),
        CreatedAt = r.GetDateTime(r.GetOrdinal("created_at")),
    };
}
