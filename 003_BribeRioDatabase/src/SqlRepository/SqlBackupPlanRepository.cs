/*
 * Reads and writes the one backup plan row per company in dbo.firma_backup_plan on SQL Server.
 * SaveScheduleAsync upserts only the schedule columns. TryClaimAsync, UpdateProgressAsync and
 * CompleteAsync run a claim cycle on that same row: a claim sets claimed_slot, claimed_by and a
 * heartbeat, progress calls refresh the heartbeat only while the caller still holds the claim, and
 * completion clears the claim columns. Each method opens and disposes its own connection and reads
 * the company id at call time, so nothing is kept between calls except the two delegates.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Backend für den einen geteilten Sicherungsplan der Firma
    /// (dbo.firma_backup_plan, eine Zeile je FirmaID==FirmaDetailID), analog zum
    /// Supabase-Repository. Der atomare Claim läuft in EINEM UPDATE mit Konkurrenz-
    /// Gegenprobe (wie im RPC, Repo-Konvention statt Transaktion).
    /// </summary>
    public class SqlBackupPlanRepository : IBackupPlanRepository
    {
        /// <summary>
        /// Called once per operation, and the calling method disposes the connection it gets.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Evaluated on every call, so each statement is keyed to whatever company id the provider
        /// returns at that moment.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;

        public SqlBackupPlanRepository(Func<SqlConnection> connectionFactory,
                                       Func<int> firmaIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        }

        public async Task<BackupPlanModel> GetAsync()
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT TOP 1 * FROM dbo.firma_backup_plan WHERE firma_id = @fid;";
            cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            // Returns null when the company has no row yet. Otherwise the first row is mapped to a
            // BackupPlanModel by SqlModelMapper.
            return await r.ReadAsync() ? SqlModelMapper.Map<BackupPlanModel>(r) : null;
        }

        public async Task SaveScheduleAsync(BackupPlanModel plan)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            try
            {
                // 2601 and 2627 are SQL Server's duplicate-key error numbers. The retry runs only
                // once, so a second failure propagates to the caller.
                await UpsertScheduleAsync(plan);
            }
            catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                // Race: ein paralleler INSERT verletzte den eindeutigen Schlüssel auf firma_id.
                // Einmal erneut ausführen — jetzt greift das UPDATE auf die vorhandene Zeile.
                await UpsertScheduleAsync(plan);
            }
        }

        private async Task UpsertScheduleAsync(BackupPlanModel plan)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Nur die Zeitplan-Felder überschreiben; der Claim-/Result-Zyklus bleibt unberührt.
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
            // A null Uhrzeit is stored as "18:00" and a null ZielPfad as an empty string. All
            // other fields are written as given.
            cmd.Parameters.AddWithValue("@zeit", plan.Uhrzeit ?? "18:00");
            cmd.Parameters.AddWithValue("@owner", plan.Owner_User_Id);
            cmd.Parameters.AddWithValue("@ziel", plan.ZielPfad ?? "");
            cmd.Parameters.AddWithValue("@n", plan.BehalteN);
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<bool> TryClaimAsync(string slotKey, Guid userId, string benutzername,
                                              string machine, bool requireSlotNotDone)
        {
            // An empty claimed_slot is what marks the row as unclaimed in the WHERE clause below,
            // so an empty key must never be written as a claim.
            if (string.IsNullOrWhiteSpace(slotKey)) throw new ArgumentException("slotKey leer", nameof(slotKey));
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Konkurrenzfester Claim: das WHERE greift nur, wenn kein gültiger Claim besteht
            // (leer oder Heartbeat älter als 15 Minuten); ROWCOUNT=1 = unser Claim ist gesetzt.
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
            // With true, the claim also fails when done_slot already equals slotKey. For example,
            // done_slot "X" and slotKey "X" match no row, so the method returns false. With false,
            // a finished slot can be claimed again.
            cmd.Parameters.AddWithValue("@requireNotDone", requireSlotNotDone);
            // Also returns false when the company has no row, because the UPDATE then changes
            // nothing.
            return Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1;
        }

        public async Task<bool> UpdateProgressAsync(Guid userId, string slotKey, double percent, string step)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.firma_backup_plan
SET progress_percent=@p, progress_step=@s, claim_heartbeat_utc=SYSUTCDATETIME()
WHERE firma_id=@fid AND claimed_by=@uid AND claimed_slot=@slot;
SELECT @@ROWCOUNT;";
            cmd.Parameters.AddWithValue("@fid", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@uid", userId);
            cmd.Parameters.AddWithValue("@slot", slotKey ?? "");
            // Clamps the percentage to 0..100, so 120 is stored as 100 and -5 as 0.
            cmd.Parameters.AddWithValue("@p", Math.Max(0d, Math.Min(100d, percent)));
            cmd.Parameters.AddWithValue("@s", step ?? "");
            return Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 1;
        }

        public async Task CompleteAsync(Guid userId, string slotKey, bool success, string result,
                                        bool setDoneSlot)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // done_slot nur bei setDoneSlot; claimed_* vollständig zurück.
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
            // With setDoneSlot false, done_slot keeps its earlier value, so TryClaimAsync with
            // requireSlotNotDone can still claim the same slot again.
            cmd.Parameters.AddWithValue("@setDone", setDoneSlot);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
