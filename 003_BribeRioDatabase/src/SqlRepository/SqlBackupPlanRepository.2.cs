/*
 * Keeps one backup-plan row per firm in dbo.firma_backup_plan, always selected by the firm id read
 * from the provider at the time of each command. The schedule is written by an update-or-insert. A
 * run is coordinated through that same row. TryClaimAsync takes a slot, UpdateProgressAsync
 * reports progress and refreshes the heartbeat, and CompleteAsync records the outcome and releases
 * the claim. Progress and completion only change the row while the caller's user id and slot match
 * the stored claim, so they must follow a successful claim. Each method opens its own connection
 * and disposes it before returning.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public class SqlBackupPlanRepository : IBackupPlanRepository
    {
        /// <summary>
        /// Invoked once per method call; the returned connection is opened and disposed there, so
        /// each call must yield a fresh, unopened connection.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read again for every command, so each statement targets whichever firm the provider
        /// reports at that moment.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;

        public SqlBackupPlanRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        }

        public async Task<BackupPlanModel> GetAsync()
        {
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using (var cmd = con.CreateCommand())
                {
                    // TOP 1 maps at most one row; when the firm has no row yet, the method returns
                    // null.
                    cmd.CommandText = "SELECT TOP 1 * FROM dbo.firma_backup_plan WHERE firma_id = @fid;";
                    cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
                    using (var r = await cmd.ExecuteReaderAsync())
                        return await r.ReadAsync() ? SqlModelMapper.Map<BackupPlanModel>(r) : null;
                }
            }
        }

        /// <summary>
        /// Speichert den Zeitplan (Schalter, Wochentage, Zeit, Ziel, Rotation). Erzeugt die Zeile beim
        /// ersten Mal. Fehler 2601/2627 (Index/Unique) besagen hier: zwei parallele Inserts, ein
        /// zweiter Versuch führt sauber zum UPDATE.
        /// </summary>
        public async Task SaveScheduleAsync(BackupPlanModel plan)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));

            try
            {
                await UpsertScheduleAsync(plan);
            }
            catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                await UpsertScheduleAsync(plan);
            }
        }

        private async Task UpsertScheduleAsync(BackupPlanModel plan)
        {
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using (var cmd = con.CreateCommand())
                {
                    // The UPDATE runs first, and only when it touched no row does the INSERT
                    // create it. The claim, progress and result columns get fixed initial values
                    // there.
                    cmd.CommandText = @"
UPDATE dbo.firma_backup_plan
SET enabled=@enabled, wochentage=@tage, uhrzeit=@zeit, owner_user_id=@owner,
    ziel_pfad=@ziel, behalte_n=@n
WHERE firma_id=@fid;
IF @@ROWCOUNT = 0
    INSERT INTO dbo.firma_backup_plan
        (firma_id, enabled, wochentage, uhrzeit, owner_user_id, ziel_pfad, behalte_n,
         done_slot, claimed_slot, claimed_by, claimed_benutzername, claimed_machine,
         progress_percent, progress_step, last_result)
    VALUES
        (@fid, @enabled, @tage, @zeit, @owner, @ziel, @n,
         N'', N'', '00000000-0000-0000-0000-000000000000', N'', N'', 0, N'', N'');";
                    cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
                    cmd.Parameters.AddWithValue("@enabled", plan.Enabled);
                    cmd.Parameters.AddWithValue("@tage", plan.Wochentage);
                    // A null time falls back to "18:00" and a null target path to an empty string;
                    // the other values are passed as they are.
                    cmd.Parameters.AddWithValue("@zeit", plan.Uhrzeit ?? "18:00");
                    cmd.Parameters.AddWithValue("@owner", plan.Owner_User_Id);
                    cmd.Parameters.AddWithValue("@ziel", plan.ZielPfad ?? "");
                    cmd.Parameters.AddWithValue("@n", plan.BehalteN);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Returns true only when the UPDATE changed exactly one row. It refuses while another
        /// claim is live, meaning claimed_slot is filled and its heartbeat is under 15 minutes old.
        /// Example: a heartbeat written 20 minutes ago is older than now minus 15 minutes, so the
        /// slot is taken over.
        /// </summary>
        public async Task<bool> TryClaimAsync(string slotKey, Guid userId, string benutzername, string machine, bool requireSlotNotDone)
        {
            if (string.IsNullOrWhiteSpace(slotKey))
                throw new ArgumentException("slotKey leer", nameof(slotKey));

            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using (var cmd = con.CreateCommand())
                {
                    // With requireNotDone true, a slot already stored in done_slot cannot be
                    // claimed again. With false, the done check is skipped and only the claim rule
                    // applies.
                    cmd.CommandText = @"
UPDATE dbo.firma_backup_plan
SET claimed_slot=@slot, claimed_by=@uid, claimed_benutzername=@name, claimed_machine=@machine,
    claim_heartbeat_utc=SYSUTCDATETIME(), progress_percent=0, progress_step=N'Wird vorbereitet…'
WHERE firma_id=@fid
  AND (@requireNotDone = 0 OR ISNULL(done_slot, N'') <> @slot)
  AND ( ISNULL(claimed_slot, N'') = N''
        OR claim_heartbeat_utc IS NULL
        OR claim_heartbeat_utc < DATEADD(minute, -15, SYSUTCDATETIME()) );
SELECT @@ROWCOUNT;";
                    cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
                    cmd.Parameters.AddWithValue("@slot", slotKey);
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@name", benutzername ?? "");
                    cmd.Parameters.AddWithValue("@machine", machine ?? "");
                    cmd.Parameters.AddWithValue("@requireNotDone", requireSlotNotDone);
                    // The batch ends with SELECT @@ROWCOUNT, so the scalar is the UPDATE's row
                    // count.
                    int rows = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                    return rows == 1;
                }
            }
        }

        /// <summary>
        /// Returns false when the caller no longer holds this slot's claim. Each successful call
        /// refreshes the heartbeat, so calling it more often than every 15 minutes keeps
        /// TryClaimAsync from handing the slot to someone else.
        /// </summary>
        public async Task<bool> UpdateProgressAsync(Guid userId, string slotKey, double percent, string step)
        {
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
UPDATE dbo.firma_backup_plan
SET progress_percent=@p, progress_step=@s, claim_heartbeat_utc=SYSUTCDATETIME()
WHERE firma_id=@fid AND claimed_by=@uid AND claimed_slot=@slot;
SELECT @@ROWCOUNT;";
                    cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@slot", slotKey ?? "");
                    // The percentage is clamped to 0..100: 130 is stored as 100 and -5 as 0.
                    cmd.Parameters.AddWithValue("@p", Math.Max(0, Math.Min(100, percent)));
                    cmd.Parameters.AddWithValue("@s", step ?? "");
                    int rows = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                    return rows == 1;
                }
            }
        }

        /// <summary>
        /// setDoneSlot stores the slot in done_slot, so later claims with requireSlotNotDone are
        /// refused for it. last_success_utc only advances when success is true. If the caller no
        /// longer holds the claim, no row changes and no error is raised.
        /// </summary>
        public async Task CompleteAsync(Guid userId, string slotKey, bool success, string result, bool setDoneSlot)
        {
            using (var con = _connectionFactory())
            {
                await con.OpenAsync();
                using (var cmd = con.CreateCommand())
                {
                    // The result is written and the claim and progress columns are reset in the
                    // same statement, so the row is free for the next TryClaimAsync at once,
                    // without waiting for the heartbeat to age.
                    cmd.CommandText = @"
UPDATE dbo.firma_backup_plan
SET done_slot = CASE WHEN @setDone = 1 THEN @slot ELSE done_slot END,
    last_result = @result,
    last_success_utc = CASE WHEN @success = 1 THEN SYSUTCDATETIME() ELSE last_success_utc END,
    claimed_slot = N'', claimed_by = '00000000-0000-0000-0000-000000000000',
    claimed_benutzername = N'', claimed_machine = N'',
    claim_heartbeat_utc = NULL, progress_percent = 0, progress_step = N''
WHERE firma_id = @fid AND claimed_by = @uid AND claimed_slot = @slot;";
                    cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@slot", slotKey ?? "");
                    cmd.Parameters.AddWithValue("@result", result ?? "");
                    cmd.Parameters.AddWithValue("@success", success);
                    cmd.Parameters.AddWithValue("@setDone", setDoneSlot);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }
    }
}
