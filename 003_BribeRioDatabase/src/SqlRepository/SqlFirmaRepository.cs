/*
 * Reads, inserts and updates rows of dbo.Firmen in SQL Server. Each public method opens its own
 * connection from the injected factory. Reads map the first returned row with SqlModelMapper.
 * Insert and update get their SQL and a parameter-filling plan from a shared
 * SqlAutoCommandBuilder, plus a context of company id and user id built by GetCtx. The providers
 * are called at each operation, so the ids in use are those current at call time, not at
 * construction.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public class SqlFirmaRepository : IFirmaRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// One builder instance serves every insert and update made through this repository.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();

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
        /// Only insert and update call this, so reads work without a user id. The firma id is
        /// passed through unchecked, while a null or Guid.Empty user id throws before any
        /// connection is opened.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();
            if (userId == null || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        public async Task<Firma?> GetFirmaByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            const string sql = @"
SELECT TOP 1 *
FROM dbo.Firmen
WHERE Id = @id;";

            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@id", id);

            using var r = await cmd.ExecuteReaderAsync();
            // An id with no matching row yields null instead of throwing.
            if (!await r.ReadAsync())
                return null;

            return SqlModelMapper.Map<Firma>(r);
        }

        public async Task<Firma> AddFirmaAsync(Firma firma)
        {
            if (firma == null) throw new ArgumentNullException(nameof(firma));

            var ctx = GetCtx();
            // Only an empty User_Id is replaced with the context user; a value the caller already
            // set is kept.
            if (firma.User_Id == Guid.Empty)
                firma.User_Id = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<Firma>(
                con,
                tableName: "Firmen"
            );

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, firma, ctx);

            // The scalar is parsed via ToString, so a numeric result of another type still works.
            // A null or non-integer result leaves firma.Id unchanged.
            var scalar = await cmd.ExecuteScalarAsync();
            if (scalar != null && int.TryParse(scalar.ToString(), out var newId))
                firma.Id = newId;

            return firma;
        }

        public async Task<Firma> UpdateFirmaAsync(Firma existingModel)
        {
            if (existingModel == null) throw new ArgumentNullException(nameof(existingModel));

            // Dates earlier than 1900-01-01 are raised to that date on the passed model itself.
            // For example, a default DateTime of 0001-01-01 becomes 1900-01-01 before the update
            // plan is built.
            if (existingModel.Gruendungsdatum.HasValue && existingModel.Gruendungsdatum.Value < new DateTime(1900, 1, 1))
                existingModel.Gruendungsdatum = new DateTime(1900, 1, 1);

            if (existingModel.Erstelldatum < new DateTime(1900, 1, 1))
                existingModel.Erstelldatum = new DateTime(1900, 1, 1);

            if (existingModel.Aenderungsdatum < new DateTime(1900, 1, 1))
                existingModel.Aenderungsdatum = new DateTime(1900, 1, 1);

            if (existingModel.Vertragsbeginn.HasValue && existingModel.Vertragsbeginn.Value < new DateTime(1900, 1, 1))
                existingModel.Vertragsbeginn = new DateTime(1900, 1, 1);

            if (existingModel.Vertragsende.HasValue && existingModel.Vertragsende.Value < new DateTime(1900, 1, 1))
                existingModel.Vertragsende = new DateTime(1900, 1, 1);

            // Local time is used, replacing whatever Aenderungsdatum held.
            existingModel.Aenderungsdatum = DateTime.Now;

            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Firmen: Suffix FirmaId
            var plan = await _builder.BuildUpdateAsync<Firma>(
                con,
                tableName: "Firmen",
                idColumn: "id",
                firmaIdColumn: "firma_id"
            );

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            // The model's Id is passed as the key value for the id column named in the plan.
            plan.FillParams(cmd, existingModel, ctx, existingModel.Id);

            // The affected-row count is not checked, so the model is returned even if no row
            // matched.
            await cmd.ExecuteNonQueryAsync();
            return existingModel;
        }

    }
}
