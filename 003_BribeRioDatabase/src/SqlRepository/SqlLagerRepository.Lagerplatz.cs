/*
 * Reads and writes storage locations, storage-place QR codes, their history, per-user favorites
 * and stocktakes for the current company through plain ADO.NET. Each method takes the context from
 * GetCtx, opens its own connection from _connectionFactory, and either filters by the context's
 * firma_id or writes it into the entity before saving. Reads turn each result row into a model
 * with SqlModelMapper.Map. Inserts and updates get their SQL from a plan built by _builder, whose
 * FillParams binds the entity values; inserts read the new id with ExecuteScalar and write it back
 * with TrySet. Only QR-code generation groups its writes in a transaction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.Database.Lager;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-basierte Implementierung des Lager-Repositories.
    /// Verwaltet LagerOrt, QR-Codes, Historie, Favoriten und Inventuren ausschliesslich ueber ADO.NET.
    /// </summary>
    public sealed partial class SqlLagerRepository : ILagerRepository
    {
        // =====================================================================
        // Lagerorte
        // =====================================================================

        public async Task<List<LagerOrt>> SearchLagerorteAsync(string suchbegriff, int limit = 50)
        {
            var ctx = GetCtx();
            // A blank or whitespace-only term returns an empty list without a query, so it never
            // matches every row.
            if (string.IsNullOrWhiteSpace(suchbegriff))
                return new List<LagerOrt>();
            // The trimmed term is wrapped in percent signs for a substring match, e.g. " A12 "
            // becomes "%A12%".
            string term = "%" + suchbegriff.Trim() + "%";
            var list = new List<LagerOrt>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // A row matches if any one of the twelve text columns contains the term. TOP (@limit)
            // applies after ORDER BY name, so with limit 50 the caller gets the first 50 matches
            // alphabetically.
            const string sql = @"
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

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@term", term);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LagerOrt>(r));
            return list;
        }

        // =====================================================================
        // QR-Codes
        // =====================================================================

        public async Task<List<LagerplatzQrCode>> GenerateQrCodesAsync(int anzahl, EtikettenFormat format)
        {
            // The range check runs before any connection is opened: 0, negative values or more
            // than 10,000 throw.
            if (anzahl <= 0 || anzahl > 10000)
                throw new ArgumentOutOfRangeException(nameof(anzahl), "Anzahl muss zwischen 1 und 10.000 liegen.");

            var ctx = GetCtx();
            // One timestamp is shared by the whole batch, so every code created in this call has
            // the same Erstelldatum.
            var now = DateTime.UtcNow;
            var results = new List<LagerplatzQrCode>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Plan einmalig bauen und in einer Transaktion ausfuehren.
            var plan = await _builder.BuildInsertAsync<LagerplatzQrCode>(con, TblQrCode);
            // The cast is needed because each command's Transaction property takes the
            // SqlTransaction.
            var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.ReadCommitted);
            try
            {
                for (int i = 0; i < anzahl; i++)
                {
                    // Each new code starts with status Neu and no storage location, and gets its
                    // own value from GenerateCode.
                    var qr = new LagerplatzQrCode
                    {
                        FirmaId = ctx.firma_id,
                        Code = LagerplatzQrCode.GenerateCode(),
                        Status = QrCodeStatus.Neu,
                        EtikettenFormat = format,
                        Erstelldatum = now,
                        ErstelltVon = ctx.UserId
                    };

                    using var cmd = con.CreateCommand();
                    // SqlClient refuses to run a command on a connection with a pending local
                    // transaction unless the command is enlisted in it.
                    cmd.Transaction = tx;
                    cmd.CommandText = plan.Sql;
                    plan.FillParams(cmd, qr, ctx);

                    // The plan's SQL is expected to return the new id as the first column of the
                    // first row, which Convert.ToInt32 turns into an int.
                    var newId = await cmd.ExecuteScalarAsync();
                    SqlModelMapper.TrySet(qr, "Id", Convert.ToInt32(newId));
                    results.Add(qr);
                }
                // The commit comes only after every insert has succeeded. If any insert throws,
                // the commit is skipped and disposing the uncommitted transaction in finally rolls
                // it back, so either all codes of the batch are stored or none are.
                await tx.CommitAsync();
            }
            finally
            {
                if (tx != null)
                    await tx.DisposeAsync();
            }

            // The returned entities already carry their database ids.
            return results;
        }

        public async Task<ObservableCollection<LagerplatzQrCode>> GetQrCodesAsync()
        {
            var ctx = GetCtx();
            var list = new List<LagerplatzQrCode>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
SELECT *
FROM dbo.[lagerplatz_qrcodes]
WHERE firma_id = @firma_id
ORDER BY erstelldatum DESC;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LagerplatzQrCode>(r));
            // The rows are returned newest first, as a new ObservableCollection built from the
            // list.
            return new ObservableCollection<LagerplatzQrCode>(list);
        }

        public async Task<List<LagerplatzQrCode>> GetUnzugeordneteQrCodesAsync()
        {
            var ctx = GetCtx();
            var list = new List<LagerplatzQrCode>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
SELECT *
FROM dbo.[lagerplatz_qrcodes]
WHERE firma_id = @firma_id AND lagerort_id IS NULL AND status IN (0, 1, 2)
ORDER BY erstelldatum DESC;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LagerplatzQrCode>(r));
            return list;
        }

        public async Task<LagerplatzQrCode> GetQrCodeByCodeAsync(string code)
        {
            // A null or blank code returns null without a query.
            if (string.IsNullOrWhiteSpace(code))
                return null;

            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
SELECT TOP 1 *
FROM dbo.[lagerplatz_qrcodes]
WHERE firma_id = @firma_id AND code = @code;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            // The code is compared exactly as given, without the trimming that the search applies.
            cmd.Parameters.AddWithValue("@code", code);

            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<LagerplatzQrCode>(r) : null;
        }

        public async Task<LagerplatzQrCode> UpdateQrCodeAsync(LagerplatzQrCode qrCode)
        {
            if (qrCode == null)
                throw new ArgumentNullException(nameof(qrCode));
            var ctx = GetCtx();
            // FirmaId is overwritten with the context's company, so the written firma_id always
            // comes from the context and not from the caller.
            qrCode.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The plan is built with "id" and "firma_id" as extra column names, and FillParams
            // then receives qrCode.Id as the key value.
            var plan = await _builder.BuildUpdateAsync<LagerplatzQrCode>(con, TblQrCode, "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, qrCode, ctx, qrCode.Id);
            await cmd.ExecuteNonQueryAsync();
            // The same instance is returned whether or not a row matched, because the affected-row
            // count is not checked.
            return qrCode;
        }

        public async Task ZuordneQrCodeAsync(int qrCodeId, int lagerortId)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            // Any existing lagerort_id is overwritten. An id that does not belong to the current
            // company changes zero rows and raises no error.
            const string sql = @"
UPDATE dbo.[lagerplatz_qrcodes]
SET lagerort_id = @loid, status = @status, zuordnung_datum = @now
WHERE Id = @id AND firma_id = @firma_id;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@loid", lagerortId);
            cmd.Parameters.AddWithValue("@status", (int)QrCodeStatus.Zugeordnet);
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow);
            cmd.Parameters.AddWithValue("@id", qrCodeId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task MarkQrCodesAlsGedrucktAsync(IEnumerable<int> qrCodeIds)
        {
            // ToList enumerates the input only once. The early return on null or empty avoids
            // building "IN ()", which is invalid SQL.
            var ids = qrCodeIds?.ToList();
            if (ids == null || ids.Count == 0) return;
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            var paramNames = new List<string>();
            using var cmd = con.CreateCommand();
            for (int i = 0; i < ids.Count; i++)
            {
                // Each id gets its own parameter. For ids [5, 9, 12] the parameters are @id0, @id1
                // and @id2, and the clause becomes IN (@id0,@id1,@id2). SQL Server allows at most
                // 2100 parameters per command, and three are used by the fixed ones.
                var pn = $"@id{i}";
                paramNames.Add(pn);
                cmd.Parameters.AddWithValue(pn, ids[i]);
            }
            // Only the table-name constant is interpolated into the SQL; all values go in as
            // parameters. Adding the parameters before CommandText is set is fine, because their
            // order does not matter.
            cmd.CommandText = $@"
UPDATE dbo.[{TblQrCode}]
SET status = @status, druck_datum = @now
WHERE firma_id = @firma_id AND Id IN ({string.Join(",", paramNames)});";
            // Every listed id of the company is set to Gedruckt with a new druck_datum, whatever
            // its current status.
            cmd.Parameters.AddWithValue("@status", (int)QrCodeStatus.Gedruckt);
            cmd.Parameters.AddWithValue("@now", DateTime.UtcNow);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }

        // =====================================================================
        // Historie
        // =====================================================================

        public async Task<LagerplatzHistorie> AddHistorieAsync(LagerplatzHistorie historie)
        {
            if (historie == null)
                throw new ArgumentNullException(nameof(historie));
            var ctx = GetCtx();
            historie.FirmaId = ctx.firma_id;
            // An unset Zeitstempel (default DateTime) is replaced with the current UTC time, while
            // a value set by the caller is kept.
            if (historie.Zeitstempel == default)
                historie.Zeitstempel = DateTime.UtcNow;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<LagerplatzHistorie>(con, TblHistorie);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, historie, ctx);
            var newId = await cmd.ExecuteScalarAsync();
            // The database id is written back into the passed entity, which is then returned.
            SqlModelMapper.TrySet(historie, "Id", Convert.ToInt32(newId));
            return historie;
        }

        public async Task<List<LagerplatzHistorie>> GetHistorieByLagerortAsync(int lagerortId, int limit = 100)
        {
            var ctx = GetCtx();
            var list = new List<LagerplatzHistorie>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The newest entries come first, capped at limit, which defaults to 100.
            const string sql = @"
SELECT TOP (@limit) *
FROM dbo.[lagerplatz_historie]
WHERE firma_id = @firma_id AND lagerort_id = @loid
ORDER BY zeitstempel DESC;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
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

            // This matches the location query but filters by produkt_id instead of lagerort_id.
            const string sql = @"
SELECT TOP (@limit) *
FROM dbo.[lagerplatz_historie]
WHERE firma_id = @firma_id AND produkt_id = @pid
ORDER BY zeitstempel DESC;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@pid", produktId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LagerplatzHistorie>(r));
            return list;
        }

        // =====================================================================
        // Favoriten
        // =====================================================================

        public async Task<ObservableCollection<LagerplatzFavorit>> GetFavoritenAsync(Guid benutzerId)
        {
            var ctx = GetCtx();
            var list = new List<LagerplatzFavorit>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Favorites are ordered by sort_order, and ties are broken by creation date.
            const string sql = @"
SELECT *
FROM dbo.[lagerplatz_favoriten]
WHERE firma_id = @firma_id AND benutzer_id = @uid
ORDER BY sort_order, erstelldatum;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            // The filter uses the benutzerId argument, not the context's UserId.
            cmd.Parameters.AddWithValue("@uid", benutzerId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<LagerplatzFavorit>(r));
            return new ObservableCollection<LagerplatzFavorit>(list);
        }

        public async Task<LagerplatzFavorit> AddFavoritAsync(LagerplatzFavorit favorit)
        {
            if (favorit == null)
                throw new ArgumentNullException(nameof(favorit));
            var ctx = GetCtx();
            favorit.FirmaId = ctx.firma_id;
            // As with history, an unset Erstelldatum is filled with the current UTC time before
            // the insert.
            if (favorit.Erstelldatum == default)
                favorit.Erstelldatum = DateTime.UtcNow;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<LagerplatzFavorit>(con, TblFavorit);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, favorit, ctx);
            var newId = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(favorit, "Id", Convert.ToInt32(newId));
            return favorit;
        }

        public async Task DeleteFavoritAsync(int favoritId)
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            // The delete is limited to the current company. A missing or foreign id deletes
            // nothing and does not throw.
            const string sql = @"
DELETE FROM dbo.[lagerplatz_favoriten]
WHERE Id = @id AND firma_id = @firma_id;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", favoritId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await cmd.ExecuteNonQueryAsync();
        }

        // =====================================================================
        // Inventur
        // =====================================================================

        public async Task<LagerplatzInventur> InsertInventurAsync(LagerplatzInventur inventur)
        {
            if (inventur == null)
                throw new ArgumentNullException(nameof(inventur));
            var ctx = GetCtx();
            // Unlike history and favorites, no timestamp is defaulted here; the entity's values
            // are inserted as given.
            inventur.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<LagerplatzInventur>(con, TblInventur);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, inventur, ctx);
            var newId = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(inventur, "Id", Convert.ToInt32(newId));
            return inventur;
        }

        public async Task<LagerplatzInventur> UpdateInventurAsync(LagerplatzInventur inventur)
        {
            if (inventur == null)
                throw new ArgumentNullException(nameof(inventur));
            var ctx = GetCtx();
            inventur.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The update follows the same pattern as the QR-code update: company forced from the
            // context, and the entity's Id passed as the key value.
            var plan = await _builder.BuildUpdateAsync<LagerplatzInventur>(con, TblInventur, "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, inventur, ctx, inventur.Id);
            await cmd.ExecuteNonQueryAsync();
            return inventur;
        }

        public async Task<LagerplatzInventur> GetInventurAsync(int inventurId)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
SELECT TOP 1 *
FROM dbo.[lagerplatz_inventuren]
WHERE Id = @id AND firma_id = @firma_id;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", inventurId);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            // This returns null when no stocktake with that id exists for the current company.
            return await r.ReadAsync() ? SqlModelMapper.Map<LagerplatzInventur>(r) : null;
        }

        // ── LAGERPLATZ-QRCODES ──

        public async Task<LagerOrt?> GetLagerortByQrCodeAsync(string qrCode)
        {
            // A null or blank input returns null without a query.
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
    }
}
