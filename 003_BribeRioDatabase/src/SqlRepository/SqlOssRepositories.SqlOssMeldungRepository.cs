/*
 * Stores OSS returns as a header row in oss_meldungen with line rows in oss_meldungszeilen. Every
 * read and the status update are filtered by the firm id taken from the provider at call time, and
 * each method opens its own connection from the factory. AddMeldungAsync validates the return,
 * rejects a second return for the same year and quarter, then writes the header and its lines in
 * one transaction. SetzeStatusAsync applies the workflow transition to the object first, then
 * writes the status with all five timestamp and user pairs.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// The three providers are called on each operation, so firm and user reflect the session at that
/// moment, not at construction.
/// </summary>
public sealed class SqlOssMeldungRepository : IOssMeldungRepository
{
    private const string TblKopf = "oss_meldungen";
    private const string TblZeile = "oss_meldungszeilen";
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;
    private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

    public SqlOssMeldungRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <summary>
    /// Firm and user for the insert plans. A null or empty user id throws before any write happens.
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

    /// <summary>
    /// If several rows exist for one period, the one with the highest id is returned. Without a row
    /// the result is null.
    /// </summary>
    public async Task<OssReturn?> GetMeldungAsync(int jahr, int quartal)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();

        await using var cmd = con.CreateCommand();
        cmd.CommandText =
            "SELECT TOP 1 * FROM dbo.[oss_meldungen] WHERE firma_id=@firma_id " +
            "AND jahr=@jahr AND quartal=@quartal ORDER BY id DESC;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@jahr", jahr);
        cmd.Parameters.AddWithValue("@quartal", quartal);

        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? SqlModelMapper.Map<OssReturn>(r) : null;
    }

    public async Task<IReadOnlyList<OssReturn>> GetMeldungenAsync(int jahr)
    {
        var liste = new List<OssReturn>();

        using var con = _connectionFactory();
        await con.OpenAsync();

        await using var cmd = con.CreateCommand();
        // One row per stored return of the year, ordered by quarter. Rows of other firms are
        // excluded.
        cmd.CommandText =
            "SELECT * FROM dbo.[oss_meldungen] WHERE firma_id=@firma_id " +
            "AND jahr=@jahr ORDER BY quartal;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@jahr", jahr);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            liste.Add(SqlModelMapper.Map<OssReturn>(r));
        }
        return liste;
    }

    public async Task<IReadOnlyList<OssReturnLine>> GetZeilenAsync(long meldungId)
    {
        var liste = new List<OssReturnLine>();

        using var con = _connectionFactory();
        await con.OpenAsync();

        await using var cmd = con.CreateCommand();
        // The ORDER BY groups lines by consumption country, record type and origin country, and id
        // makes the order stable within a group.
        cmd.CommandText =
            "SELECT * FROM dbo.[oss_meldungszeilen] WHERE firma_id=@firma_id " +
            "AND meldung_id=@meldung_id " +
            "ORDER BY verbrauchsland_bop, satzart, abgangsland_bop, vat_satz, id;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@meldung_id", meldungId);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            liste.Add(SqlModelMapper.Map<OssReturnLine>(r));
        }
        return liste;
    }

    public async Task<OssReturn> AddMeldungAsync(OssReturn meldung, IReadOnlyList<OssReturnLine> zeilen)
    {
        if (meldung is null)
        {
            throw new ArgumentNullException(nameof(meldung));
        }

        // Validation runs before the context is read or any connection is opened, so an invalid
        // return writes nothing.
        OssMeldungSpeicherPruefung.Pruefe(meldung);

        var ctx = Ctx();
        // The caller's FirmaId is overwritten with the session's firm. The lines below get the
        // same treatment.
        meldung.FirmaId = ctx.firma_id;

        // The duplicate check uses its own connection and runs before the transaction below is
        // opened.
        var vorhanden = await GetMeldungAsync(meldung.Jahr, meldung.Quartal);
        if (vorhanden is not null)
        {
            throw new InvalidOperationException(
                $"Fuer {meldung.Jahr}/Q{meldung.Quartal} existiert bereits ein Meldungsstand " +
                $"(Id {vorhanden.Id}, Status {vorhanden.Status}). Zwei Staende fuer denselben " +
                "Zeitraum sind nicht zulaessig.");
        }

        //  Kopf + Zeilen in EINER Transaktion - eine Meldung ist eine Einheit
        using var con = _connectionFactory();
        await con.OpenAsync();
        // Header and lines share this transaction: a failure on any line rolls back the header
        // too.
        using var tx = (SqlTransaction)await con.BeginTransactionAsync();

        try
        {
            // The transaction is passed to the plan builder as well as set on each command.
            var plan = await _builder.BuildInsertAsync<OssReturn>(con, TblKopf, tx);
            await using (var cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, meldung, ctx);
                // The scalar result becomes the new header id. If it is null or DBNull, meldung.Id
                // keeps its previous value.
                var result = await cmd.ExecuteScalarAsync();
                if (result is not null && result != DBNull.Value)
                {
                    meldung.Id = Convert.ToInt64(result);
                }
            }

            // A null or empty line list stores the header alone.
            if (zeilen is not null && zeilen.Count > 0)
            {
                var zeilenPlan = await _builder.BuildInsertAsync<OssReturnLine>(con, TblZeile, tx);
                foreach (var zeile in zeilen)
                {
                    // Null entries are skipped rather than failing the whole return.
                    if (zeile is null)
                    {
                        continue;
                    }

                    zeile.FirmaId = ctx.firma_id;
                    // Links each line to the header id obtained just above, inside the same
                    // transaction.
                    zeile.MeldungId = meldung.Id;

                    await using var cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = zeilenPlan.Sql;
                    zeilenPlan.FillParams(cmd, zeile, ctx);
                    var result = await cmd.ExecuteScalarAsync();
                    if (result is not null && result != DBNull.Value)
                    {
                        zeile.Id = Convert.ToInt64(result);
                    }
                }
            }

            // Commit happens only after every row is inserted. Any exception rolls back and is
            // rethrown unchanged.
            await tx.CommitAsync();
            return meldung;
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    public async Task<OssReturn> SetzeStatusAsync(OssReturn meldung, OssReturnStatus nach, string benutzer, DateTime? zeitpunktUtc = null)
    {
        if (meldung is null)
        {
            throw new ArgumentNullException(nameof(meldung));
        }

        // Runs before any database access, so a rejected transition writes nothing. The status,
        // timestamps and users written below are read from meldung after this call.
        OssMeldungsWorkflow.Wechsle(meldung, nach, benutzer, zeitpunktUtc ?? DateTime.UtcNow);

        using var con = _connectionFactory();
        await con.OpenAsync();

        await using var cmd = con.CreateCommand();
        // All five timestamp and user pairs are written every time, so a value that is null on the
        // object becomes NULL in the row.
        cmd.CommandText =
            "UPDATE dbo.[oss_meldungen] SET\r\n" +
            "    status          = @status,\r\n" +
            "    geprueft_am     = @geprueft_am,     geprueft_von     = @geprueft_von,\r\n" +
            "    freigegeben_am  = @freigegeben_am,  freigegeben_von  = @freigegeben_von,\r\n" +
            "    exportiert_am   = @exportiert_am,   exportiert_von   = @exportiert_von,\r\n" +
            "    uebermittelt_am = @uebermittelt_am, uebermittelt_von = @uebermittelt_von,\r\n" +
            "    bezahlt_am      = @bezahlt_am,      bezahlt_von      = @bezahlt_von\r\n" +
            "WHERE id = @id AND firma_id = @firma_id;";
        // A null status is stored as Entwurf.
        cmd.Parameters.AddWithValue("@status", meldung.Status ?? nameof(OssReturnStatus.Entwurf));
        ZeitUndBenutzer(cmd, "geprueft", meldung.GepruefeAm, meldung.GepruefeVon);
        ZeitUndBenutzer(cmd, "freigegeben", meldung.FreigegebenAm, meldung.FreigegebenVon);
        ZeitUndBenutzer(cmd, "exportiert", meldung.ExportiertAm, meldung.ExportiertVon);
        ZeitUndBenutzer(cmd, "uebermittelt", meldung.UebermitteltAm, meldung.UebermitteltVon);
        ZeitUndBenutzer(cmd, "bezahlt", meldung.BezahltAm, meldung.BezahltVon);
        cmd.Parameters.AddWithValue("@id", meldung.Id);
        // Adding the firm id to the WHERE clause means an id belonging to another firm updates no
        // row, and this method still returns meldung.
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

        await cmd.ExecuteNonQueryAsync();
        return meldung;
    }

    private static void ZeitUndBenutzer(
        System.Data.Common.DbCommand cmd, string praefix, DateTime? zeit, string? benutzer)
    {
        var pAm = cmd.CreateParameter();
        pAm.ParameterName = "@" + praefix + "_am";
        // Setting the type explicitly keeps the parameter typed as a date even when its value is
        // DBNull.
        pAm.DbType = System.Data.DbType.DateTime2;
        pAm.Value = (object?)zeit ?? DBNull.Value;
        cmd.Parameters.Add(pAm);

        var pVon = cmd.CreateParameter();
        pVon.ParameterName = "@" + praefix + "_von";
        pVon.Value = (object?)benutzer ?? DBNull.Value;
        cmd.Parameters.Add(pVon);
    }
}
