/*
 * Books one stock movement atomically by packing all booking data into a single JSON order and
 * passing it to the stored procedure dbo.LagerBuchenAtomar, which returns a single value that
 * becomes the result. Before the database call, the quantity is validated and the company and user
 * are tied to the signed-in context. Known SQL error numbers are mapped to
 * InvalidOperationException so callers see one exception type.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Threading.Tasks;
using BribeRio.Database.Lager;
using BribeRio.SharedModels.Lager.Reservierung;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Server-Lagerrepository. Die Buchung läuft atomar über die gespeicherte Prozedur
/// dbo.LagerBuchenAtomar: Bestandsänderung und Protokoll entstehen in derselben
/// Datenbanktransaktion. Dieses Repository besitzt bewusst <b>keinen</b> separaten
/// UPDATE- oder INSERT-Pfad mehr (Migration 255).
/// </summary>
public sealed partial class SqlLagerRepository : ILagerRepository, IInventurRepository, IEbayLagerRepository, IInventurMobileZaehlRepository, ILagerBuchungAtomarRepository, ILagerBestandPflegeRepository, IInventurKampagnenStartRepository, IBelegLagerRuecknahmeRepository, ILagerRepositoryMitFaehigkeiten
{
    public async Task<int> BuchenAtomarAsync(int firmaId, int produktId, string modus, int menge,
        int? von, int? nach, string? referenz, string? notiz, Guid userId, DateTime? buchungsdatum = null, string? charge = null,
        string? seriennummer = null, DateTime? mhd = null, int? bestandVorher = null, int? bestandNachher = null)
    {
        // Negative quantities are always rejected, and zero is accepted only with modus "kor":
        // menge 0 with modus "zu" throws, menge 0 with "kor" passes.
        if (menge < 0 || (menge == 0 && modus != "kor"))
            throw new ArgumentOutOfRangeException(nameof(menge));

        var ctx = GetCtx();
        // Zero or negative firmaId and an empty userId mean "use the context"; explicit values
        // must match it, so firmaId 7 while the context holds 3 throws below.
        if (firmaId <= 0) firmaId = ctx.firma_id;
        if (userId == Guid.Empty) userId = ctx.UserId;
        if (firmaId != ctx.firma_id || userId != ctx.UserId)
            throw new InvalidOperationException("Die Lagerbuchung gehört nicht zur angemeldeten Firma oder zum Benutzer.");

        var auftrag = LagerBuchungsFormat.Erstelle(firmaId, produktId, modus, menge, von, nach, referenz, notiz, userId,
            buchungsdatum, charge, seriennummer, mhd, bestandVorher, bestandNachher);

        await using var connection = _connectionFactory();
        await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        command.CommandType = CommandType.StoredProcedure;
        command.CommandText = "dbo.LagerBuchenAtomar";
        command.Parameters.Add(new SqlParameter("@auftrag", SqlDbType.NVarChar, -1)
        {
            Value = auftrag.ToString(Newtonsoft.Json.Formatting.None)
        });

        try
        {
            // The procedure must return a value; null or DBNull counts as an unconfirmed booking
            // rather than a stock of zero.
            var result = await command.ExecuteScalarAsync();
            if (result == null || result == DBNull.Value)
                throw new InvalidOperationException("Die atomare Lagerbuchung hat keinen Bestandswert bestätigt.");
            return Convert.ToInt32(result);
        }
        catch (SqlException sqlEx) when (sqlEx.Number >= 52550 && sqlEx.Number <= 52555)
        {
            // Errors 52550 to 52555 keep the procedure's own message, wrapped with the
            // SqlException as inner exception.
            throw new InvalidOperationException(sqlEx.Message, sqlEx);
        }
        catch (SqlException sqlEx) when (sqlEx.Number == 2812)
        {
            // SQL Server error 2812 means the procedure does not exist in the database.
            throw new InvalidOperationException(
                "Für die sichere Lagerbuchung fehlt Datenbankmigration 255.",
                sqlEx);
        }
    }
}
