/*
 * Books an incoming stock receipt of one product at one storage location, filling firm and user
 * from the current context when they are not given. A bestand row is ensured, the quantity delta
 * is applied and a movement is logged, all inside one ReadCommitted transaction that commits or
 * rolls back as a whole. It then reads the resulting stock quantity on a second connection and
 * returns it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public sealed partial class SqlLagerRepository : ILagerRepository
    {
        public async Task<int> BuchungseingangAsync(
            int produktId,
            int menge,
            int lagerortId,
            string? notiz = null,
            int firmaId = 0,
            Guid userId = default)
        {
            // Zero or negative quantities are rejected before any database work.
            if (menge <= 0) throw new ArgumentOutOfRangeException(nameof(menge));

            await ThrowWennVaterArtikelAsync(produktId);

            var ctx = GetCtx();
            // A non-positive firmaId or an empty userId means the values are taken from the
            // context.
            if (firmaId <= 0) firmaId = ctx.firma_id;
            if (userId == Guid.Empty) userId = ctx.UserId;

            // One timestamp is shared by the bestand row and the movement, so they match.
            var jetzt = DateTime.UtcNow;

            await using var conn = _connectionFactory();
            await conn.OpenAsync();

            await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted);

            try
            {
                await EnsureBestandRowExistsAsync(conn, tx, firmaId, produktId, lagerortId, jetzt);

                await UpdateBestandDeltaAsync(conn, tx, firmaId, produktId, lagerortId, menge, jetzt);

                await InsertBewegungAsync(
                    conn,
                    tx,
                    new Lagerbewegung
                    {
                        FirmaId = firmaId,
                        ProduktId = produktId,
                        LagerOrtNachId = lagerortId,
                        LagerOrtVonId = null,
                        MengeDelta = menge,
                        Datum = jetzt,
                        Notiz = notiz ?? "",
                        Referenz = "",
                        UserId = userId,
                        BewegungTyp = 0
                    });

                await tx.CommitAsync();
            }
            catch
            {
                // Nothing is committed on failure, and the original exception reaches the caller.
                await tx.RollbackAsync();
                throw;
            }

            // The read runs after the commit on a fresh connection, so it can reflect other
            // bookings committed in the meantime.
            await using var conn2 = _connectionFactory();
            await conn2.OpenAsync();

            await using var cmd = conn2.CreateCommand();
            cmd.CommandText =
                "SELECT TOP 1 bestand_menge FROM dbo.[lagerbestaende] WHERE firma_id=@f AND produkt_id=@p AND lagerort_id=@l;";

            cmd.Parameters.Add(new SqlParameter("@f", System.Data.SqlDbType.Int) { Value = firmaId });
            cmd.Parameters.Add(new SqlParameter("@p", System.Data.SqlDbType.Int) { Value = produktId });
            cmd.Parameters.Add(new SqlParameter("@l", System.Data.SqlDbType.Int) { Value = lagerortId });

            var o = await cmd.ExecuteScalarAsync();
            // When no row is found, the result is 0.
            var neu = Convert.ToInt32(o ?? 0);

            return neu;
        }
    }
}
