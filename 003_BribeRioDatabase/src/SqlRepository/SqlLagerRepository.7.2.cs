/*
 * Posts stock removals and inventory corrections to the lagerbestaende table, with one
 * ReadCommitted transaction per call. Both overloads take the firm and user from the request and
 * fall back to the context from GetCtx. Each booking reads the current stock, applies a signed
 * delta and writes a Lagerbewegung row, all on the same connection and transaction. The quantity
 * overload throws when stock is too low and returns the new level, which it reads on a second
 * connection after the commit. The order overload records shortages as messages and skips them,
 * closes the inventory process, and reports exceptions in its result instead of throwing.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Inventur;

namespace BribeRio.Database.SqlRepository
{
    public sealed partial class SqlLagerRepository : ILagerRepository
    {
        /// <summary>
        /// Removes menge units of one product from one location and returns the stock that remains.
        /// Example: stock 10 and menge 3 give a delta of -3, a movement with MengeDelta -3, and a
        /// return value of 7.
        /// </summary>
        public async Task<int> BuchungsAuftragAbschliessenAsync(
            int menge,
            int produktId,
            int firmaId = 0,
            Guid userId = default,
            int lagerortId = 100,
            string? notiz = "")
        {
            // Rejects zero and negative quantities before any database work is done.
            if (menge <= 0)
                throw new ArgumentOutOfRangeException(nameof(menge));

            // This check runs before a connection is opened, so a rejected product never starts a
            // transaction.
            await ThrowWennVaterArtikelAsync(produktId);

            var ctx = GetCtx();
            // A firmaId of zero or less, or an empty userId, means the context's values are used,
            // which is why the parameter defaults are 0 and default.
            if (firmaId <= 0) firmaId = ctx.firma_id;
            if (userId == Guid.Empty) userId = ctx.UserId;

            // The stock update and the movement row share this one UTC timestamp.
            var now = DateTime.UtcNow;

            await using var conWork = _connectionFactory();
            await conWork.OpenAsync();

            await using var tx = (SqlTransaction)await conWork.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted);

            try
            {
                var aktuellerBestand = await GetBestandMengeAsync(conWork, tx, firmaId, produktId, lagerortId);
                // Example: with stock 2 and menge 5 this throws with "Vorhanden: 2", and the catch
                // rolls back.
                if (aktuellerBestand < menge)
                    throw new InvalidOperationException($"Nicht genug Bestand. Vorhanden: {aktuellerBestand}");

                // The quantity is negated because the shared helper adds the delta it receives.
                await UpdateBestandDeltaAsync(conWork, tx, firmaId, produktId, lagerortId, -menge, now);

                // LagerOrtNachId is null, so the movement leaves lagerortId and has no
                // destination.
                await InsertBewegungAsync(conWork, tx, new Lagerbewegung
                {
                    FirmaId = firmaId,
                    ProduktId = produktId,
                    LagerOrtVonId = lagerortId,
                    LagerOrtNachId = null,
                    MengeDelta = -menge,
                    Datum = now,
                    Notiz = notiz ?? "",
                    Referenz = "",
                    UserId = userId,
                    BewegungTyp = 1
                });

                await tx.CommitAsync();
            }
            catch (Exception)
            {
                // Undoes the partial booking, then rethrows the original exception unchanged.
                await tx.RollbackAsync();
                throw;
            }

            // Reads the stock after the commit on a separate connection, so the returned value is
            // the committed state.
            await using var conRead = _connectionFactory();
            await conRead.OpenAsync();

            using var cmd = conRead.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 bestand_menge
FROM dbo.[lagerbestaende]
WHERE firma_id=@f AND produkt_id=@p AND lagerort_id=@l;";

            cmd.Parameters.Add(new SqlParameter("@f", System.Data.SqlDbType.Int) { Value = firmaId });
            cmd.Parameters.Add(new SqlParameter("@p", System.Data.SqlDbType.Int) { Value = produktId });
            cmd.Parameters.Add(new SqlParameter("@l", System.Data.SqlDbType.Int) { Value = lagerortId });

            // When no row matches, ExecuteScalarAsync yields null, and the ?? turns that into 0.
            var neuerBestand = Convert.ToInt32(await cmd.ExecuteScalarAsync() ?? 0);
            return neuerBestand;
        }

        /// <summary>
        /// Applies every nonzero correction of an inventory order at one location. It counts how
        /// many were booked out and in, collects per-article shortage messages, and reports failure
        /// through the result instead of throwing.
        /// </summary>
        public async Task<InventurBuchungsErgebnis> BuchungsAuftragAbschliessenAsync(
            InventurBuchungsAuftrag auftrag)
        {
            var ergebnis = new InventurBuchungsErgebnis();

            var ctx = GetCtx();
            var firmaId = auftrag.FirmaId > 0 ? auftrag.FirmaId : ctx.firma_id;
            var userId = auftrag.UserId != Guid.Empty ? auftrag.UserId : ctx.UserId;
            var now = DateTime.UtcNow;

            await using var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync(
                System.Data.IsolationLevel.ReadCommitted).ConfigureAwait(false);

            try
            {
                // Alle Korrekturen hintereinander verarbeiten
                foreach (var korrektur in auftrag.Korrekturen)
                {
                    // A zero deviation means the counted stock matches, so no update or movement
                    // is written.
                    if (korrektur.AbweichungDelta == 0) continue;

                    // An exception here aborts the whole order through the catch below, unlike a
                    // shortage, which skips only one article.
                    await ThrowWennVaterArtikelAsync(korrektur.ProduktId).ConfigureAwait(false);

                    // Example: a delta of -4 gives menge 4 and a reduction, and a delta of +3 is
                    // booked in.
                    var menge = System.Math.Abs(korrektur.AbweichungDelta);
                    var istReduktion = korrektur.AbweichungDelta < 0;

                    if (istReduktion)
                    {
                        var aktuellerBestand = await GetBestandMengeAsync(
                            con, tx, firmaId, korrektur.ProduktId, auftrag.LagerortId).ConfigureAwait(false);

                        // A shortage skips only this article; the other articles are still booked
                        // and committed, and Erfolgreich stays true even with entries in Fehler.
                        if (aktuellerBestand < menge)
                        {
                            ergebnis.Fehler.Add(
                                $"Artikel {korrektur.ArtikelBezeichnung}: " +
                                $"Nicht genug Bestand ({aktuellerBestand} vorhanden, {menge} benötigt).");
                            continue;
                        }

                        // The signed negative delta is passed through directly, so no negation is
                        // needed here.
                        await UpdateBestandDeltaAsync(
                            con, tx, firmaId,
                            korrektur.ProduktId, auftrag.LagerortId,
                            korrektur.AbweichungDelta, now).ConfigureAwait(false);

                        await InsertBewegungAsync(con, tx, new Lagerbewegung
                        {
                            FirmaId = firmaId,
                            ProduktId = korrektur.ProduktId,
                            LagerOrtVonId = auftrag.LagerortId,
                            LagerOrtNachId = null,
                            MengeDelta = korrektur.AbweichungDelta,
                            Datum = now,
                            Notiz = $"Inventur-Korrektur: -{menge}",
                            Referenz = "",
                            UserId = userId,
                            BewegungTyp = (int)LagerbewegungTyp.Ausbuchung
                        }).ConfigureAwait(false);

                        ergebnis.Ausgebucht++;
                    }
                    else
                    {
                        // Increases need no stock check, so this branch goes straight to the
                        // update.
                        await UpdateBestandDeltaAsync(
                            con, tx, firmaId,
                            korrektur.ProduktId, auftrag.LagerortId,
                            korrektur.AbweichungDelta, now).ConfigureAwait(false);

                        await InsertBewegungAsync(con, tx, new Lagerbewegung
                        {
                            FirmaId = firmaId,
                            ProduktId = korrektur.ProduktId,
                            LagerOrtVonId = null,
                            LagerOrtNachId = auftrag.LagerortId,
                            MengeDelta = korrektur.AbweichungDelta,
                            Datum = now,
                            Notiz = $"Inventur-Korrektur: +{korrektur.AbweichungDelta}",
                            Referenz = "",
                            UserId = userId,
                            BewegungTyp = (int)LagerbewegungTyp.Einbuchung
                        }).ConfigureAwait(false);

                        ergebnis.Eingebucht++;
                    }
                }

                // Inventur-Vorgang abschliessen
                if (auftrag.VorgangsId > 0)
                {
                    // Runs only for a positive VorgangsId and in the same transaction, so closing
                    // the process rolls back together with the bookings.
                    const string sqlCloseVorgang = @"
UPDATE dbo.[InventurVorgaenge]
SET Status = @status, Notiz = @notiz
WHERE Id = @id;";

                    await using var cmdClose = con.CreateCommand();
                    cmdClose.Transaction = tx;
                    cmdClose.CommandText = sqlCloseVorgang;
                    cmdClose.Parameters.Add(new SqlParameter("@status", System.Data.SqlDbType.Int)
                    { Value = (int)InventurVorgangStatus.Fertig });
                    // A null Notiz is sent as DBNull so the column gets SQL NULL.
                    cmdClose.Parameters.Add(new SqlParameter("@notiz", System.Data.SqlDbType.NVarChar, 512)
                    { Value = (object?)auftrag.Notiz ?? DBNull.Value });
                    cmdClose.Parameters.Add(new SqlParameter("@id", System.Data.SqlDbType.Int)
                    { Value = auftrag.VorgangsId });

                    await cmdClose.ExecuteNonQueryAsync().ConfigureAwait(false);
                }

                await tx.CommitAsync().ConfigureAwait(false);
                ergebnis.Erfolgreich = true;
            }
            catch (Exception ex)
            {
                // A failed rollback is swallowed so that the original exception message is the one
                // reported.
                try { await tx.RollbackAsync().ConfigureAwait(false); } catch { }
                // No exception leaves this method, so callers must check Erfolgreich and
                // Fehlermeldung.
                ergebnis.Fehlermeldung = ex.Message;
                ergebnis.Erfolgreich = false;
            }

            return ergebnis;
        }
    }
}
