/*
 * Reopens a closed inventory campaign and records the reopen in the campaign protocol table, with
 * both writes in one transaction. It first checks that the protocol table exists and throws
 * InventurProtokollNichtVerfuegbarException if it does not. It then runs a conditional status
 * update, inserts the protocol row and commits. A false result means no matching closed campaign
 * was found, and any exception rolls back both writes.
 */
using Microsoft.Data.SqlClient;
using static BribeRio.Database.SqlAutoCommandBuilder;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using System.Data;
using System.Data.Common;

namespace BribeRio.Database.SqlRepository
{
    public sealed partial class SqlLagerRepository : ILagerRepository
    {
        /// <summary>
        /// Oeffnet eine abgeschlossene Kampagne wieder (Status → laufend) und
        /// schreibt den Reopen-Protokolleintrag in die Kampagne-Historie.
        /// OHNE Protokoll-Tabelle wird das Reopen VERWEIGERT.
        /// </summary>
        public async Task<bool> KampagneWiedereroeffnenMitProtokollAsync(
            int kampagneId, InventurKampagneProtokollEintrag eintrag)
        {
            if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));
            var ctx = GetCtx();
            // The entry's firm and campaign are overwritten from the context and argument, so the
            // protocol row matches the campaign being updated whatever the caller set.
            eintrag.FirmaId = ctx.firma_id;
            eintrag.KampagneId = kampagneId;

            await using var conn = _connectionFactory();
            await conn.OpenAsync();

            // Ohne Protokoll-Tabelle kein Reopen.
            await using (var check = conn.CreateCommand())
            {
                // OBJECT_ID with type N'U' yields NULL when no dbo user table of that name exists.
                // This runs before the transaction, so a missing table aborts before any write.
                check.CommandText = "SELECT OBJECT_ID(N'dbo.' + @tabelle, N'U');";
                check.Parameters.AddWithValue("@tabelle", TblKampagneProtokoll);
                var objektId = await check.ExecuteScalarAsync();
                if (objektId == null || objektId is DBNull)
                    throw new InventurProtokollNichtVerfuegbarException();
            }

            await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);
            try
            {
                await using var upd = conn.CreateCommand();
                upd.Transaction = tx;
                // The status condition makes this a no-op for campaigns that are already running,
                // belong to another firm or do not exist. A match also clears the completion
                // fields.
                upd.CommandText = @"
UPDATE dbo.[inventur_kampagnen]
SET status = @laufend, abgeschlossen_am = NULL, abgeschlossen_von = NULL, abgeschlossen_von_name = N''
WHERE id = @id AND firma_id = @firma AND status = @abgeschlossen;";
                upd.Parameters.Add(new SqlParameter("@laufend", SqlDbType.Int) { Value = (int)InventurKampagneStatus.Laufend });
                upd.Parameters.Add(new SqlParameter("@abgeschlossen", SqlDbType.Int) { Value = (int)InventurKampagneStatus.Abgeschlossen });
                upd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = kampagneId });
                upd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = ctx.firma_id });
                if (await upd.ExecuteNonQueryAsync() == 0)
                {
                    await tx.RollbackAsync();
                    return false; // nicht abgeschlossen/nicht gefunden
                }

                // Reopen-Protokolleintrag – vorher/nachher Status für die Abweichungsanalyse.
                await using var proto = conn.CreateCommand();
                proto.Transaction = tx;
                proto.CommandText = ProtokollInsertSql;
                ProtokollParameter(proto, eintrag,
                    (int)InventurKampagneProtokollAktion.WiederGeoeffnet,
                    (int)InventurKampagneStatus.Abgeschlossen,
                    (int)InventurKampagneStatus.Laufend);
                // The insert's scalar result becomes the new entry's Id.
                eintrag.Id = Convert.ToInt32(await proto.ExecuteScalarAsync());

                await tx.CommitAsync();
                // These fields are set only after the commit, so the caller's object shows the
                // transition only once it is stored.
                eintrag.VonStatus = (int)InventurKampagneStatus.Abgeschlossen;
                eintrag.NachStatus = (int)InventurKampagneStatus.Laufend;
                eintrag.Aktion = InventurKampagneProtokollAktion.WiederGeoeffnet;
                return true;
            }
            catch
            {
                // Rollback errors are swallowed so that the original exception is rethrown.
                try { await tx.RollbackAsync(); } catch { }
                throw;
            }
        }
    }
}
