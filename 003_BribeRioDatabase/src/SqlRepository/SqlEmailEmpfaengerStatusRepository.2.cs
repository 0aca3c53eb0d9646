/*
 * Records and updates per-recipient delivery status rows in dbo.EmailEmpfaengerStatus, grouped by
 * send log and limited to the firma id from the injected provider. Inserting requires a user id
 * through GetCtx and delegates SQL generation to SqlAutoCommandBuilder. The lookup and update
 * methods build their SQL by hand and read only the firma id. The single-log lookup reuses the
 * batch lookup with a one-element array.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public class SqlEmailEmpfaengerStatusRepository : IEmailEmpfaengerStatusRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        private readonly SqlAutoCommandBuilder _builder = new();

        public SqlEmailEmpfaengerStatusRepository(Func<SqlConnection> connectionFactory,
                                                  Func<int> firmaIdProvider,
                                                  Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Throws InvalidOperationException when no non-empty user id is available; the returned
        /// context is also passed to FillParams.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var fid = _firmaIdProvider();
            var uid = _userIdProvider();
            if (uid == null || uid.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(fid, uid.Value);
        }

        public async Task<EmailEmpfaengerStatusModel> InsertAsync(EmailEmpfaengerStatusModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            var ctx = GetCtx();
            // The caller's firma id is overwritten so the row is stored under the current firma.
            model.FirmaId = ctx.firma_id;

            using var con = _connectionFactory();
            await con.OpenAsync();
            var plan = await _builder.BuildInsertAsync<EmailEmpfaengerStatusModel>(con, "EmailEmpfaengerStatus");
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, model, ctx);
            var obj = await cmd.ExecuteScalarAsync();
            // A returned scalar that parses as an int becomes the model's Id; otherwise Id keeps
            // its previous value.
            if (obj != null && int.TryParse(obj.ToString(), out var newId))
                model.Id = newId;
            return model;
        }

        public Task<List<EmailEmpfaengerStatusModel>> GetForSendLogAsync(int sendLogId)
        {
            return GetForSendLogsAsync(new[] { sendLogId });
        }

        public async Task<List<EmailEmpfaengerStatusModel>> GetForSendLogsAsync(IReadOnlyCollection<int> sendLogIds)
        {
            var list = new List<EmailEmpfaengerStatusModel>();
            // A null or empty collection returns an empty list without a query, which also avoids
            // an empty IN () clause.
            if (sendLogIds == null || sendLogIds.Count == 0) return list;

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            var inParams = new List<string>();
            int i = 0;
            // Each id gets its own numbered parameter, so three ids produce IN (@s0,@s1,@s2); only
            // parameter names enter the SQL text. Duplicate ids simply repeat a value in the list.
            foreach (var sid in sendLogIds)
            {
                var p = "@s" + (i++);
                inParams.Add(p);
                cmd.Parameters.AddWithValue(p, sid);
            }
            cmd.CommandText = $@"
SELECT *
FROM dbo.EmailEmpfaengerStatus
WHERE firma_id = @firma_id AND send_log_id IN ({string.Join(",", inParams)})
ORDER BY send_log_id, id;";
            // Adding this after CommandText is fine because parameters are bound only when the
            // command executes.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<EmailEmpfaengerStatusModel>(r));
            return list;
        }

        public async Task UpdateStatusAsync(int id, string status, string? smtpStatusCode,
                                            string? diagnoseText, int? bounceEmailId, DateTime letzterEventAt)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Status, code, diagnosis text and timestamp are always overwritten, so a null code or
            // text clears those columns, while COALESCE keeps the stored bounce id when @bounce is
            // NULL. Because of the firma_id filter, an id from another firma updates nothing, and
            // no error is raised when no row matches.
            cmd.CommandText = @"
UPDATE dbo.EmailEmpfaengerStatus
SET status = @status, smtp_status_code = @code, diagnose_text = @diag,
    bounce_email_id = COALESCE(@bounce, bounce_email_id), letzter_event_at = @at
WHERE firma_id = @firma_id AND id = @id;";
            // A null status is stored as an empty string rather than SQL NULL.
            cmd.Parameters.AddWithValue("@status", status ?? "");
            cmd.Parameters.AddWithValue("@code", (object?)smtpStatusCode ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@diag", (object?)diagnoseText ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@bounce", (object?)bounceEmailId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@at", letzterEventAt);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
