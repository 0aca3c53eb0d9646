/*
 * Stores and reads partner links in partner_verknuepfungen: a list per company, a lookup by
 * invitation code, an insert that returns the new id, and an update by id. Each method opens its
 * own connection from the factory and disposes it when done, and all reads build objects through
 * the shared Map. Status is stored as the int value of PartnerStatus. The three optional dates go
 * to the database as SQL NULL when empty and come back as null. Only the company list takes a
 * CancellationToken, which it passes to opening, executing and reading.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Partner;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// ADO.NET-Implementierung von <see cref="IPartnerVerknuepfungRepository"/>.
/// Tabelle: <c>partner_verknuepfungen</c>.
/// </summary>
public sealed class SqlPartnerVerknuepfungRepository : IPartnerVerknuepfungRepository
{
    /// <summary>
    /// Must return a new, unopened connection on every call, because each method opens and disposes
    /// the connection itself.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;
    private const string Tbl = "partner_verknuepfungen";

    public SqlPartnerVerknuepfungRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory;
        _firmaIdProvider = firmaIdProvider;
        _userIdProvider = userIdProvider;
    }

    /// <summary>
    /// Returns only the given company's rows, newest erstellt_am first. A company with no rows
    /// gives an empty list.
    /// </summary>
    public async Task<List<PartnerVerknuepfung>> GetByFirmaIdAsync(int firmaId, CancellationToken ct = default)
    {
        var list = new List<PartnerVerknuepfung>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = $@"
SELECT id, firma_id, partner_firma_id, partner_firma_name, partner_firma_hash, status,
       einladungscode, partner_token, erstellt_am, bestaetigt_am,
       ablauf_datum, widerrufen_am, erstellt_von_user_id, erstellt_von_name, notiz
FROM dbo.[{Tbl}]
WHERE firma_id = @firma_id
ORDER BY erstellt_am DESC;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(Map(r));
        return list;
    }

    public async Task<PartnerVerknuepfung?> GetByEinladungscodeAsync(string einladungscode)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // There is no ORDER BY, so TOP 1 returns any one of the rows if several share the code. If
        // nothing matches, the ReadAsync check below returns null.
        cmd.CommandText = $@"
SELECT TOP 1 id, firma_id, partner_firma_id, partner_firma_name, partner_firma_hash, status,
       einladungscode, partner_token, erstellt_am, bestaetigt_am,
       ablauf_datum, widerrufen_am, erstellt_von_user_id, erstellt_von_name, notiz
FROM dbo.[{Tbl}]
WHERE einladungscode = @code;";
        cmd.Parameters.AddWithValue("@code", einladungscode);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<PartnerVerknuepfung> InsertAsync(PartnerVerknuepfung v)
    {
        // A FirmaId of 0 means the company comes from the provider. For example, with a provider
        // value of 12 the row gets firma_id 12; any other FirmaId is kept as it is.
        var firmaId = v.FirmaId == 0 ? _firmaIdProvider() : v.FirmaId;
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // OUTPUT INSERTED.id sends the generated id back as a one-row result, which
        // ExecuteScalarAsync reads.
        cmd.CommandText = $@"
INSERT INTO dbo.[{Tbl}]
  (firma_id, partner_firma_id, partner_firma_name, partner_firma_hash, status,
   einladungscode, partner_token, erstellt_am, bestaetigt_am,
   ablauf_datum, widerrufen_am, erstellt_von_user_id, erstellt_von_name, notiz)
OUTPUT INSERTED.id
VALUES
  (@firma_id, @partner_firma_id, @partner_firma_name, @partner_firma_hash, @status,
   @einladungscode, @partner_token, @erstellt_am, @bestaetigt_am,
   @ablauf_datum, @widerrufen_am, @erstellt_von_user_id, @erstellt_von_name, @notiz);";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@partner_firma_id", v.PartnerFirmaId);
        cmd.Parameters.AddWithValue("@partner_firma_name", v.PartnerFirmaName);
        cmd.Parameters.AddWithValue("@partner_firma_hash", v.PartnerFirmaHash);
        cmd.Parameters.AddWithValue("@status", (int)v.Status);
        cmd.Parameters.AddWithValue("@einladungscode", v.Einladungscode);
        cmd.Parameters.AddWithValue("@partner_token", v.PartnerToken);
        cmd.Parameters.AddWithValue("@erstellt_am", v.ErstelltAm);
        // A plain null would leave the parameter without a value, so an empty date is sent as
        // DBNull.Value to store SQL NULL.
        cmd.Parameters.AddWithValue("@bestaetigt_am", (object?)v.BestaetigtAm ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ablauf_datum", (object?)v.AblaufDatum ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@widerrufen_am", (object?)v.WiderrufenAm ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@erstellt_von_user_id", v.ErstelltVonUserId);
        cmd.Parameters.AddWithValue("@erstellt_von_name", v.ErstelltVonName);
        cmd.Parameters.AddWithValue("@notiz", v.Notiz);
        // The scalar is unboxed straight to int, so the id column has to be int, matching what Map
        // reads.
        v.Id = (int)(await cmd.ExecuteScalarAsync())!;
        // This is set only after the insert has succeeded. The same instance is returned with its
        // new Id and resolved FirmaId.
        v.FirmaId = firmaId;
        return v;
    }

    /// <summary>
    /// Rewrites every column except firma_id, erstellt_am and erstellt_von_user_id, which keep
    /// their inserted values. The affected-row count is discarded, so an id that matches nothing
    /// changes nothing and raises no error.
    /// </summary>
    public async Task UpdateAsync(PartnerVerknuepfung v)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = $@"
UPDATE dbo.[{Tbl}] SET
  partner_firma_id     = @partner_firma_id,
  partner_firma_name   = @partner_firma_name,
  partner_firma_hash   = @partner_firma_hash,
  status               = @status,
  einladungscode       = @einladungscode,
  partner_token        = @partner_token,
  bestaetigt_am        = @bestaetigt_am,
  ablauf_datum         = @ablauf_datum,
  widerrufen_am        = @widerrufen_am,
  erstellt_von_name    = @erstellt_von_name,
  notiz                = @notiz
WHERE id = @id;";
        cmd.Parameters.AddWithValue("@id", v.Id);
        cmd.Parameters.AddWithValue("@partner_firma_id", v.PartnerFirmaId);
        cmd.Parameters.AddWithValue("@partner_firma_name", v.PartnerFirmaName);
        cmd.Parameters.AddWithValue("@partner_firma_hash", v.PartnerFirmaHash);
        cmd.Parameters.AddWithValue("@status", (int)v.Status);
        cmd.Parameters.AddWithValue("@einladungscode", v.Einladungscode);
        cmd.Parameters.AddWithValue("@partner_token", v.PartnerToken);
        cmd.Parameters.AddWithValue("@bestaetigt_am", (object?)v.BestaetigtAm ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ablauf_datum", (object?)v.AblaufDatum ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@widerrufen_am", (object?)v.WiderrufenAm ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@erstellt_von_name", v.ErstelltVonName);
        cmd.Parameters.AddWithValue("@notiz", v.Notiz);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// partner_firma_id, status, erstellt_am and erstellt_von_user_id are read without a null check
    /// and must hold values. NULL text becomes an empty string and NULL dates become null. The
    /// status int is cast to PartnerStatus as it is.
    /// </summary>
    private static PartnerVerknuepfung Map(SqlDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        PartnerFirmaId = r.GetInt32(r.GetOrdinal("partner_firma_id")),
        PartnerFirmaName = r.IsDBNull(r.GetOrdinal("partner_firma_name")) ? "" : r.GetString(r.GetOrdinal("partner_firma_name")),
        PartnerFirmaHash = r.IsDBNull(r.GetOrdinal("partner_firma_hash")) ? "" : r.GetString(r.GetOrdinal("partner_firma_hash")),
        Status = (PartnerStatus)r.GetInt32(r.GetOrdinal("status")),
        Einladungscode = r.IsDBNull(r.GetOrdinal("einladungscode")) ? "" : r.GetString(r.GetOrdinal("einladungscode")),
        PartnerToken = r.IsDBNull(r.GetOrdinal("partner_token")) ? "" : r.GetString(r.GetOrdinal("partner_token")),
        ErstelltAm = r.GetDateTime(r.GetOrdinal("erstellt_am")),
        BestaetigtAm = r.IsDBNull(r.GetOrdinal("bestaetigt_am")) ? null : r.GetDateTime(r.GetOrdinal("bestaetigt_am")),
        AblaufDatum = r.IsDBNull(r.GetOrdinal("ablauf_datum")) ? null : r.GetDateTime(r.GetOrdinal("ablauf_datum")),
        WiderrufenAm = r.IsDBNull(r.GetOrdinal("widerrufen_am")) ? null : r.GetDateTime(r.GetOrdinal("widerrufen_am")),
        ErstelltVonUserId = r.GetGuid(r.GetOrdinal("erstellt_von_user_id")),
        ErstelltVonName = r.IsDBNull(r.GetOrdinal("erstellt_von_name")) ? "" : r.GetString(r.GetOrdinal("erstellt_von_name")),
        Notiz = r.IsDBNull(r.GetOrdinal("notiz")) ? "" : r.GetString(r.GetOrdinal("notiz")),
    };
}
