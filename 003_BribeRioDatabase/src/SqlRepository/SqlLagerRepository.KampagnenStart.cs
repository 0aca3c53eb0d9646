/*
 * Reopens a closed campaign and records a protocol entry in one transaction, and books a document
 * return through a stored procedure that takes a JSON order. Both methods take the firm and user
 * from GetCtx and open their own connection from _connectionFactory. The reopen path first checks
 * that the protocol table exists, then runs a conditional status update and an insert together.
 */
using System;
using System.Data;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using BribeRio.Database.Lager;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using BribeRio.SharedModels.Lager.Reservierung;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>ADO.NET-Implementierung des Lager-Repositories.</summary>
    public sealed partial class SqlLagerRepository
        : ILagerRepository,
            IInventurRepository,
            IEbayLagerRepository,
            IInventurMobileZaehlRepository,
            ILagerBuchungAtomarRepository,
            ILagerBestandPflegeRepository,
            IInventurKampagnenStartRepository,
            IBelegLagerRuecknahmeRepository,
            ILagerRepositoryMitFaehigkeiten
    {
        /// <summary>
        /// Returns false when no campaign row matches the id, the context's firma_id and status 2.
        /// Otherwise it sets status 1, clears the closing fields, inserts a protocol row and fills
        /// eintrag with the new Id, action and statuses.
        /// </summary>
        public async Task<bool> StarteKampagneMitProtokollAsync(
            int kampagneId,
            InventurKampagneProtokollEintrag eintrag)
        {
            if (eintrag == null)
            {
                throw new ArgumentNullException(nameof(eintrag));
            }

            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            // FirmaId and KampagneId are set on eintrag before any database work, so they stay set
            // even when the method returns false or throws.
            eintrag.FirmaId = ctx.firma_id;
            eintrag.KampagneId = kampagneId;
            await using SqlConnection connection = _connectionFactory();
            await connection.OpenAsync();
            // OBJECT_ID with type 'U' yields NULL when no user table of that name exists in dbo.
            // The method then fails with InventurProtokollNichtVerfuegbarException before any
            // status is changed.
            await using (SqlCommand schemaCheck = connection.CreateCommand())
            {
                schemaCheck.CommandText = "SELECT OBJECT_ID(N'dbo.' + @tabelle, N'U');";
                schemaCheck.Parameters.AddWithValue("@tabelle", TblKampagneProtokoll);
                object fehl = await schemaCheck.ExecuteScalarAsync();
                if (fehl == null || fehl is DBNull)
                {
                    throw new InventurProtokollNichtVerfuegbarException();
                }
            }

            // Update and insert share this transaction, so a failed protocol insert leaves the
            // campaign status untouched.
            await using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted);
            try
            {
                await using (SqlCommand update = connection.CreateCommand())
                {
                    update.Transaction = transaction;
                    // The status condition makes this a compare-and-set. A campaign that is
                    // already running, one that belongs to another firm, or an unknown id affects
                    // zero rows.
                    update.CommandText
                        = "\r\nUPDATE dbo.[inventur_kampagnen]\r\nSET status = @laufend, abgeschlossen_am = NULL, abgeschlossen_von = NULL, abgeschlossen_von_name = N''\r\nWHERE id = @id AND firma_id = @firma AND status = @abgeschlossen;";
                    _ = update.Parameters.Add(new SqlParameter("@laufend", SqlDbType.Int) { Value = 1 });
                    _ = update.Parameters.Add(new SqlParameter("@abgeschlossen", SqlDbType.Int) { Value = 2 });
                    _ = update.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = kampagneId });
                    _ = update.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = ctx.firma_id });
                    // Anything other than exactly one affected row is treated as not reopenable.
                    // The transaction is rolled back and false is returned.
                    if (await update.ExecuteNonQueryAsync() != 1)
                    {
                        await transaction.RollbackAsync();
                        return false;
                    }
                }

                await using (SqlCommand insert = connection.CreateCommand())
                {
                    insert.Transaction = transaction;
                    insert.CommandText = ProtokollInsertSql;
                    ProtokollParameter(
                        insert,
                        eintrag,
                        (int)InventurKampagneProtokollAktion.WiederGeoeffnet,
                        (int)InventurKampagneStatus.Abgeschlossen,
                        (int)InventurKampagneStatus.Laufend);
                    // The scalar result of the insert is taken as the new protocol row id.
                    eintrag.Id = Convert.ToInt32(await insert.ExecuteScalarAsync());
                }

                await transaction.CommitAsync();
                // These fields are set only after the commit, so eintrag carries them only when
                // the change is stored.
                eintrag.Aktion = InventurKampagneProtokollAktion.WiederGeoeffnet;
                eintrag.VonStatus = (int)InventurKampagneStatus.Abgeschlossen;
                eintrag.NachStatus = (int)InventurKampagneStatus.Laufend;
                return true;
            }
            catch
            {
                // Rollback has its own guard so that a rollback failure cannot replace the
                // original exception. The bare throw rethrows that exception with its stack.
                try
                {
                    await transaction.RollbackAsync();
                }
                catch
                {
                    // Ignorieren; Ursache unten erneut werfen.
                }

                throw;
            }
        }

        Task<VerkaufsBuchungsErgebnis> IBelegLagerRuecknahmeRepository.BucheBelegRuecknahmeAtomarAsync(
            VerkaufsBuchungsAuftrag auftrag)
        {
            async Task<VerkaufsBuchungsErgebnis> Ausfuehren()
            {
                SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
                JObject korpus = AuftragsReservierungFormat.BaueVerkauf(auftrag);
                // These keys are assigned after BaueVerkauf, so the procedure always receives the
                // context's firm and user rather than values from the order.
                korpus["firma_id"] = ctx.firma_id;
                korpus["benutzer_id"] = ctx.UserId.ToString();
                await using SqlConnection connection = _connectionFactory();
                await connection.OpenAsync();
                await using SqlCommand command = connection.CreateCommand();
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "dbo.LagerBelegRuecknahme";
                // A size of -1 maps to NVARCHAR(MAX), so long JSON bodies are not truncated.
                _ = command.Parameters.Add(new SqlParameter("@auftrag", SqlDbType.NVarChar, -1)
                {
                    Value = korpus.ToString(Newtonsoft.Json.Formatting.None)
                });
                try
                {
                    // The first column of the first result row is read as JSON text and converted
                    // by LiesVerkauf.
                    object wert = await command.ExecuteScalarAsync();
                    return AuftragsReservierungFormat.LiesVerkauf(Convert.ToString(wert));
                }
                catch (SqlException ex) when (ex.Number == 2812)
                {
                    // SQL Server error 2812 means the stored procedure does not exist. It is
                    // rethrown as InvalidOperationException with the original as inner exception.
                    throw new InvalidOperationException("Für die sichere Lagerrücknahme fehlt Datenbankmigration255.", ex);
                }
            }

            return Ausfuehren();
        }
    }
}
