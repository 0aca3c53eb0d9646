/*
 * Reads and writes stock-take (Inventur) data and its campaign sessions, people and location
 * assignments in SQL Server, always filtered by the firma_id from GetCtx. Each method opens its
 * own connection from _connectionFactory and disposes it before returning, so nothing is shared
 * between calls except the factory and _builder. The person and assignment methods run inside
 * ZustaendigkeitsTabellen, which turns SQL errors about missing tables or columns into specific
 * exceptions. The exclusive session insert checks and inserts under one serializable transaction,
 * so concurrent callers for the same Inventur cannot both create a session.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.Database.Lager;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager;
using BribeRio.SharedModels.Lager.Buchung;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Lager-Anteil des SQL-Repositorys: <see cref="ILagerRepository"/>, <see cref="IInventurRepository"/>
    /// und die zugehörigen Lager-/Inventur-Schnittstellen.
    /// </summary>
    public sealed partial class SqlLagerRepository : ILagerRepository, IInventurRepository, IEbayLagerRepository,
        IInventurMobileZaehlRepository, ILagerBuchungAtomarRepository, ILagerBestandPflegeRepository,
        IInventurKampagnenStartRepository, IBelegLagerRuecknahmeRepository, ILagerRepositoryMitFaehigkeiten
    {
        /// <summary>
        /// Called once per method; every returned connection is opened and disposed inside that
        /// method through await using.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;

        private const string TblInventurPos = "inventur_positionen";
        private const string TblKampagnePlatz = "inventur_kampagne_plaetze";
        private const string TblKampagneSitzung = "inventur_kampagne_sitzungen";
        private const string TblKampagnePerson = "inventur_kampagne_personen";

        /// <summary>
        /// Builds the insert plan for the session table from the open connection inside the
        /// caller's transaction.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder;

        /// <summary>Legt die exklusive Sitzung an, falls für die Inventur noch keine besteht.</summary>
        public Task<(InventurKampagneSitzung? neu, InventurKampagneSitzung? andenPlatzVergeben)> InsertInventurKampagneSitzungExklusivAsync(
            InventurKampagneSitzung zuordnung) =>
            KampagnenTabellen<(InventurKampagneSitzung? neu, InventurKampagneSitzung? andenPlatzVergeben)>(async () =>
            {
                // The null check runs inside the wrapped delegate, so it fires only when the
                // wrapper invokes it.
                if (zuordnung == null) throw new ArgumentNullException(nameof(zuordnung));
                SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
                // Any FirmaId set by the caller is overwritten, so the row always belongs to the
                // current context's firma.
                zuordnung.FirmaId = ctx.firma_id;
                // An unset timestamp becomes the current UTC time; an explicit value is kept.
                if (zuordnung.ZugeordnetAm == default) zuordnung.ZugeordnetAm = DateTime.UtcNow;

                await using SqlConnection con = _connectionFactory();
                await con.OpenAsync();
                // Serializable isolation together with UPDLOCK/HOLDLOCK below locks the
                // firma/inventur key range even when no row exists yet. A second caller therefore
                // waits until the first commits, and then finds that caller's session instead of
                // inserting a duplicate.
                await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.Serializable);
                try
                {
                    InventurKampagneSitzung? bestehende = null;
                    await using (SqlCommand pruef = con.CreateCommand())
                    {
                        pruef.Transaction = tx;
                        pruef.CommandText = @"
SELECT TOP 1 * FROM dbo.[inventur_kampagne_sitzungen] WITH (UPDLOCK, HOLDLOCK)
WHERE firma_id = @firma_id AND inventur_id = @inventur;";
                        pruef.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                        pruef.Parameters.AddWithValue("@inventur", zuordnung.InventurId);
                        await using SqlDataReader r = await pruef.ExecuteReaderAsync();
                        // Only the first matching row is read; TOP 1 means a second row would
                        // never be seen.
                        if (await r.ReadAsync()) bestehende = SqlModelMapper.Map<InventurKampagneSitzung>(r);
                    }
                    // An existing session wins: the transaction is committed to release the locks,
                    // and the result reports the existing row in the second slot with null as the
                    // new one.
                    if (bestehende != null)
                    {
                        await tx.CommitAsync();
                        return (null, bestehende);
                    }

                    // The plan is built on the same connection and transaction, so the insert
                    // stays under the locks taken by the check.
                    SqlAutoCommandBuilder.SqlInsertPlan<InventurKampagneSitzung> i =
                        await _builder.BuildInsertAsync<InventurKampagneSitzung>(con, TblKampagneSitzung, tx);
                    await using SqlCommand cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = i.Sql;
                    i.FillParams(cmd, zuordnung, ctx);
                    // The plan's SQL returns the new key as a scalar, which is written back into
                    // the passed object before commit.
                    object? id = await cmd.ExecuteScalarAsync();
                    SqlModelMapper.TrySet(zuordnung, "Id", Convert.ToInt32(id));
                    await tx.CommitAsync();
                    return (zuordnung, null);
                }
                catch
                {
                    // Rollback errors are swallowed so that the exception rethrown below is the
                    // original one.
                    try { await tx.RollbackAsync(); } catch { /* ignore */ }
                    throw;
                }
            });

        /// <summary>
        /// Both bounds are cut to midnight before querying. A von value with a time of day starts
        /// at that day's midnight, and a bisExklusiv value with a time of day ends at midnight of
        /// its own day, so rows from that day are excluded. Rows without a stichtag are matched by
        /// gestartet_am instead, and the result is ordered newest start first, with id breaking
        /// ties.
        /// </summary>
        public async Task<List<LagerplatzInventur>> GetInventurenNachStichtagAsync(DateTime von, DateTime bisExklusiv)
        {
            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            var list = new List<LagerplatzInventur>();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.[lagerplatz_inventuren]
WHERE firma_id = @firma_id
  AND ((stichtag >= @von AND stichtag < @bis)
       OR (stichtag IS NULL AND gestartet_am >= @von AND gestartet_am < @bis))
ORDER BY gestartet_am DESC, id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.Add(new SqlParameter("@von", SqlDbType.DateTime2) { Value = von.Date });
            cmd.Parameters.Add(new SqlParameter("@bis", SqlDbType.DateTime2) { Value = bisExklusiv.Date });
            await using SqlDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<LagerplatzInventur>(r));
            return list;
        }

        /// <summary>
        /// Takes the year of stichtag, or of gestartet_am when stichtag is null. NULL results are
        /// skipped, and the years are sorted descending in memory because DISTINCT gives no order.
        /// </summary>
        public async Task<List<int>> GetInventurJahreAsync()
        {
            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            var list = new List<int>();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT DISTINCT YEAR(COALESCE(stichtag, gestartet_am))
FROM dbo.[lagerplatz_inventuren]
WHERE firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            await using SqlDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                if (!r.IsDBNull(0)) list.Add(r.GetInt32(0));
            return [.. list.OrderByDescending(j => j)];
        }

        public async Task<List<InventurPosition>> GetInventurPositionenFuerInventurenAsync(IEnumerable<int> inventurIds)
        {
            // A null sequence is treated like an empty one, and duplicate ids are removed so that
            // no positions are read twice.
            var ids = inventurIds?.Distinct().ToList() ?? [];
            var list = new List<InventurPosition>();
            // With no ids the method returns an empty list without opening a connection.
            if (ids.Count == 0) return list;
            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            // Chunks of 1000 bound the size of each IN list; for example, 2500 ids become three
            // queries of 1000, 1000 and 500.
            foreach (int[] chunk in ids.Chunk(1000))
            {
                await using SqlCommand cmd = con.CreateCommand();
                cmd.CommandText = $@"
SELECT * FROM dbo.[{TblInventurPos}]
WHERE firma_id = @firma_id AND inventur_id IN ({InListe(cmd, chunk, "i")})
ORDER BY inventur_id, produkt_id;";
                cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
                await using SqlDataReader r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<InventurPosition>(r));
            }
            // ORDER BY only sorts inside each chunk, so the combined list is sorted again by
            // inventur and product.
            return [.. list.OrderBy(p => p.InventurId).ThenBy(p => p.ProduktId)];
        }

        /// <summary>
        /// Führt einen Zuständigkeits-Aufruf aus und übersetzt fehlende Tabellen oder Spalten in die sprechenden
        /// Exceptions. 208 = Objekt fehlt, 207 = Spalte fehlt.
        /// </summary>
        private static async Task<T> ZustaendigkeitsTabellen<T>(Func<Task<T>> aufruf)
        {
            // The first filter wins when both match: a 208 or 207 whose message IstFehlend
            // recognises becomes the Zuständigkeiten exception. Otherwise a 208 naming an
            // inventur_kampagne object becomes the campaign exception. Every other error passes
            // through unchanged.
            try
            {
                return await aufruf();
            }
            catch (SqlException ex) when ((ex.Number == 208 || ex.Number == 207)
                                          && InventurZustaendigkeitenNichtVerfuegbarException.IstFehlend(ex.Message))
            {
                throw new InventurZustaendigkeitenNichtVerfuegbarException(ex);
            }
            catch (SqlException ex) when (ex.Number == 208 && ex.Message.Contains("inventur_kampagne",
                                              StringComparison.OrdinalIgnoreCase))
            {
                throw new InventurKampagnenNichtVerfuegbarException(ex);
            }
        }

        /// <summary>
        /// Returns the campaign's people in id order, which is creation order for an identity key;
        /// an unknown campaign yields an empty list.
        /// </summary>
        public Task<List<InventurKampagnePerson>> GetInventurKampagnePersonenAsync(int kampagneId) =>
            ZustaendigkeitsTabellen(async () =>
            {
                SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
                var list = new List<InventurKampagnePerson>();
                await using SqlConnection con = _connectionFactory();
                await con.OpenAsync();
                await using SqlCommand cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT id, firma_id, kampagne_id, name, benutzer_id, angelegt_am
FROM dbo.[inventur_kampagne_personen]
WHERE firma_id = @firma_id AND kampagne_id = @kampagne
ORDER BY id;";
                cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
                cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
                await using SqlDataReader r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<InventurKampagnePerson>(r));
                return list;
            });

        public Task<InventurKampagnePerson> InsertInventurKampagnePersonAsync(InventurKampagnePerson person) =>
            ZustaendigkeitsTabellen(async () =>
            {
                // The firma is taken from the context, not from the caller's object.
                if (person == null) throw new ArgumentNullException(nameof(person));
                SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
                person.FirmaId = ctx.firma_id;
                await using SqlConnection con = _connectionFactory();
                await con.OpenAsync();
                await using SqlCommand cmd = con.CreateCommand();
                cmd.CommandText = @"
INSERT INTO dbo.[inventur_kampagne_personen] (firma_id, kampagne_id, name, benutzer_id, angelegt_am)
OUTPUT INSERTED.id
VALUES (@firma_id, @kampagne, @name, @benutzer, @am);";
                cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
                cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = person.KampagneId });
                // A null name is stored as an empty string, and the parameter is sized to 40
                // characters.
                cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 40) { Value = person.Name ?? "" });
                // A missing BenutzerId is sent as DBNull so the column stays NULL.
                cmd.Parameters.Add(new SqlParameter("@benutzer", SqlDbType.UniqueIdentifier)
                    { Value = person.BenutzerId ?? (object)DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@am", SqlDbType.DateTime2)
                    { Value = person.AngelegtAm == default ? DateTime.UtcNow : person.AngelegtAm });
                // OUTPUT INSERTED.id returns the new key as the scalar, which is written into the
                // same object that is returned.
                person.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                return person;
            });

        /// <summary>
        /// Returns true only if a row matched id, firma and campaign together. A person id from
        /// another campaign or firma leaves the data unchanged and returns false.
        /// </summary>
        public Task<bool> UpdateInventurKampagnePersonNameAsync(int kampagneId, int personId, string name) =>
            ZustaendigkeitsTabellen(async () =>
            {
            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.[inventur_kampagne_personen] SET name = @name
WHERE id = @id AND firma_id = @firma_id AND kampagne_id = @kampagne;";
            cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 40) { Value = name ?? "" });
            cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = personId });
            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
            cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
                return await cmd.ExecuteNonQueryAsync() > 0;
            });

        /// <summary>
        /// False covers both an unknown person and a person who still has assigned places. The NOT
        /// EXISTS check looks at places in the whole firma, not just in this campaign.
        /// </summary>
        public Task<bool> DeleteInventurKampagnePersonAsync(int kampagneId, int personId) =>
            ZustaendigkeitsTabellen(async () =>
            {
            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            await using SqlCommand cmd = con.CreateCommand();
            // Nur ungenutzte Personen: hat sie Plätze, muss die Zuordnung erst weg (oder versetzt) werden.
            cmd.CommandText = @"
DELETE FROM dbo.[inventur_kampagne_personen]
WHERE id = @id AND firma_id = @firma_id AND kampagne_id = @kampagne
  AND NOT EXISTS (SELECT 1 FROM dbo.[inventur_kampagne_plaetze] WHERE firma_id = @firma_id AND person_id = @id);";
            cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int) { Value = personId });
            cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
            cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
                return await cmd.ExecuteNonQueryAsync() > 0;
            });

        /// <summary>
        /// Lists every place row of the campaign in lagerort order, including rows whose person_id
        /// is null.
        /// </summary>
        public Task<List<InventurKampagnePlatzZuweisung>> GetInventurKampagneZuweisungenAsync(int kampagneId) =>
            ZustaendigkeitsTabellen(async () =>
            {
                SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
                var list = new List<InventurKampagnePlatzZuweisung>();
                await using SqlConnection con = _connectionFactory();
                await con.OpenAsync();
                await using SqlCommand cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT id, firma_id, kampagne_id, lagerort_id, person_id
FROM dbo.[inventur_kampagne_plaetze]
WHERE firma_id = @firma_id AND kampagne_id = @kampagne
ORDER BY lagerort_id;";
                cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
                cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
                await using SqlDataReader r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<InventurKampagnePlatzZuweisung>(r));
                return list;
            });

        public Task<int> UpdateInventurKampagneZuweisungAsync(int kampagneId, IEnumerable<int> lagerortIds, int? personId) =>
            ZustaendigkeitsTabellen(async () =>
            {
            // A null sequence or one that is empty after removing duplicates returns 0 without
            // opening a connection.
            var ids = lagerortIds?.Distinct().ToList() ?? [];
            if (ids.Count == 0) return 0;
            SqlAutoCommandBuilder.SqlRepoContext ctx = GetCtx();
            int geschrieben = 0;
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            // One transaction covers all chunks, so a failure in a later chunk also undoes the
            // earlier ones.
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync();
            try
            {
                // Die Person muss zur Kampagne gehören (Mandant-FK zeigt nur auf das Firmen-Bein).
                foreach (int[] chunk in ids.Chunk(1000))
                {
                    await using SqlCommand cmd = con.CreateCommand();
                    cmd.Transaction = tx;
                    // Only place rows that already exist for the campaign are updated; ids without
                    // a row are skipped, not inserted. A null @person clears the assignment. A
                    // person outside this campaign makes the EXISTS false, so nothing changes. For
                    // example, three ids of which two have rows, with a valid person, return 2.
                    cmd.CommandText = $@"
UPDATE dbo.[{TblKampagnePlatz}] SET person_id = @person
WHERE firma_id = @firma_id AND kampagne_id = @kampagne AND lagerort_id IN ({InListe(cmd, chunk, "o")})
  AND (@person IS NULL OR EXISTS (SELECT 1 FROM dbo.[{TblKampagnePerson}]
                                   WHERE id = @person AND firma_id = @firma_id AND kampagne_id = @kampagne));";
                    cmd.Parameters.Add(new SqlParameter("@person", SqlDbType.Int)
                        { Value = personId ?? (object)DBNull.Value });
                    cmd.Parameters.Add(new SqlParameter("@firma_id", SqlDbType.Int) { Value = ctx.firma_id });
                    cmd.Parameters.Add(new SqlParameter("@kampagne", SqlDbType.Int) { Value = kampagneId });
                    // Sums the affected rows of all chunks; the total is returned only after the
                    // commit succeeds.
                    geschrieben += await cmd.ExecuteNonQueryAsync();
                }
                await tx.CommitAsync();
            }
            catch
            {
                try { await tx.RollbackAsync(); } catch { /* ignore */ }
                throw;
            }
                return geschrieben;
            });
    }
}
