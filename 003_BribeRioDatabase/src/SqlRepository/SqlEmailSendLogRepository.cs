/*
 * Stores and reads email send log rows in SQL Server, always scoped to the firm id that the firm
 * provider returns at call time. Every method that reaches the database opens its own connection
 * from the factory, runs one command and maps each result row with SqlModelMapper. Only inserts
 * need a user: GetCtx stamps firm and user onto the model before SqlAutoCommandBuilder's insert
 * plan fills the parameters. Lookups by id lists and by recipient build one numbered parameter per
 * value into the SQL text. Delivery status updates are keyed by firm and row id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public class SqlEmailSendLogRepository : IEmailSendLogRepository
    {
        /// <summary>
        /// The three providers are invoked on each call rather than read once, so a change in the
        /// current firm or user takes effect on the next call.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// One builder per repository instance, reused by every insert.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new();

        public SqlEmailSendLogRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Only AddSendLogAsync calls this, so the read and update methods work without a user set;
        /// the firm id is passed on unchecked.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();
            // Both a missing user id and Guid.Empty are rejected before any connection is opened.
            if (!userId.HasValue || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        public async Task<EmailSendLogModel> AddSendLogAsync(EmailSendLogModel model)
        {
            if (model is null) throw new ArgumentNullException(nameof(model));
            var ctx = GetCtx();
            // The caller's FirmaId and User_Id are overwritten, so the inserted row always belongs
            // to the current context; the same model instance is mutated and returned.
            model.FirmaId = ctx.firma_id;
            model.User_Id = ctx.UserId;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<EmailSendLogModel>(con, "EmailSendLog", null);
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, model, ctx);

            // ExecuteScalar yields the first column of the first row the plan's SQL returns; Id is
            // set only when that value parses as an int, otherwise it keeps its previous value.
            var scalar = await cmd.ExecuteScalarAsync();
            if (scalar != null && int.TryParse(scalar.ToString(), out var id))
                model.Id = id;
            return model;
        }

        public async Task<ObservableCollection<EmailSendLogModel>> GetForKundeAsync(int kundeId)
        {
            var list = new List<EmailSendLogModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Newest entries come first because rows are ordered by Id descending.
            cmd.CommandText = @"
SELECT *
FROM dbo.EmailSendLog
WHERE firma_id = @firma_id AND kunde_id = @kunde_id
ORDER BY Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@kunde_id", kundeId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailSendLogModel>(r));
            // The rows are wrapped in an ObservableCollection.
            return new ObservableCollection<EmailSendLogModel>(list);
        }

        public async Task<ObservableCollection<EmailSendLogModel>> GetForDokumentAsync(int dokumentId)
        {
            var list = new List<EmailSendLogModel>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.EmailSendLog
WHERE firma_id = @firma_id AND dokument_id = @dokument_id
ORDER BY Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@dokument_id", dokumentId);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailSendLogModel>(r));
            return new ObservableCollection<EmailSendLogModel>(list);
        }

        public async Task<List<EmailSendLogModel>> GetByMessageIdsAsync(IReadOnlyCollection<string> messageIds)
        {
            var list = new List<EmailSendLogModel>();
            // A null or empty input returns an empty list without opening a connection; this also
            // keeps the SQL from containing an empty "IN ()".
            if (messageIds == null || messageIds.Count == 0) return list;

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();

            var paramNames = new List<string>();
            int i = 0;
            foreach (var mid in messageIds)
            {
                // Each value gets its own parameter, e.g. three ids give @m0, @m1, @m2 and the
                // clause IN (@m0,@m1,@m2); a null id is sent as an empty string. No ORDER BY is
                // used, so result order is not defined.
                var p = "@m" + (i++);
                paramNames.Add(p);
                cmd.Parameters.AddWithValue(p, mid ?? "");
            }
            cmd.CommandText = $@"
SELECT *
FROM dbo.EmailSendLog
WHERE firma_id = @firma_id AND message_id IN ({string.Join(",", paramNames)});";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailSendLogModel>(r));
            return list;
        }

        public async Task<List<EmailSendLogModel>> GetByProviderMessageIdsAsync(IReadOnlyCollection<string> providerMessageIds)
        {
            var list = new List<EmailSendLogModel>();
            if (providerMessageIds == null || providerMessageIds.Count == 0) return list;

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();

            var paramNames = new List<string>();
            int i = 0;
            foreach (var mid in providerMessageIds)
            {
                // Same scheme as GetByMessageIdsAsync, with the prefix @p and matching on
                // provider_message_id.
                var p = "@p" + (i++);
                paramNames.Add(p);
                cmd.Parameters.AddWithValue(p, mid ?? "");
            }
            cmd.CommandText = $@"
SELECT *
FROM dbo.EmailSendLog
WHERE firma_id = @firma_id AND provider_message_id IN ({string.Join(",", paramNames)});";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailSendLogModel>(r));
            return list;
        }

        public async Task UpdateZustellStatusAsync(int id, string zustellStatus, DateTime at)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // The firm filter means an id belonging to another firm updates nothing; the affected
            // row count is not checked, so no error is raised in that case.
            cmd.CommandText = @"
UPDATE dbo.EmailSendLog SET zustell_status = @zs, zustell_status_at = @at
WHERE firma_id = @firma_id AND id = @id;";
            // A null status is written as SQL NULL instead of being rejected.
            cmd.Parameters.AddWithValue("@zs", zustellStatus ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@at", at);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<ObservableCollection<EmailSendLogModel>> GetForEmpfaengerAsync(IReadOnlyList<string> adressen)
        {
            var list = new List<EmailSendLogModel>();
            var addrs = (adressen ?? new List<string>())
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Select(a => a.Trim().ToLowerInvariant())
                .Distinct()
                .ToList();
            if (addrs.Count == 0) return new ObservableCollection<EmailSendLogModel>();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            var likes = new List<string>();
            for (int i = 0; i < addrs.Count; i++)
            {
                likes.Add($"LOWER(emailTo) LIKE @a{i}");
                cmd.Parameters.AddWithValue($"@a{i}", "%" + addrs[i] + "%");
            }
            cmd.CommandText = $"SELECT * FROM dbo.EmailSendLog WHERE firma_id=@firma_id AND ({string.Join(" OR ", likes)}) ORDER BY Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailSendLogModel>(r));
            return new ObservableCollection<EmailSendLogModel>(list);
        }

    }
}
