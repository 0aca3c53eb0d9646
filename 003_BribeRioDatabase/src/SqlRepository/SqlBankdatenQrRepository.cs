/*
 * Stores and reads QR bank details in a SQL Server table, scoped to one firma. Each public method
 * opens its own connection from the injected factory, runs one parameterized command and disposes
 * both on return. Firma and user ids come from provider delegates called at the start of each
 * operation, never from the model. Reads go through Map, and inserts write the generated id and
 * context ids back onto the caller's model.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// T-SQL impl. over <c>dbo.bankdaten_qr</c>, scoped to the current firma.
/// </summary>
public sealed class SqlBankdatenQrRepository : IBankdatenQrRepository
{
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Called per operation and never cached, so a change of firma takes effect on the next call.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;

    private const string Tbl = "bankdaten_qr";

    public SqlBankdatenQrRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory;
        _firmaIdProvider = firmaIdProvider;
        _userIdProvider = userIdProvider;
    }

    /// <summary>
    /// A null user id becomes Guid.Empty here, so the insert always has a value for user_id.
    /// </summary>
    private (int firmaId, Guid userId) GetCtx() => (_firmaIdProvider(), _userIdProvider() ?? Guid.Empty);

    public async Task<ObservableCollection<BankdatenQrModel>> GetBankdatenAsync()
    {
        var (firmaId, _) = GetCtx();
        var list = new List<BankdatenQrModel>();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Only the current firma's rows are returned, sorted by name; no matches yields an empty
        // collection.
        cmd.CommandText = $@"
SELECT id, name, iban, bic, verwendungszweck_vorlage, firma_id, user_id
FROM dbo.[{Tbl}]
WHERE firma_id = @firma_id
ORDER BY name;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(Map(r));
        }

        return new ObservableCollection<BankdatenQrModel>(list);
    }

    public async Task<BankdatenQrModel> AddBankdatenAsync(BankdatenQrModel model)
    {
        var (firmaId, userId) = GetCtx();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = $@"
INSERT INTO dbo.[{Tbl}]
  (name, iban, bic, verwendungszweck_vorlage, firma_id, user_id)
OUTPUT INSERTED.id
VALUES (@name, @iban, @bic, @verwendungszweck_vorlage, @firma_id, @user_id);";
        cmd.Parameters.AddWithValue("@name", model.Name);
        cmd.Parameters.AddWithValue("@iban", model.Iban);
        cmd.Parameters.AddWithValue("@bic", model.Bic);
        // A null template is sent as DBNull.Value, because ADO.NET needs that rather than null to
        // write SQL NULL.
        cmd.Parameters.AddWithValue("@verwendungszweck_vorlage",
            (object?)model.VerwendungszweckVorlage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@user_id", userId);

        // OUTPUT INSERTED.id makes the new identity the scalar result; the same model object is
        // filled in and returned, with FirmaId and UserId taken from context.
        model.Id = (int)(await cmd.ExecuteScalarAsync())!;
        model.FirmaId = firmaId;
        model.UserId = userId;
        return model;
    }

    public async Task<BankdatenQrModel> UpdateBankdatenAsync(BankdatenQrModel model)
    {
        var firmaId = GetCtx().firmaId;

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // The firma_id condition limits the update to the current firma's rows; the affected count
        // isn't read, so an unmatched id changes nothing and the model still comes back as passed.
        cmd.CommandText = $@"
UPDATE dbo.[{Tbl}]
SET name = @name, iban = @iban, bic = @bic, verwendungszweck_vorlage = @verwendungszweck_vorlage
WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", model.Id);
        cmd.Parameters.AddWithValue("@name", model.Name);
        cmd.Parameters.AddWithValue("@iban", model.Iban);
        cmd.Parameters.AddWithValue("@bic", model.Bic);
        cmd.Parameters.AddWithValue("@verwendungszweck_vorlage",
            (object?)model.VerwendungszweckVorlage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@firma_id", firmaId);

        await cmd.ExecuteNonQueryAsync();
        return model;
    }

    public async Task DeleteBankdatenAsync(int id)
    {
        var firmaId = GetCtx().firmaId;

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // An id that is absent or belongs to another firma deletes nothing and raises no error.
        cmd.CommandText = $@"
DELETE FROM dbo.[{Tbl}]
WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", firmaId);

        await cmd.ExecuteNonQueryAsync();
    }

    private static BankdatenQrModel Map(SqlDataReader r)
    {
        return new BankdatenQrModel
        {
            Id = r.GetInt32(r.GetOrdinal("id")),
            Name = r.GetString(r.GetOrdinal("name")),
            Iban = r.GetString(r.GetOrdinal("iban")),
            Bic = r.GetString(r.GetOrdinal("bic")),
            VerwendungszweckVorlage = r.IsDBNull(r.GetOrdinal("verwendungszweck_vorlage"))
                ? string.Empty
                : r.GetString(r.GetOrdinal("verwendungszweck_vorlage")),
            FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
            UserId = r.GetGuid(r.GetOrdinal("user_id")),
        };
    }
}
