/*
 * Stores one status row per email recipient in dbo.EmailEmpfaengerStatus. It inserts a row, lists
 * rows for one or more send logs, and updates a row as delivery events arrive. Every query is
 * filtered by the current firm. Inserting goes through GetCtx and so needs a user id; reading and
 * updating use only the firm provider. Each method opens its own connection and runs a single
 * command without an explicit transaction.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public class SqlEmailEmpfaengerStatusRepository : IEmailEmpfaengerStatusRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        private readonly SqlAutoCommandBuilder _builder = new();

        public SqlEmailEmpfaengerStatusRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Throws when no user id, or Guid.Empty, is set. Only InsertAsync depends on this.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firmaId = _firmaIdProvider();
            var userId = _userIdProvider();
            if (userId == null || userId == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        /// <summary>
        /// The model's FirmaId is overwritten with the context firm. The same instance is returned,
        /// with Id set from the scalar result if that result parses as an int.
        /// </summary>
        public async Task<EmailEmpfaengerStatusModel> InsertAsync(EmailEmpfaengerStatusModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            var ctx = GetCtx();
            model.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<EmailEmpfaengerStatusModel>(con, "EmailEmpfaengerStatus");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, model, ctx);

            var newIdObj = await cmd.ExecuteScalarAsync();
            if (newIdObj != null && int.TryParse(newIdObj.ToString(), out var newId))
                model.Id = newId;

            return model;
        }

        /// <summary>
        /// Wraps the single id in a one-element array so both entry points share one query path.
        /// </summary>
        public Task<List<EmailEmpfaengerStatusModel>> GetForSendLogAsync(int sendLogId)
            => GetForSendLogsAsync(new[] { sendLogId });

        public async Task<List<EmailEmpfaengerStatusModel>> GetForSendLogsAsync(IReadOnlyCollection<int> sendLogIds)
        {
            var list = new List<EmailEmpfaengerStatusModel>();
            // A null or empty collection returns an empty list without opening a connection.
            if (sendLogIds == null || sendLogIds.Count == 0)
                return list;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            var paramNames = new List<string>();
            int pi = 0;
            // Each id gets its own parameter, so no values are placed into the SQL text. Example:
            // ids {7, 9} produce "IN (@s0,@s1)" with @s0=7 and @s1=9.
            foreach (var id in sendLogIds)
            {
                string pName = "@s" + pi++;
                paramNames.Add(pName);
                cmd.Parameters.AddWithValue(pName, id);
            }

            cmd.CommandText = $@"
SELECT *
FROM dbo.EmailEmpfaengerStatus
WHERE firma_id = @firma_id AND send_log_id IN ({string.Join(",", paramNames)})
ORDER BY send_log_id, id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailEmpfaengerStatusModel>(r));

            return list;
        }

        /// <summary>
        /// Overwrites status, code, diagnosis and event time on the row matching id and the current
        /// firm. No row count is checked, so an unknown id or a row from another firm changes
        /// nothing and raises no error.
        /// </summary>
        public async Task UpdateStatusAsync(int id, string status, string smtpStatusCode, string diagnoseText, int? bounceEmailId, DateTime letzterEventAt)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.EmailEmpfaengerStatus
SET status = @status, smtp_status_code = @code, diagnose_text = @diag,
    bounce_email_id = COALESCE(@bounce, bounce_email_id), letzter_event_at = @at
WHERE firma_id = @firma_id AND id = @id;";
            // A null status is stored as an empty string, while a null code or diagnosis is stored
            // as NULL.
            cmd.Parameters.AddWithValue("@status", status ?? "");
            cmd.Parameters.AddWithValue("@code", (object?)smtpStatusCode ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@diag", (object?)diagnoseText ?? DBNull.Value);
            // Through COALESCE, a null bounceEmailId keeps the bounce link already stored instead
            // of clearing it.
            cmd.Parameters.AddWithValue("@bounce", (object?)bounceEmailId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@at", letzterEventAt);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
