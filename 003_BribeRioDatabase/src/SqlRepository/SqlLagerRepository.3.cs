/*
 * Reads and writes storage locations, the QR-code labels assigned to them, their change history,
 * per-user favourites and per-location inventory counts in SQL Server. Every method opens its own
 * connection from the connection factory and takes the company id from GetCtx(). Each hand-written
 * query filters on that firma_id, and each insert stamps it onto the object first. Rows are turned
 * into models with SqlModelMapper. Inserts use a plan from _builder, and the scalar the insert
 * returns is written back as the object's Id. Only QR batch generation and inventory insertion run
 * inside an explicit transaction.
 */
using System.Collections.ObjectModel;
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.Database.Lager;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Server-Implementierung der LagerRepository.
/// </summary>
public sealed partial class SqlLagerRepository : ILagerRepository, IInventurRepository,
    IEbayLagerRepository, IInventurMobileZaehlRepository,
    ILagerBuchungAtomarRepository, ILagerBestandPflegeRepository,
    IInventurKampagnenStartRepository, IBelegLagerRuecknahmeRepository,
    ILagerRepositoryMitFaehigkeiten
{
    // ── LAGERPLATZ-QRCODES ──

    public async Task<LagerOrt?> GetLagerortByQrCodeAsync(string qrCode)
    {
        // A blank code returns null without touching the database.
        if (string.IsNullOrWhiteSpace(qrCode)) return null;
        var ctx = GetCtx();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[lagerorte]
WHERE firma_id = @firma_id AND (qr_code = @qr OR technische_id = @qr);";
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        cmd.Parameters.AddWithValue("@qr", qrCode);
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return SqlModelMapper.Map<LagerOrt>(r);
    }

    public async Task<List<LagerOrt>> SearchLagerorteAsync(string suchbegriff, int limit = 50)
    {
        var ctx = GetCtx();
        // A blank search term returns an empty list rather than every location of the company.
        if (string.IsNullOrWhiteSpace(suchbegriff)) return [];
        // The term is trimmed and wrapped for a contains-search, e.g. " R3 " becomes "%R3%", which
        // matches "R3" anywhere in any of the listed columns.
        var term = $"%{suchbegriff.Trim()}%";
        var list = new List<LagerOrt>();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT TOP (@limit) *
FROM dbo.[lagerorte]
WHERE firma_id = @firma_id
  AND (
    name LIKE @term
    OR technische_id LIKE @term
    OR kurzcode LIKE @term
    OR anzeigename LIKE @term
    OR qr_code LIKE @term
    OR gebaeude LIKE @term
    OR regal LIKE @term
    OR platz LIKE @term
    OR bereich LIKE @term
    OR untereinheit LIKE @term
    OR feinposition LIKE @term
    OR bemerkungen LIKE @term
  )
ORDER BY name;";
        // TOP takes the limit as a parameter, and results are sorted by name before it applies, so
        // the first `limit` names alphabetically come back.
        cmd.Parameters.AddWithValue("@limit", limit);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        cmd.Parameters.AddWithValue("@term", term);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(SqlModelMapper.Map<LagerOrt>(r));
        return list;
    }

    public async Task<List<LagerplatzQrCode>> GenerateQrCodesAsync(int anzahl, EtikettenFormat format)
    {
        // Accepts 1 to 10,000 inclusive; 0, negative values or 10,001 throw before any connection
        // is opened.
        if (anzahl <= 0 || anzahl > 10_000)
            throw new ArgumentOutOfRangeException(nameof(anzahl), "Anzahl muss zwischen 1 und 10.000 liegen.");

        var ctx = GetCtx();
        // One timestamp is taken for the whole batch, so every code generated in a call shares the
        // same Erstelldatum.
        var now = DateTime.UtcNow;
        var results = new List<LagerplatzQrCode>();

        using var con = _connectionFactory();
        await con.OpenAsync();
        // The insert plan is built once, before the transaction begins, and reused for every row
        // in the loop.
        var plan = await _builder.BuildInsertAsync<LagerplatzQrCode>(con, TblQrCode);
        // All inserts share this transaction. If any insert throws, the method leaves before
        // CommitAsync, and disposing the uncommitted transaction rolls it back, so no partial
        // batch is stored.
        var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.ReadCommitted);

        try
        {
            for (int i = 0; i < anzahl; i++)
            {
                var qr = new LagerplatzQrCode
                {
                    FirmaId = ctx.firma_id,
                    Code = LagerplatzQrCode.GenerateCode(),
                    Status = QrCodeStatus.Generiert,
                    EtikettenFormat = format,
                    Erstelldatum = now,
                    ErstelltVon = ctx.UserId,
                };

                using var cmd = con.CreateCommand();
                // Commands on a connection with a pending local transaction must be enlisted in
                // it, or SqlClient refuses to execute them.
                cmd.Transaction = tx;
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, qr, ctx);
                var idObj = await cmd.ExecuteScalarAsync();
                // The scalar returned by the insert plan is taken as the new row's Id and set on
                // the in-memory object, so callers get ids without re-reading.
                SqlModelMapper.TrySet(qr, "Id", Convert.ToInt32(idObj));
                results.Add(qr);
            }

            await tx.CommitAsync();
            return results;
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    public async Task<ObservableCollection<LagerplatzQrCode>> GetQrCodesAsync()
    {
        var ctx = GetCtx();
        var list = new List<LagerplatzQrCode>();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT *
FROM dbo.[lagerplatz_qrcodes]
WHERE firma_id = @firma_id
ORDER BY erstelldatum DESC;";
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(SqlModelMapper.Map<LagerplatzQrCode>(r));
        // Returns all codes of the company, newest first, wrapped in an ObservableCollection for
        // binding.
        return new ObservableCollection<LagerplatzQrCode>(list);
    }

    public async Task<List<LagerplatzQrCode>> GetUnzugeordneteQrCodesAsync()
    {
        var ctx = GetCtx();
        var list = new List<LagerplatzQrCode>();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT *
FROM dbo.[lagerplatz_qrcodes]
WHERE firma_id = @firma_id AND lagerort_id IS NULL AND status IN (0, 1, 2)
ORDER BY erstelldatum DESC;";
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(SqlModelMapper.Map<LagerplatzQrCode>(r));
        return list;
    }

    public async Task<LagerplatzQrCode?> GetQrCodeByCodeAsync(string code)
    {
        // A blank code returns null without a query.
        if (string.IsNullOrWhiteSpace(code)) return null;
        var ctx = GetCtx();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[lagerplatz_qrcodes]
WHERE firma_id = @firma_id AND code = @code;";
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        cmd.Parameters.AddWithValue("@code", code);
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return SqlModelMapper.Map<LagerplatzQrCode>(r);
    }

    public async Task<LagerplatzQrCode> UpdateQrCodeAsync(LagerplatzQrCode qrCode)
    {
        if (qrCode is null) throw new ArgumentNullException(nameof(qrCode));
        var ctx = GetCtx();
        // FirmaId is overwritten with the current company, whatever the caller set, before the
        // update plan is built.
        qrCode.FirmaId = ctx.firma_id;
        using var con = _connectionFactory();
        await con.OpenAsync();
        // The update plan is keyed on the columns "id" and "firma_id", and qrCode.Id is passed as
        // the key value.
        var b = await _builder.BuildUpdateAsync<LagerplatzQrCode>(con, TblQrCode, "id", "firma_id");
        using var cmd = con.CreateCommand();
        cmd.CommandText = b.Sql;
        b.FillParams(cmd, qrCode, ctx, qrCode.Id);
        await cmd.ExecuteNonQueryAsync();
        // The same instance is returned. The number of affected rows is not checked, so an unknown
        // id still returns normally.
        return qrCode;
    }

    public async Task ZuordneQrCodeAsync(int qrCodeId, int lagerortId)
    {
        var ctx = GetCtx();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
UPDATE dbo.[lagerplatz_qrcodes]
SET lagerort_id = @loid, status = @status, zuordnung_datum = @now
WHERE Id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@loid", lagerortId);
        cmd.Parameters.AddWithValue("@status", (int)QrCodeStatus.Zugeordnet);
        cmd.Parameters.AddWithValue("@now", DateTime.UtcNow);
        cmd.Parameters.AddWithValue("@id", qrCodeId);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task MarkQrCodesAlsGedrucktAsync(IEnumerable<int> qrCodeIds)
    {
        // A null or empty id list returns before opening a connection.
        var ids = qrCodeIds?.ToList();
        if (ids is null || ids.Count == 0) return;
        var ctx = GetCtx();

        using var con = _connectionFactory();
        await con.OpenAsync();
        var paramNames = new List<string>();
        using var cmd = con.CreateCommand();
        // One parameter is created per id. For example, ids [5, 9] yield @id0=5 and @id1=9 and the
        // clause "Id IN (@id0,@id1)". Repeated ids just repeat a value inside IN.
        for (int i = 0; i < ids.Count; i++)
        {
            var p = $"@id{i}";
            paramNames.Add(p);
            cmd.Parameters.AddWithValue(p, ids[i]);
        }
        cmd.CommandText = $@"
UPDATE dbo.[{TblQrCode}]
SET status = @status, druck_datum = @now
WHERE firma_id = @firma_id AND Id IN ({string.Join(",", paramNames)});";
        cmd.Parameters.AddWithValue("@status", (int)QrCodeStatus.Gedruckt);
        cmd.Parameters.AddWithValue("@now", DateTime.UtcNow);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        await cmd.ExecuteNonQueryAsync();
    }

    // ── LAGERPLATZ-HISTORIE ──

    public async Task<LagerplatzHistorie> AddHistorieAsync(LagerplatzHistorie historie)
    {
        if (historie is null) throw new ArgumentNullException(nameof(historie));
        var ctx = GetCtx();
        historie.FirmaId = ctx.firma_id;
        // A caller-supplied timestamp is kept; only the default DateTime value is replaced with
        // the current UTC time.
        if (historie.Zeitstempel == default)
            historie.Zeitstempel = DateTime.UtcNow;
        using var con = _connectionFactory();
        await con.OpenAsync();
        var b = await _builder.BuildInsertAsync<LagerplatzHistorie>(con, TblHistorie);
        using var cmd = con.CreateCommand();
        cmd.CommandText = b.Sql;
        b.FillParams(cmd, historie, ctx);
        var idObj = await cmd.ExecuteScalarAsync();
        // As with other inserts, the returned scalar becomes the entry's Id.
        SqlModelMapper.TrySet(historie, "Id", Convert.ToInt32(idObj));
        return historie;
    }

    public async Task<List<LagerplatzHistorie>> GetHistorieByLagerortAsync(int lagerortId, int limit = 100)
    {
        var ctx = GetCtx();
        var list = new List<LagerplatzHistorie>();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT TOP (@limit) *
FROM dbo.[lagerplatz_historie]
WHERE firma_id = @firma_id AND lagerort_id = @loid
ORDER BY zeitstempel DESC;";
        cmd.Parameters.AddWithValue("@limit", limit);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        cmd.Parameters.AddWithValue("@loid", lagerortId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(SqlModelMapper.Map<LagerplatzHistorie>(r));
        return list;
    }

    public async Task<List<LagerplatzHistorie>> GetHistorieByProduktAsync(int produktId, int limit = 100)
    {
        var ctx = GetCtx();
        var list = new List<LagerplatzHistorie>();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT TOP (@limit) *
FROM dbo.[lagerplatz_historie]
WHERE firma_id = @firma_id AND produkt_id = @pid
ORDER BY zeitstempel DESC;";
        cmd.Parameters.AddWithValue("@limit", limit);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        cmd.Parameters.AddWithValue("@pid", produktId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(SqlModelMapper.Map<LagerplatzHistorie>(r));
        return list;
    }

    // ── LAGERPLATZ-FAVORITEN ──

    public async Task<ObservableCollection<LagerplatzFavorit>> GetFavoritenAsync(Guid benutzerId)
    {
        var ctx = GetCtx();
        var list = new List<LagerplatzFavorit>();

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT *
FROM dbo.[lagerplatz_favoriten]
WHERE firma_id = @firma_id AND benutzer_id = @uid
ORDER BY sort_order, erstelldatum;";
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        cmd.Parameters.AddWithValue("@uid", benutzerId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(SqlModelMapper.Map<LagerplatzFavorit>(r));
        return new ObservableCollection<LagerplatzFavorit>(list);
    }

    public async Task<LagerplatzFavorit> AddFavoritAsync(LagerplatzFavorit favorit)
    {
        if (favorit is null) throw new ArgumentNullException(nameof(favorit));
        var ctx = GetCtx();
        favorit.FirmaId = ctx.firma_id;
        // Erstelldatum is filled with UTC now only when left at its default.
        if (favorit.Erstelldatum == default)
            favorit.Erstelldatum = DateTime.UtcNow;
        using var con = _connectionFactory();
        await con.OpenAsync();
        var b = await _builder.BuildInsertAsync<LagerplatzFavorit>(con, TblFavorit);
        using var cmd = con.CreateCommand();
        cmd.CommandText = b.Sql;
        b.FillParams(cmd, favorit, ctx);
        var idObj = await cmd.ExecuteScalarAsync();
        SqlModelMapper.TrySet(favorit, "Id", Convert.ToInt32(idObj));
        return favorit;
    }

    public async Task DeleteFavoritAsync(int favoritId)
    {
        var ctx = GetCtx();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
DELETE FROM dbo.[lagerplatz_favoriten]
WHERE Id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", favoritId);
        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
        await cmd.ExecuteNonQueryAsync();
    }

    // ── LAGERPLATZ-INVENTUR ──

    public async Task<LagerplatzInventur> InsertInventurAsync(LagerplatzInventur inventur)
    {
        if (inventur is null) throw new ArgumentNullException(nameof(inventur));
        var ctx = GetCtx();
        // The company id is forced onto the record, and the same value is used in the lock name
        // below.
        inventur.FirmaId = ctx.firma_id;
        using var con = _connectionFactory();
        await con.OpenAsync();

        // Atomar mit einer Inventurort-Sperre in derselben Transaktion serialisieren.
        var tx = (SqlTransaction)await con.BeginTransactionAsync();
        try
        {
            // sp_getapplock takes an exclusive lock named per company and location, owned by the
            // transaction, so it is released on commit or rollback. Concurrent inserts for the
            // same location queue for up to 20,000 ms. A negative return code means the lock was
            // not granted and raises error 52561. That error aborts the method before the insert,
            // and the finally block disposes the uncommitted transaction.
            using (var sperre = con.CreateCommand())
            {
                sperre.Transaction = tx;
                sperre.CommandText = "DECLARE @r INT; EXEC @r=sys.sp_getapplock @Resource=@name,@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=20000; IF @r<0 THROW 52561,N'Inventurort ist belegt. Bitte erneut versuchen.',1;";
                sperre.Parameters.AddWithValue("@name", $"oo.lagerres.{ctx.firma_id}.inventurort.{inventur.LagerortId}");
                await sperre.ExecuteNonQueryAsync();
            }
            // The builder receives tx because the plan is built after the transaction has started
            // on this connection.
            var b = await _builder.BuildInsertAsync<LagerplatzInventur>(con, TblInventur, tx);
            using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = b.Sql;
            b.FillParams(cmd, inventur, ctx);
            var idObj = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(inventur, "Id", Convert.ToInt32(idObj));
            // Committing stores the row and releases the application lock together. Any exception
            // before this point leaves the transaction uncommitted, and disposing it rolls the
            // insert back.
            await tx.CommitAsync();
            return inventur;
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }
}
