/*
 * Reads and writes OSS ledger transactions and exchange rates in SQL Server. Each read method
 * hands a SQL text and a parameter callback to one of two reader helpers, which open their own
 * connection and map each row through SqlModelMapper. Inserts use a plan from the shared
 * SqlAutoCommandBuilder, fill it with the entity and a context from Ctx(), and take the scalar
 * result as the new id. Transaction queries and the status update filter by the firm id from the
 * provider, while exchange-rate queries have no firm filter. Every call opens and disposes its own
 * connection, so no connection or transaction spans several calls.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Tax;
namespace BribeRio.Database.SqlRepository;

public sealed class SqlOssLedgerRepository : IOssLedgerRepository
{
    /// <summary>
    /// These names are used only by the generated insert and the status update; the read and update
    /// queries spell the table names inline, so a rename must touch both places.
    /// </summary>
    private const string TblTx = "oss_transaktionen";
    private const string TblKurs = "oss_wechselkurse";
    /// <summary>
    /// The three providers are invoked per operation, so the firm and user are read anew on each
    /// call rather than fixed at construction.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;
    private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

    public SqlOssLedgerRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <summary>
    /// Pairs the current firm id with the user id for insert plans, and throws
    /// InvalidOperationException when the user id is null or Guid.Empty.
    /// </summary>
    private SqlAutoCommandBuilder.SqlRepoContext Ctx()
    {
        var uid = _userIdProvider();
        if (uid is null || uid == Guid.Empty)
        {
            throw new InvalidOperationException("Kein UserId im Kontext gesetzt. Nach dem Login muss Db.CurrentBenutzerFirma gesetzt sein.");
        }

        return new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), uid.Value);
    }

    //  Ledger
    public async Task<IReadOnlyList<OssTransaction>> GetTransaktionenAsync(int jahr, int quartal)
    {
        // Results are ordered by steuerstichtag and then by id, which gives a stable order when
        // several rows share the same date.
        return await LiesTransaktionenAsync(
            "SELECT * FROM dbo.[oss_transaktionen] WHERE firma_id=@firma_id " +
            "AND oss_jahr=@jahr AND oss_quartal=@quartal ORDER BY steuerstichtag, id;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@jahr", jahr);
                cmd.Parameters.AddWithValue("@quartal", quartal);
            });
    }

    /// <summary>Die Transaktionen, die auf die angegebene Ursprungstransaktion verweisen, nach id.</summary>
    public async Task<IReadOnlyList<OssTransaction>> GetTransaktionenZuUrsprungAsync(long ursprungTransaktionId)
    {
        return await LiesTransaktionenAsync(
            "SELECT * FROM dbo.[oss_transaktionen] WHERE firma_id=@firma_id " +
            "AND ursprung_transaktion_id=@ursprung ORDER BY id;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@ursprung", ursprungTransaktionId);
            });
    }

    public async Task<IReadOnlyList<OssTransaction>> GetOffeneTransaktionenAsync(int jahr, int quartal)
    {
        // Status is compared against the enum member name as text, the same form SetzeStatusAsync
        // writes with status.ToString().
        return await LiesTransaktionenAsync(
            "SELECT * FROM dbo.[oss_transaktionen] WHERE firma_id=@firma_id " +
            "AND oss_jahr=@jahr AND oss_quartal=@quartal AND status=@status ORDER BY steuerstichtag, id;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@jahr", jahr);
                cmd.Parameters.AddWithValue("@quartal", quartal);
                cmd.Parameters.AddWithValue("@status", nameof(OssTransactionStatus.Offen));
            });
    }

    public async Task<OssTransaction?> GetTransaktionAsync(string belegTyp, string belegNummer, int positionNr)
    {
        // When several rows share the same document type, number and position, TOP 1 with ORDER BY
        // id DESC returns the newest. Null type or number is sent as an empty string, and null is
        // returned when no row matches.
        var werte = await LiesTransaktionenAsync(
            "SELECT TOP 1 * FROM dbo.[oss_transaktionen] WHERE firma_id=@firma_id " +
            "AND beleg_typ=@typ AND beleg_nummer=@nr AND position_nr=@pos ORDER BY id DESC;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                cmd.Parameters.AddWithValue("@typ", belegTyp ?? string.Empty);
                cmd.Parameters.AddWithValue("@nr", belegNummer ?? string.Empty);
                cmd.Parameters.AddWithValue("@pos", positionNr);
            });
        return werte.Count > 0 ? werte[0] : null;
    }

    public async Task<OssTransaction> AddTransaktionAsync(OssTransaction transaktion)
    {
        if (transaktion is null)
        {
            throw new ArgumentNullException(nameof(transaktion));
        }

        // Validation runs first, so an invalid entry throws before the user context is checked or
        // a connection is opened.
        OssLedgerEintragPruefung.Pruefe(transaktion);

        var ctx = Ctx();
        // Any FirmaId the caller set is overwritten with the context firm, and the same object is
        // returned.
        transaktion.FirmaId = ctx.firma_id;

        using var con = _connectionFactory();
        await con.OpenAsync();

        var plan = await _builder.BuildInsertAsync<OssTransaction>(con, TblTx, null);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, transaktion, ctx);

        // The scalar result becomes the new Id; if it is null or DBNull, Id keeps the value it
        // had.
        var result = await cmd.ExecuteScalarAsync();
        if (result is not null && result != DBNull.Value)
        {
            transaktion.Id = Convert.ToInt64(result);
        }

        return transaktion;
    }

    /// <summary>
    /// Returns the number of rows the database reports as changed. A null or empty list returns 0
    /// without opening a connection.
    /// </summary>
    public async Task<int> SetzeStatusAsync(IReadOnlyList<long> ids, OssTransactionStatus status)
    {
        if (ids is null || ids.Count == 0)
        {
            return 0;
        }

        // Each id gets its own parameter name; for ids [5, 9] the clause becomes "id IN
        // (@id0,@id1)" with @id0=5 and @id1=9.
        var namen = ids.Select((_, i) => "@id" + i).ToList();

        using var con = _connectionFactory();
        await con.OpenAsync();

        await using var cmd = con.CreateCommand();
        // The firma_id condition means ids belonging to another firm are left unchanged and not
        // counted in the result.
        cmd.CommandText =
            $"UPDATE dbo.[{TblTx}] SET status=@status " +
            $"WHERE firma_id=@firma_id AND id IN ({string.Join(",", namen)});";
        cmd.Parameters.AddWithValue("@status", status.ToString());
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        for (var i = 0; i < ids.Count; i++)
        {
            cmd.Parameters.AddWithValue(namen[i], ids[i]);
        }

        return await cmd.ExecuteNonQueryAsync();
    }

    //  Wechselkurse
    public async Task<OssExchangeRate?> GetWechselkursAsync(string waehrung, int jahr, int quartal)
    {
        // The currency is matched in upper case. If several rates exist for one quarter, the one
        // with the latest kurs_datum wins, with the higher id breaking ties.
        var kurse = await LiesKurseAsync(
            "SELECT TOP 1 * FROM dbo.[oss_wechselkurse] WHERE waehrung=@waehrung " +
            "AND jahr=@jahr AND quartal=@quartal ORDER BY kurs_datum DESC, id DESC;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@waehrung",
                    (waehrung ?? string.Empty).ToUpperInvariant());
                cmd.Parameters.AddWithValue("@jahr", jahr);
                cmd.Parameters.AddWithValue("@quartal", quartal);
            });
        return kurse.Count > 0 ? kurse[0] : null;
    }

    public async Task<IReadOnlyList<OssExchangeRate>> GetWechselkurseAsync(int jahr, int quartal)
    {
        return await LiesKurseAsync(
            "SELECT * FROM dbo.[oss_wechselkurse] WHERE jahr=@jahr AND quartal=@quartal " +
            "ORDER BY waehrung;",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@jahr", jahr);
                cmd.Parameters.AddWithValue("@quartal", quartal);
            });
    }

    /// <summary>
    /// Upper-cases the currency, then looks for a rate with the same currency, year and quarter.
    /// That lookup opens its own connection before this method opens its second one. Only the
    /// insert path calls Ctx, so only inserting requires a set user id.
    /// </summary>
    public async Task<OssExchangeRate> UpsertWechselkursAsync(OssExchangeRate kurs)
    {
        if (kurs is null)
        {
            throw new ArgumentNullException(nameof(kurs));
        }

        kurs.Waehrung = (kurs.Waehrung ?? string.Empty).ToUpperInvariant();

        var vorhanden = await GetWechselkursAsync(kurs.Waehrung, kurs.Jahr, kurs.Quartal);

        using var con = _connectionFactory();
        await con.OpenAsync();

        if (vorhanden is null)
        {
            // The insert path takes the new id from the scalar result in the same way
            // AddTransaktionAsync does.
            var plan = await _builder.BuildInsertAsync<OssExchangeRate>(con, TblKurs, null);
            await using var insert = con.CreateCommand();
            insert.CommandText = plan.Sql;
            plan.FillParams(insert, kurs, Ctx());
            var result = await insert.ExecuteScalarAsync();
            if (result is not null && result != DBNull.Value)
            {
                kurs.Id = Convert.ToInt64(result);
            }
            return kurs;
        }

        // The existing row's id is copied so the returned object points at the updated row.
        kurs.Id = vorhanden.Id;
        await using var cmd = con.CreateCommand();
        // Only the rate values and their metadata are overwritten; currency, year and quarter stay
        // as they are.
        cmd.CommandText =
            "UPDATE dbo.[oss_wechselkurse] SET kurs=@kurs, kurs_datum=@kurs_datum, " +
            "quelle=@quelle, abgerufen_am=@abgerufen_am, manuell_gesetzt=@manuell, " +
            "override_grund=@grund WHERE id=@id;";
        cmd.Parameters.Add("@kurs", SqlDbType.Decimal).Value = kurs.Kurs;
        cmd.Parameters.Add("@kurs_datum", SqlDbType.DateTime2).Value = kurs.KursDatum;
        // A null Quelle is stored as "EZB" and a null OverrideGrund as database NULL.
        cmd.Parameters.AddWithValue("@quelle", kurs.Quelle ?? "EZB");
        cmd.Parameters.Add("@abgerufen_am", SqlDbType.DateTime2).Value = kurs.AbgerufenAm;
        cmd.Parameters.AddWithValue("@manuell", kurs.ManuellGesetzt);
        cmd.Parameters.AddWithValue("@grund", (object?)kurs.OverrideGrund ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", kurs.Id);
        await cmd.ExecuteNonQueryAsync();

        return kurs;
    }

    //  Reader
    private async Task<IReadOnlyList<OssTransaction>> LiesTransaktionenAsync(string sql, Action<SqlCommand> parameter)
    {
        var liste = new List<OssTransaction>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        parameter(cmd);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            liste.Add(SqlModelMapper.Map<OssTransaction>(r));
        }
        return liste;
    }

    /// <summary>
    /// Works like LiesTransaktionenAsync but maps each row to an OssExchangeRate.
    /// </summary>
    private async Task<IReadOnlyList<OssExchangeRate>> LiesKurseAsync(string sql, Action<SqlCommand> parameter)
    {
        var liste = new List<OssExchangeRate>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        parameter(cmd);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            liste.Add(SqlModelMapper.Map<OssExchangeRate>(r));
        }
        return liste;
    }
}

