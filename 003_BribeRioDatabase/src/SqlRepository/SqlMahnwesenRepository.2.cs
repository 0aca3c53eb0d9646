/*
 * Stores and loads dunning records (Mahnungen) in the SQL Server table dbo.[mahnungen], with every
 * query and change limited to the firm id the current context supplies. Each public method gets a
 * fresh connection from the factory, opens it, runs one parameterized command and disposes both
 * before returning. GetCtx reads the firm and user ids anew on every call, so a change in either
 * provider applies to the next call. AddParams builds the parameters for the insert, and
 * MapMahnung turns each row read back into a model. Status goes to the database as the enum's name
 * and is parsed back from that text.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System.Collections.ObjectModel;

namespace BribeRio.Database.SqlRepository;

public sealed class SqlMahnwesenRepository : IMahnwesenRepository
{
    /// <summary>
    /// Called once per operation, and the method then opens and disposes the connection, so the
    /// factory has to return a new, not yet opened connection each time.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int>           _firmaIdProvider;
    private readonly Func<Guid?>         _userIdProvider;

    private const string TblMahnungen = "mahnungen";

    /// <summary>
    /// A missing user id becomes Guid.Empty. AddMahnungAsync then stores that value in user_id and
    /// copies it onto the returned model.
    /// </summary>
    private (int firmaId, Guid userId) GetCtx() => (_firmaIdProvider(), _userIdProvider() ?? Guid.Empty);

    public SqlMahnwesenRepository(
        Func<SqlConnection> connectionFactory,
        Func<int>          firmaIdProvider,
        Func<Guid?>        userIdProvider)
    {
        _connectionFactory = connectionFactory;
        _firmaIdProvider   = firmaIdProvider;
        _userIdProvider    = userIdProvider;
    }

    // ---------------------------------------------------------------- Queries

    public async Task<ObservableCollection<MahnungModel>> GetMahnungenAsync()
    {
        var (firmaId, _) = GetCtx();
        var list = new List<MahnungModel>();

        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Rows come back newest first by mahn_datum and only for the current firm. A firm with no
        // rows gets an empty collection, not null.
        cmd.CommandText = @"
SELECT id, beleg_id, kunden_id, kunden_name, rechnungs_nr, rechnungsdatum,
       faelligkeitsdatum, offener_betrag, mahn_gebuehr, mahn_stufe,
       mahn_datum, versand_datum, status, notiz, firma_id, user_id
FROM dbo.[mahnungen]
WHERE firma_id = @firma_id
ORDER BY mahn_datum DESC;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(MapMahnung(r));

        return new ObservableCollection<MahnungModel>(list);
    }

    // ------------------------------------------------------------ Mutations

    public async Task<MahnungModel> AddMahnungAsync(MahnungModel m)
    {
        var (firmaId, userId) = GetCtx();

        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = @"
INSERT INTO dbo.[mahnungen]
  (beleg_id, kunden_id, kunden_name, rechnungs_nr, rechnungsdatum,
   faelligkeitsdatum, offener_betrag, mahn_gebuehr, mahn_stufe,
   mahn_datum, versand_datum, status, notiz, firma_id, user_id)
OUTPUT INSERTED.id
VALUES
  (@beleg_id, @kunden_id, @kunden_name, @rechnungs_nr, @rechnungsdatum,
   @faelligkeitsdatum, @offener_betrag, @mahn_gebuehr, @mahn_stufe,
   @mahn_datum, @versand_datum, @status, @notiz, @firma_id, @user_id);";
        // Binds all fifteen parameters in the VALUES list, including the context's firm and user
        // ids. Those replace whatever FirmaId and UserId the caller set on the model.
        AddParams(cmd, m, firmaId, userId);

        // OUTPUT INSERTED.id makes ExecuteScalarAsync return the new row's id. The cast assumes
        // the column is an int.
        var id = (int)(await cmd.ExecuteScalarAsync())!;
        // The same instance that was passed in gets its id and owner fields filled in and is
        // returned. Callers holding a reference see the change.
        m.Id     = id;
        m.FirmaId = firmaId;
        m.UserId  = userId;
        return m;
    }

    public async Task UpdateMahnungAsync(MahnungModel m)
    {
        var (firmaId, _) = GetCtx();

        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Only the listed columns change. Beleg, invoice number, invoice and due dates, firm and
        // user stay as inserted. An id that belongs to another firm matches no row, so nothing
        // happens and no error is raised.
        cmd.CommandText = @"
UPDATE dbo.[mahnungen] SET
  kunden_id = @kunden_id, kunden_name = @kunden_name, offener_betrag = @offener_betrag,
  mahn_gebuehr = @mahn_gebuehr, mahn_stufe = @mahn_stufe, mahn_datum = @mahn_datum,
  versand_datum = @versand_datum, status = @status, notiz = @notiz
WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id",            m.Id);
        cmd.Parameters.AddWithValue("@firma_id",      firmaId);
        // A null customer id is sent as DBNull.Value so the column is set to SQL NULL.
        cmd.Parameters.AddWithValue("@kunden_id",     (object?)m.KundenId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kunden_name",   m.KundenName);
        cmd.Parameters.AddWithValue("@offener_betrag",m.OffenerBetrag);
        cmd.Parameters.AddWithValue("@mahn_gebuehr",  m.MahnGebuehr);
        cmd.Parameters.AddWithValue("@mahn_stufe",    m.MahnStufe);
        cmd.Parameters.AddWithValue("@mahn_datum",    m.MahnDatum);
        cmd.Parameters.AddWithValue("@versand_datum", (object?)m.VersandDatum ?? DBNull.Value);
        // The enum name is stored as text. MapMahnung parses it back, and
        // GetBelegeWithMahnungenAsync compares against the literal 'Offen'.
        cmd.Parameters.AddWithValue("@status",        m.Status.ToString());
        // A null note is stored as an empty string, so reading it back gives "" and never null.
        cmd.Parameters.AddWithValue("@notiz",         m.Notiz ?? string.Empty);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteMahnungAsync(int id)
    {
        var (firmaId, _) = GetCtx();

        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Limited to the current firm. A missing id or a foreign row deletes nothing and raises no
        // error.
        cmd.CommandText = "DELETE FROM dbo.[mahnungen] WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id",        id);
        cmd.Parameters.AddWithValue("@firma_id",  firmaId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<int>> GetBelegeWithMahnungenAsync()
    {
        var (firmaId, _) = GetCtx();
        var ids = new List<int>();

        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Counts only reminders whose status text is 'Offen'. DISTINCT returns each beleg once
        // even when it has several open reminders, and there is no ORDER BY, so the list order is
        // not fixed.
        cmd.CommandText = "SELECT DISTINCT beleg_id FROM dbo.[mahnungen] WHERE firma_id = @firma_id AND status = 'Offen';";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            ids.Add(r.GetInt32(0));

        return ids;
    }

    // ---------------------------------------------------------------- Helpers

    private static void AddParams(SqlCommand cmd, MahnungModel m, int firmaId, Guid userId)
    {
        // Parameter names must match the placeholders in the INSERT statement, because the values
        // are matched to the SQL by name.
        cmd.Parameters.AddWithValue("@beleg_id",          m.BelegId);
        cmd.Parameters.AddWithValue("@kunden_id",         (object?)m.KundenId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kunden_name",       m.KundenName);
        cmd.Parameters.AddWithValue("@rechnungs_nr",      m.RechnungsNr);
        cmd.Parameters.AddWithValue("@rechnungsdatum",    m.Rechnungsdatum);
        cmd.Parameters.AddWithValue("@faelligkeitsdatum", m.Faelligkeitsdatum);
        cmd.Parameters.AddWithValue("@offener_betrag",    m.OffenerBetrag);
        cmd.Parameters.AddWithValue("@mahn_gebuehr",      m.MahnGebuehr);
        cmd.Parameters.AddWithValue("@mahn_stufe",        m.MahnStufe);
        cmd.Parameters.AddWithValue("@mahn_datum",        m.MahnDatum);
        cmd.Parameters.AddWithValue("@versand_datum",     (object?)m.VersandDatum ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@status",            m.Status.ToString());
        cmd.Parameters.AddWithValue("@notiz",             m.Notiz ?? string.Empty);
        cmd.Parameters.AddWithValue("@firma_id",          firmaId);
        cmd.Parameters.AddWithValue("@user_id",           userId);
    }

    /// <summary>
    /// Looks up each column's ordinal by name, so the column order of the SELECT does not matter.
    /// Nullable text columns come back as empty strings and nullable ids and dates as null. A
    /// status text that is not a MahnStatus name falls back to Offen. Reading a NULL from a
    /// non-null-checked column such as mahn_datum or status throws.
    /// </summary>
    private static MahnungModel MapMahnung(SqlDataReader r) => new()
    {
        Id               = r.GetInt32(r.GetOrdinal("id")),
        BelegId          = r.GetInt32(r.GetOrdinal("beleg_id")),
        KundenId         = r.IsDBNull(r.GetOrdinal("kunden_id"))      ? null : r.GetInt32(r.GetOrdinal("kunden_id")),
        KundenName       = r.IsDBNull(r.GetOrdinal("kunden_name"))    ? string.Empty : r.GetString(r.GetOrdinal("kunden_name")),
        RechnungsNr      = r.IsDBNull(r.GetOrdinal("rechnungs_nr"))   ? string.Empty : r.GetString(r.GetOrdinal("rechnungs_nr")),
        Rechnungsdatum   = r.GetDateTime(r.GetOrdinal("rechnungsdatum")),
        Faelligkeitsdatum= r.GetDateTime(r.GetOrdinal("faelligkeitsdatum")),
        OffenerBetrag    = r.GetDecimal(r.GetOrdinal("offener_betrag")),
        MahnGebuehr      = r.GetDecimal(r.GetOrdinal("mahn_gebuehr")),
        MahnStufe        = r.GetInt32(r.GetOrdinal("mahn_stufe")),
        MahnDatum        = r.GetDateTime(r.GetOrdinal("mahn_datum")),
        VersandDatum     = r.IsDBNull(r.GetOrdinal("versand_datum"))  ? null : r.GetDateTime(r.GetOrdinal("versand_datum")),
        Status           = Enum.TryParse<MahnStatus>(r.GetString(r.GetOrdinal("status")), out var s) ? s : MahnStatus.Offen,
        Notiz            = r.IsDBNull(r.GetOrdinal("notiz"))          ? string.Empty : r.GetString(r.GetOrdinal("notiz")),
        FirmaId          = r.GetInt32(r.GetOrdinal("firma_id")),
        UserId           = r.GetGuid(r.GetOrdinal("user_id"))
    };
}
