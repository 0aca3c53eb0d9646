/*
 * Reads, inserts and updates rows of dbo.Firmen for the Firma model. Each method opens its own
 * connection from the injected factory and disposes it when the method ends. Insert and update SQL
 * comes from SqlAutoCommandBuilder plans built against the open connection. Their parameters are
 * filled from the model plus a context holding the firm id and user id, which GetCtx reads from
 * the providers on every call.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public class SqlFirmaRepository : IFirmaRepository
    {
        /// <summary>
        /// The factories are invoked per operation rather than once, so each call sees the firm and
        /// user current at that moment.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        public SqlFirmaRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Builds the context passed to plan parameter filling. It throws when the user id is null
        /// or Guid.Empty, but the firm id is passed through unchecked.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var fid = _firmaIdProvider();
            var uid = _userIdProvider();

            if (uid == null || uid == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return new SqlAutoCommandBuilder.SqlRepoContext(fid, uid.Value);
        }

        public async Task<Firma?> GetFirmaByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.Firmen
WHERE Id = @id;";
            // The id is bound as a parameter rather than concatenated into the SQL text.
            cmd.Parameters.AddWithValue("@id", id);

            using var r = await cmd.ExecuteReaderAsync();
            // Only the first row is mapped, and null is returned when no row matches.
            if (await r.ReadAsync())
                return SqlModelMapper.Map<Firma>(r);

            return null;
        }

        public async Task<Firma> AddFirmaAsync(Firma firma)
        {
            if (firma == null) throw new ArgumentNullException(nameof(firma));
            // The context is resolved before any connection is opened, so a missing user fails
            // without touching the database.
            var ctx = GetCtx();

            // An empty User_Id on the incoming model is filled with the context user. A non-empty
            // value is kept.
            if (firma.User_Id == Guid.Empty)
                firma.User_Id = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            // 1) INSERT (auto aus Modelltyp)
            var insertPlan = await _builder.BuildInsertAsync<Firma>(con, "Firmen", null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = insertPlan.Sql;

            insertPlan.FillParams(cmd, firma, ctx);

            var newId = await cmd.ExecuteScalarAsync();

            // The scalar is parsed through its string form: a returned 42 becomes "42" and then Id
            // 42. A null or non-integer result leaves Id as it was.
            if (newId != null && int.TryParse(newId.ToString(), out var generated))
                firma.Id = generated;

            return firma;
        }

        public async Task<Firma> UpdateFirmaAsync(Firma existingModel)
        {
            if (existingModel == null) throw new ArgumentNullException(nameof(existingModel));

            // ✅ SAFETY: Alle SQL Server unterstützten Date-Werte prüfen
            if (existingModel.Gruendungsdatum != null && existingModel.Gruendungsdatum < new DateTime(1900, 1, 1))
                existingModel.Gruendungsdatum = new DateTime(1900, 1, 1);
            // Each date earlier than 1900-01-01, for example DateTime.MinValue, is raised to that
            // date on the caller's own object. Null nullable dates are left untouched.
            if (existingModel.Erstelldatum < new DateTime(1900, 1, 1))
                existingModel.Erstelldatum = new DateTime(1900, 1, 1);
            if (existingModel.Aenderungsdatum < new DateTime(1900, 1, 1))
                existingModel.Aenderungsdatum = new DateTime(1900, 1, 1);
            if (existingModel.Vertragsbeginn != null && existingModel.Vertragsbeginn < new DateTime(1900, 1, 1))
                existingModel.Vertragsbeginn = new DateTime(1900, 1, 1);
            if (existingModel.Vertragsende != null && existingModel.Vertragsende < new DateTime(1900, 1, 1))
                existingModel.Vertragsende = new DateTime(1900, 1, 1);


            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // ✅ Pass the actual type so the builder can read the attributes
            var updatePlan = await _builder.BuildUpdateAsync<Firma>(con, "Firmen", "id", "firma_id", null);

            using var cmd = con.CreateCommand();
            cmd.CommandText = updatePlan.Sql;

            // Pass the actual C# ID and the context
            updatePlan.FillParams(cmd, existingModel, ctx, existingModel.Id);

            await cmd.ExecuteNonQueryAsync();
            // Returns the same instance that was passed in, including any dates raised above.
            return existingModel;
        }
    }
}
