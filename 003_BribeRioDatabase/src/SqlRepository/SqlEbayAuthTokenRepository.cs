/*
 * Keeps the eBay auth token of the current tenant in dbo.EbayAuthTokens and treats the row with
 * the highest Id for a firma_id as that tenant's token. Reads need only the tenant id, while
 * UpsertEbayAuthTokenAsync and DeleteEbayAuthTokenAsync first build a tenant-and-user context
 * through GetCtx. The upsert looks up the existing row on its open connection and then either
 * updates it by Id or inserts a new one. SQL and parameters for both branches come from
 * SqlAutoCommandBuilder, and rows are read back through SqlModelMapper.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public class SqlEbayAuthTokenRepository : IEbayAuthTokenRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// One builder instance serves every update and insert of this repository.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();

        public SqlEbayAuthTokenRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Throws InvalidOperationException when the user provider returns null or Guid.Empty, so
        /// the upsert and DeleteEbayAuthTokenAsync stop before any command runs; the tenant id is
        /// used as returned.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firma_id = _firmaIdProvider();
            var uid = _userIdProvider();
            if (uid == null || uid == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firma_id, uid.Value);
        }

        /// <summary>
        /// Returns the row with the highest Id for the current tenant, or null when the tenant has
        /// none.
        /// </summary>
        public async Task<eBayAuthTokenModel?> GetEbayAuthTokenAsync()
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.EbayAuthTokens
WHERE firma_id = @firma_id
ORDER BY Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<eBayAuthTokenModel>(r);

            return null;
        }

        public async Task<eBayAuthTokenModel> UpsertEbayAuthTokenAsync(eBayAuthTokenModel token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));

            var ctx = GetCtx();

            // Tenant and user come from the context and overwrite whatever the caller set on the
            // token.
            token.FirmaID = ctx.firma_id;
            token.User_Id = ctx.UserId;

            TrySetNowStrings(token);

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // 1) Existiert schon ein Token fuer diese firma_id?
            var existing = await GetByFirmaIdAsync(con, ctx.firma_id);

            // When a row exists, its Id is copied onto the token and passed to FillParams, so the
            // caller's object ends up carrying the stored row's Id.
            if (existing != null)
            {
                token.ID = existing.ID;

                var up = await _builder.BuildUpdateAsync<eBayAuthTokenModel>(
                    con,
                    "EbayAuthTokens",
                    idColumn: "id",
                    firmaIdColumn: "firma_id",
                    excludeColumns: null
                );

                await using var cmd = con.CreateCommand();
                cmd.CommandText = up.Sql;
                up.FillParams(cmd, token, ctx, token.ID);
                await cmd.ExecuteNonQueryAsync();
                return token;
            }

            var ins = await _builder.BuildInsertAsync<eBayAuthTokenModel>(
                con,
                "EbayAuthTokens",
                excludeColumns: null
            );

            await using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = ins.Sql;
                ins.FillParams(cmd, token, ctx);

                // The scalar the insert command returns is converted with Convert.ToInt32 and
                // becomes the token's ID.
                var newId = await cmd.ExecuteScalarAsync();
                token.ID = Convert.ToInt32(newId);
                token.FirmaID = ctx.firma_id;
                token.User_Id = ctx.UserId;
                return token;
            }
        }

        public async Task<bool> DeleteEbayAuthTokenAsync(eBayAuthTokenModel token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // wir loeschen standardmaessig "das eine Token" der Firma
            var ctx = GetCtx();
            // Looks up the tenant's newest row and deletes it by that Id; returns false when the
            // tenant has no token.
            var existing = await GetByFirmaIdAsync(con, ctx.firma_id);
            if (existing == null) return false;

            await DeleteAsync(existing.ID);
            return true;
        }

        /// <summary>
        /// The firma_id condition means an Id belonging to another tenant deletes nothing.
        /// </summary>
        public async Task DeleteAsync(int tokenId)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();

            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.EbayAuthTokens
WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", tokenId);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await cmd.ExecuteNonQueryAsync();
        }

        // ---------------- Helpers ----------------

        private async Task<eBayAuthTokenModel?> GetByFirmaIdAsync(SqlConnection con, int firma_id)
        {
            // Runs the same query as GetEbayAuthTokenAsync, but on the caller's already open
            // connection and with an explicit firma_id.
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.EbayAuthTokens
WHERE firma_id = @firma_id
ORDER BY Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return SqlModelMapper.Map<eBayAuthTokenModel>(r);

            return null;
        }

        /// <summary>
        /// When present as writable strings, Aenderungsdatum gets the current local time as text on
        /// each call, while Erstelldatum is set only if still blank, so repeated upserts keep the
        /// first creation stamp.
        /// </summary>
        private static void TrySetNowStrings(eBayAuthTokenModel t)
        {
            var s = DateTime.Now.ToString();

            SetStringIfExists(t, "Aenderungsdatum", s);

            if (string.IsNullOrWhiteSpace(GetStringIfExists(t, "Erstelldatum")))
                SetStringIfExists(t, "Erstelldatum", s);
        }

        /// <summary>
        /// Returns null both when the property is absent or not a string and when its value is
        /// null.
        /// </summary>
        private static string? GetStringIfExists(object obj, string prop)
        {
            var pi = obj.GetType().GetProperty(prop);
            if (pi?.PropertyType != typeof(string)) return null;
            return (string?)pi.GetValue(obj);
        }

        /// <summary>
        /// Missing, read-only or non-string properties are skipped without error.
        /// </summary>
        private static void SetStringIfExists(object obj, string prop, string value)
        {
            var pi = obj.GetType().GetProperty(prop);
            if (pi == null) return;
            if (!pi.CanWrite) return;
            if (pi.PropertyType != typeof(string)) return;
            pi.SetValue(obj, value);
        }
    }
}
