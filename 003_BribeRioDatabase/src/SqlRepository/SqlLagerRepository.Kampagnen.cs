/*
 * Reads and writes inventory campaigns, their places and their sessions in SQL Server, always
 * filtered by or stamped with the firma_id from GetCtx(). Every public method opens its own
 * connection from _connectionFactory and runs its body through KampagnenTabellen, which turns a
 * missing-campaign-table error into InventurKampagnenNichtVerfuegbarException. Queries that take
 * id lists remove duplicates, bind the ids in chunks of 1000 through InListe, and sort the merged
 * rows again in memory. Concurrent writes are guarded in SQL: the status update compares the
 * expected status, and place inserts check for an existing row under UPDLOCK/HOLDLOCK inside one
 * transaction.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Inventur kampanyaları, bunlara bağlı plätze ve sitzungler için tablo erişimi.
    /// </summary>
    public sealed partial class SqlLagerRepository
    {
        /// <summary>
        /// Kampanya tabloları henüz yoksa (SQL hatası 208), hata
        /// <see cref="InventurKampagnenNichtVerfuegbarException"/> olarak iletilir.
        /// </summary>
        private static async Task<T> KampagnenTabellen<T>(Func<Task<T>> aufruf)
        {
            try
            {
                // The delegate is awaited here, not just returned, so that a SqlException raised
                // during the asynchronous work is caught by the filter below. Any other
                // SqlException, including error 208 for an object whose message lacks that text,
                // propagates unchanged.
                return await aufruf();
            }
            catch (SqlException ex) when (ex.Number == 208 &&
                                          ex.Message.Contains("inventur_kampagne", StringComparison.OrdinalIgnoreCase))
            {
                // Yalnız eksik kampanya tablosu için
                throw new SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException(ex);
            }
        }

        /// <summary>
        /// Adapter for bodies without a result: it wraps them into a Task&lt;bool&gt; that returns
        /// a discarded true, so the same error translation applies.
        /// </summary>
        private static Task KampagnenTabellen(Func<Task> aufruf) =>
            KampagnenTabellen(async () => { await aufruf(); return true; });

        /// <summary>
        /// Asks OBJECT_ID with type 'U' whether dbo.&lt;tabelle&gt; is a user table. The name is
        /// passed as a parameter and concatenated inside SQL, not in the C# string. A missing table
        /// yields NULL, which arrives as DBNull (null covers an empty result). It then raises the
        /// not-available exception without an inner SqlException.
        /// </summary>
        private static async Task KampagnenTabelleMussExistieren(SqlConnection con, string tabelle)
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT OBJECT_ID(N'dbo.' + @tabelle, N'U');";
            cmd.Parameters.AddWithValue("@tabelle", tabelle);
            var id = await cmd.ExecuteScalarAsync();
            if (id == null || id is DBNull)
            {
                throw new SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException();
            }
        }

        public Task<List<InventurKampagne>> GetInventurKampagnenAsync()
        {
            // Lists all campaigns of the current firma, newest stichtag first, with equal dates
            // ordered by descending id. Returns an empty list when there are none.
            return KampagnenTabellen(async () =>
            {
                var ctx = GetCtx();
                var list = new List<InventurKampagne>();
                await using var con = _connectionFactory();
                await con.OpenAsync();

                await using var cmd = con.CreateCommand();
                cmd.CommandText = $@"
SELECT * FROM dbo.[{TblKampagne}]
WHERE firma_id = @firma_id
ORDER BY stichtag DESC, id DESC;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    list.Add(SqlModelMapper.Map<InventurKampagne>(r));
                }
                return list;
            });
        }

        public Task<InventurKampagne?> GetInventurKampagneAsync(int kampagneId)
        {
            // Returns null both when the id does not exist and when it belongs to another firma,
            // because firma_id is part of the filter.
            return KampagnenTabellen(async () =>
            {
                var ctx = GetCtx();
                await using var con = _connectionFactory();
                await con.OpenAsync();

                await using var cmd = con.CreateCommand();
                cmd.CommandText = $"SELECT TOP 1 * FROM dbo.[{TblKampagne}] WHERE id = @id AND firma_id = @firma_id;";
                cmd.Parameters.AddWithValue("@id", kampagneId);
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

                await using var r = await cmd.ExecuteReaderAsync();
                return await r.ReadAsync() ? SqlModelMapper.Map<InventurKampagne>(r) : null;
            });
        }

        public Task<InventurKampagne> InsertInventurKampagneAsync(InventurKampagne kampagne)
        {
            return KampagnenTabellen(async () =>
            {
                // The null check runs inside the wrapper, but an ArgumentNullException is not a
                // SqlException, so it passes through unchanged.
                if (kampagne == null) throw new ArgumentNullException(nameof(kampagne));
                var ctx = GetCtx();
                // Auf die tatsächliche Firma klemmen.
                kampagne.FirmaId = ctx.firma_id;

                await using var con = _connectionFactory();
                await con.OpenAsync();
                // Fails early with the not-available exception when the campaign table is absent,
                // before _builder builds an insert plan for it over this connection.
                await KampagnenTabelleMussExistieren(con, TblKampagne);

                var plan = await _builder.BuildInsertAsync<InventurKampagne>(con, TblKampagne);
                await using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, kampagne, ctx);

                // The first column of the first row returned by the plan's SQL is taken as the new
                // id and written back through TrySet. The method then returns the same instance it
                // was given, with FirmaId and Id filled.
                var id = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(kampagne, nameof(InventurKampagne.Id), Convert.ToInt32(id));
                return kampagne;
            });
        }

        /// <summary>
        /// Zustandswechsel. Wird über <c>WHERE status = @erwartet</c> verriegelt: sind zwei
        /// Endvorgänge gleichzeitig unterwegs, gewinnt der erste – der zweite trifft 0 Zeilen
        /// und erkennt, dass jemand anderes war (false). Ein reines
        /// <c>SELECT ... UPDATE</c> ließe hier Raum für doppelte Zubuchung.
        /// </summary>
        public Task<bool> UpdateInventurKampagneStatusAsync(
            int kampagneId,
            InventurKampagneStatus erwartet,
            InventurKampagneStatus neu,
            DateTime? abgeschlossenAm,
            Guid? abgeschlossenVon,
            string? abgeschlossenVonName,
            string? bemerkung)
        {
            return KampagnenTabellen(async () =>
            {
                var ctx = GetCtx();
                await using var con = _connectionFactory();
                await con.OpenAsync();

                await using var cmd = con.CreateCommand();
                // COALESCE keeps the stored value whenever a parameter is null, so passing null
                // leaves that column unchanged and can never clear it.
                cmd.CommandText = $@"
UPDATE dbo.[{TblKampagne}]
SET status                 = @neu,
    abgeschlossen_am       = COALESCE(@am, abgeschlossen_am),
    abgeschlossen_von      = COALESCE(@von, abgeschlossen_von),
    abgeschlossen_von_name = COALESCE(@name, abgeschlossen_von_name),
    bemerkung              = COALESCE(@bemerkung, bemerkung)
WHERE id = @id AND firma_id = @firma AND status = @erwartet;";
                // The parameters are typed explicitly so that values bound as DBNull still carry a
                // SQL type. Size -1 on @bemerkung means nvarchar(max).
                cmd.Parameters.Add(new SqlParameter("@neu", SqlDbType.Int) { Value = (int)neu });
                cmd.Parameters.Add(new SqlParameter("@am", SqlDbType.DateTime2) { Value = (object?)abgeschlossenAm ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@von", SqlDbType.UniqueIdentifier) { Value = (object?)abgeschlossenVon ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 200) { Value = (object?)abgeschlossenVonName ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@bemerkung", SqlDbType.NVarChar, -1) { Value = (object?)bemerkung ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = kampagneId });
                cmd.Parameters.Add(new SqlParameter("@firma", SqlDbType.Int) { Value = ctx.firma_id });
                cmd.Parameters.Add(new SqlParameter("@erwartet", SqlDbType.Int) { Value = (int)erwartet });

                // False also results when the id is unknown or belongs to another firma, and the
                // caller cannot tell this apart from a lost race. Example: two callers both expect
                // the same status; the first updates 1 row and gets true, the second matches 0
                // rows and gets false.
                var n = await cmd.ExecuteNonQueryAsync();
                return n > 0;
            });
        }

        // --- Plätze --------------------------------------------------------------

        /// <summary>Parameter namens <c>@p0</c>, <c>@p1</c> … – und zwar auch
        /// innerhalb einer Chargenschleife: der Aufrufer packt jeden Chunk
        /// in einen frischen <see cref="SqlCommand"/>, dadurch beginnt die
        /// Nummerierung dort wieder bei Null und kollidiert nicht mit dem,
        /// was schon für frühere Chunks gebunden wurde.</summary>
        private static string InListe(SqlCommand cmd, IReadOnlyList<int> werte, string praefix)
        {
            // Example: werte [5, 9] with praefix "k" adds @k0=5 and @k1=9 to cmd and returns
            // "@k0,@k1" for the IN clause. An empty list would give an empty string, which is why
            // every caller returns before the loop when it has no ids.
            var namen = new List<string>(werte.Count);
            for (var i = 0; i < werte.Count; i++)
            {
                var name = $"@{praefix}{i}";
                cmd.Parameters.Add(new SqlParameter(name, SqlDbType.Int) { Value = werte[i] });
                namen.Add(name);
            }
            return string.Join(",", namen);
        }

        public Task<List<InventurKampagnePlatz>> GetInventurKampagnePlaetzeAsync(IEnumerable<int> kampagneIds)
        {
            return KampagnenTabellen(async () =>
            {
                // Duplicates are removed before chunking so that no id is bound twice. A null
                // sequence counts as empty and yields an empty list without opening a connection.
                var ids = (kampagneIds ?? Enumerable.Empty<int>()).Distinct().ToList();
                var list = new List<InventurKampagnePlatz>();
                if (ids.Count == 0) return list;

                var ctx = GetCtx();
                await using var con = _connectionFactory();
                await con.OpenAsync();

                // SQL Server erlaubt maximal 2100 Parameter pro Befehl – daher in Chargen abfragen.
                foreach (var charge in ids.Chunk(1000))
                {
                    await using var cmd = con.CreateCommand();
                    // InListe is called while the SQL text is being built, so its parameters are
                    // bound to this cmd before @firma_id is added.
                    cmd.CommandText = $@"
SELECT * FROM dbo.[{TblKampagnePlatz}]
WHERE firma_id = @firma_id AND kampagne_id IN ({InListe(cmd, charge, "k")})
ORDER BY kampagne_id, lagerort_id;";
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    await using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                    {
                        list.Add(SqlModelMapper.Map<InventurKampagnePlatz>(r));
                    }
                }
                // ORDER BY only sorts inside each chunk, so the merged rows are sorted again here
                // to give one order across all chunks.
                return list.OrderBy(p => p.KampagneId).ThenBy(p => p.LagerortId).ToList();
            });
        }

        /// <summary>
        /// Prüfung mit UPDLOCK/HOLDLOCK vor dem INSERT: zwei gleichzeitige Aufrufe, die
        /// denselben Platz in dieselbe Kampagne aufnehmen wollen, dürfen ihn nicht doppelt eintragen.
        /// </summary>
        public Task InsertInventurKampagnePlaetzeAsync(IEnumerable<InventurKampagnePlatz> plaetze)
        {
            return KampagnenTabellen(async () =>
            {
                // Null entries are dropped, but duplicates are not. A repeated place finds the row
                // inserted earlier in the same transaction and is skipped.
                var liste = (plaetze ?? Enumerable.Empty<InventurKampagnePlatz>()).Where(p => p != null).ToList();
                if (liste.Count == 0) return;

                var ctx = GetCtx();
                await using var con = _connectionFactory();
                await con.OpenAsync();
                // All rows share one transaction: either every new place is committed or, on any
                // failure, none of them is.
                await using var tx = (SqlTransaction)await con.BeginTransactionAsync();
                try
                {
                    foreach (var platz in liste)
                    {
                        await using var cmd = con.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = $@"
IF NOT EXISTS (SELECT 1 FROM dbo.[{TblKampagnePlatz}] WITH (UPDLOCK, HOLDLOCK)
               WHERE firma_id = @firma_id AND kampagne_id = @kampagne AND lagerort_id = @ort)
    INSERT INTO dbo.[{TblKampagnePlatz}] (firma_id, kampagne_id, lagerort_id, aufgenommen_am)
    VALUES (@firma_id, @kampagne, @ort, @am);";
                        // firma_id is taken from the context, not from platz, so every row is
                        // written for the current firma.
                        cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        cmd.Parameters.AddWithValue("@kampagne", platz.KampagneId);
                        cmd.Parameters.AddWithValue("@ort", platz.LagerortId);
                        // An unset AufgenommenAm (the DateTime default) is replaced by the current
                        // UTC time.
                        cmd.Parameters.Add(new SqlParameter("@am", SqlDbType.DateTime2)
                        {
                            Value = platz.AufgenommenAm == default ? DateTime.UtcNow : platz.AufgenommenAm,
                        });
                        await cmd.ExecuteNonQueryAsync();
                    }
                    await tx.CommitAsync();
                }
                catch
                {
                    // A failing rollback is swallowed so that the original exception is the one
                    // rethrown.
                    try { await tx.RollbackAsync(); } catch { }
                    throw;
                }
            });
        }

        public Task<int> DeleteInventurKampagnePlaetzeAsync(int kampagneId, IEnumerable<int> lagerortIds)
        {
            return KampagnenTabellen(async () =>
            {
                // An empty or null id list returns 0 without touching the database.
                var ids = (lagerortIds ?? Enumerable.Empty<int>()).Distinct().ToList();
                if (ids.Count == 0) return 0;

                var ctx = GetCtx();
                var entfernt = 0;
                await using var con = _connectionFactory();
                await con.OpenAsync();
                // The chunks run without a transaction, so rows removed by earlier chunks stay
                // removed if a later chunk throws. The sum counts only rows actually deleted, so
                // place ids not in this campaign add nothing.
                foreach (var charge in ids.Chunk(1000))
                {
                    await using var cmd = con.CreateCommand();
                    cmd.CommandText = $@"
DELETE FROM dbo.[{TblKampagnePlatz}]
WHERE firma_id = @firma_id AND kampagne_id = @kampagne AND lagerort_id IN ({InListe(cmd, charge, "o")});";
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    cmd.Parameters.AddWithValue("@kampagne", kampagneId);
                    entfernt += await cmd.ExecuteNonQueryAsync();
                }
                return entfernt;
            });
        }

        // --- Sitzungen -----------------------------------------------------------

        public Task<List<InventurKampagneSitzung>> GetInventurKampagneSitzungenAsync(IEnumerable<int> kampagneIds)
        {
            // Selects sessions by campaign id.
            return KampagnenSitzungenLesen(kampagneIds, "kampagne_id");
        }

        public Task<List<InventurKampagneSitzung>> GetInventurKampagneSitzungenFuerInventurenAsync(IEnumerable<int> inventurIds)
        {
            // Same lookup as above, but keyed on the inventory id column.
            return KampagnenSitzungenLesen(inventurIds, "inventur_id");
        }

        private Task<List<InventurKampagneSitzung>> KampagnenSitzungenLesen(IEnumerable<int> werte, string spalte)
        {
            return KampagnenTabellen(async () =>
            {
                // Duplicates are removed before chunking, and a null or empty list returns an
                // empty result without opening a connection.
                var ids = (werte ?? Enumerable.Empty<int>()).Distinct().ToList();
                var list = new List<InventurKampagneSitzung>();
                if (ids.Count == 0) return list;

                var ctx = GetCtx();
                await using var con = _connectionFactory();
                await con.OpenAsync();
                foreach (var charge in ids.Chunk(1000))
                {
                    await using var cmd = con.CreateCommand();
                    // spalte is inserted into the SQL text as it stands. Both callers here pass a
                    // fixed column name.
                    cmd.CommandText = $@"
SELECT * FROM dbo.[{TblKampagneSitzung}]
WHERE firma_id = @firma_id AND {spalte} IN ({InListe(cmd, charge, "w")})
ORDER BY kampagne_id, inventur_id;";
                    cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                    await using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                    {
                        list.Add(SqlModelMapper.Map<InventurKampagneSitzung>(r));
                    }
                }
                // Sorted again across chunks, because each chunk's ORDER BY covers only that
                // chunk's rows.
                return list.OrderBy(z => z.KampagneId).ThenBy(z => z.InventurId).ToList();
            });
        }
    }
}
