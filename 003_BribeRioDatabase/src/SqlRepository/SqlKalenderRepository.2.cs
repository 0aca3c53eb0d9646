/*
 * Stores and reads calendar appointments, categories, per-user calendar settings and appointment
 * participants in SQL Server, scoping every query by the company id that the firma provider
 * returns. Each public method opens its own connection from the factory and disposes it before
 * returning. Reads use hand-written SELECTs whose rows go through SqlModelMapper.Map. Inserts and
 * updates ask the shared command builder for a plan, let the plan fill the parameters from the
 * entity and a SqlRepoContext, and for inserts copy the scalar result back into the entity's Id.
 * SetTeilnehmerAsync combines the participant read, remove and add methods into one sync step.
 */
using System.Text;
using BribeRio.Database;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kalender;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlRepository
{
    public class SqlKalenderRepository : IKalenderRepository
    {
        /// <summary>
        /// Called once per public method; the resulting connection is opened inside that method and
        /// disposed by await using when it ends.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Invoked again for every query rather than cached, so each command uses the company id
        /// current at call time.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Read only through GetCtx; the other writes build their context from the entity's own
        /// User_Id instead.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// One builder instance is shared by every insert and update plan this repository builds.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        public SqlKalenderRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Pairs the current company id with the current user id for insert plans. A null or
        /// Guid.Empty user makes it throw before any connection is opened; only AddTerminAsync and
        /// AddKategorieAsync depend on it.
        /// </summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            int firmaId = _firmaIdProvider();
            Guid? userId = _userIdProvider();
            if (userId == null || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firmaId, userId.Value);
        }

        // ---------------------------------------------------------------- Termine

        public async Task<List<KalenderTermin>> GetTermineByRangeAsync(DateTime von, DateTime bis)
        {
            // Overlap test: a row matches when it starts before bis and ends at or after von. For
            // von 10:00 and bis 11:00, a 9:00–10:00 appointment is included, but an 11:00–12:00
            // one is not. Soft-deleted rows are left out, and results come ordered by start time.
            var result = new List<KalenderTermin>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.Kalender_Termine
WHERE firma_id = @firma_id AND geloescht = 0
  AND start_zeit < @bis AND ende_zeit >= @von
ORDER BY start_zeit;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@von", von);
            cmd.Parameters.AddWithValue("@bis", bis);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Add(SqlModelMapper.Map<KalenderTermin>(r));
            return result;
        }

        /// <summary>
        /// Unlike the range query this does not filter on geloescht, so a soft-deleted appointment
        /// is still returned. It returns null when no row with this id exists in the current
        /// company.
        /// </summary>
        public async Task<KalenderTermin?> GetTerminByIdAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT TOP 1 * FROM dbo.Kalender_Termine WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<KalenderTermin>(r) : null;
        }

        public async Task<KalenderTermin> AddTerminAsync(KalenderTermin termin)
        {
            // GetCtx runs first, so the call throws when no current user is set, even if the
            // appointment already carries an owner.
            var ctx = GetCtx();
            // An owner already set on the appointment is kept; only an empty User_Id falls back to
            // the current user.
            Guid userId = termin.User_Id != Guid.Empty ? termin.User_Id : ctx.UserId;
            var repoCtx = new SqlAutoCommandBuilder.SqlRepoContext(ctx.firma_id, userId);
            termin.Firma_Id = repoCtx.firma_id;
            termin.User_Id = userId;
            // Both timestamps use the local clock through separate DateTime.Now calls, so they can
            // differ by a few ticks.
            termin.ErstelltAm = DateTime.Now;
            termin.GeaendertAm = DateTime.Now;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // The connection is opened before the plan is built because the builder is handed that
            // connection.
            var plan = await _builder.BuildInsertAsync<KalenderTermin>(con, "Kalender_Termine");
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, termin, repoCtx);
            object? idObj = await cmd.ExecuteScalarAsync();
            // The scalar the insert plan returns becomes the new key and is written back into the
            // same object the caller passed in.
            termin.Id = Convert.ToInt32(idObj);
            return termin;
        }

        public async Task<KalenderTermin> UpdateTerminAsync(KalenderTermin termin)
        {
            // The context user comes from the appointment itself, not from the current user, so an
            // update cannot change the owner to whoever is editing. It also means updates work
            // without a current user.
            if (termin.User_Id == Guid.Empty)
                throw new InvalidOperationException("KalenderTermin.User_Id fehlt — Update wuerde den Besitzer ueberschreiben.");
            var ctx = new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), termin.User_Id);
            termin.GeaendertAm = DateTime.Now;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // The builder gets id and firma_id as the key column names, and FillParams gets
            // termin.Id as the key value.
            var plan = await _builder.BuildUpdateAsync<KalenderTermin>(con, "Kalender_Termine", "id", "firma_id");
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, termin, ctx, termin.Id);
            await cmd.ExecuteNonQueryAsync();
            return termin;
        }

        public async Task SoftDeleteTerminAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // Marks the row as deleted instead of removing it. The change time comes from the
            // server clock via GETDATE, while other writes use the application's DateTime.Now.
            cmd.CommandText = @"
UPDATE dbo.Kalender_Termine SET geloescht = 1, geaendert_am = GETDATE()
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        // --------------------------------------------------------------- Kategorien

        public async Task<List<KalenderKategorie>> GetKategorienAsync()
        {
            // Only active categories are returned, sorted by sortierung and then by name.
            var result = new List<KalenderKategorie>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.Kalender_Kategorien
WHERE firma_id = @firma_id AND aktiv = 1
ORDER BY sortierung, name;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Add(SqlModelMapper.Map<KalenderKategorie>(r));
            return result;
        }

        public async Task<KalenderKategorie> AddKategorieAsync(KalenderKategorie kategorie)
        {
            // Requires a current user, although only the company id is copied onto the category;
            // the whole context still goes to FillParams.
            var ctx = GetCtx();
            kategorie.Firma_Id = ctx.firma_id;
            kategorie.ErstelltAm = DateTime.Now;
            kategorie.GeaendertAm = DateTime.Now;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<KalenderKategorie>(con, "Kalender_Kategorien");
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, kategorie, ctx);
            object? id = await cmd.ExecuteScalarAsync();
            kategorie.Id = Convert.ToInt32(id);
            return kategorie;
        }

        // --------------------------------------------------------------- Einstellung

        public async Task<KalenderBenutzerEinstellung?> GetEinstellungAsync(Guid userId)
        {
            // The user is given explicitly rather than taken from the provider. Null means that
            // user has no settings row in the current company.
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.Kalender_Benutzer_Einstellungen
WHERE firma_id = @firma_id AND user_id = @user_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@user_id", userId);
            await using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<KalenderBenutzerEinstellung>(r) : null;
        }

        public async Task<KalenderBenutzerEinstellung> SaveEinstellungAsync(KalenderBenutzerEinstellung einstellung)
        {
            // As with updates to appointments, the context user is the settings' owner, so saving
            // never reassigns the row to the current user.
            if (einstellung.User_Id == Guid.Empty)
                throw new InvalidOperationException("KalenderBenutzerEinstellung.User_Id fehlt.");
            var ctx = new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), einstellung.User_Id);
            einstellung.GeaendertAm = DateTime.Now;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // An Id of 0 means insert, anything else means update. For example, a first save with
            // Id 0 inserts and fills in the new Id, and a second save with that Id updates the
            // same row.
            if (einstellung.Id == 0)
            {
                // Firma_Id and ErstelltAm are stamped only on insert; an update sends whatever the
                // object already holds.
                einstellung.Firma_Id = ctx.firma_id;
                einstellung.ErstelltAm = DateTime.Now;
                var plan = await _builder.BuildInsertAsync<KalenderBenutzerEinstellung>(con, "Kalender_Benutzer_Einstellungen");
                await using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, einstellung, ctx);
                object? id = await cmd.ExecuteScalarAsync();
                einstellung.Id = Convert.ToInt32(id);
            }
            else
            {
                var plan = await _builder.BuildUpdateAsync<KalenderBenutzerEinstellung>(con, "Kalender_Benutzer_Einstellungen", "id", "firma_id");
                await using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, einstellung, ctx, einstellung.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            return einstellung;
        }

        // ------------------------------------------------------------- Teilnehmer

        public async Task<List<KalenderTerminTeilnehmer>> GetTeilnehmerAsync(int terminId)
        {
            // Returns every participant row of one appointment within the current company, with no
            // particular order.
            var result = new List<KalenderTerminTeilnehmer>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT * FROM dbo.Kalender_Termin_Teilnehmer
WHERE firma_id = @firma_id AND termin_id = @termin_id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@termin_id", terminId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Add(SqlModelMapper.Map<KalenderTerminTeilnehmer>(r));
            return result;
        }

        /// <summary>
        /// Laedt Teilnehmer fuer mehrere Termine in EINEM Query (vermeidet N+1-Pattern,
        /// relevant fuer Monats-/Wochen-View mit vielen Terminen). Liefert ALLE Zeilen
        /// zu den angegebenen termin_ids — Caller gruppiert per TerminId.
        /// </summary>
        public async Task<List<KalenderTerminTeilnehmer>> GetTeilnehmerFuerTermineAsync(List<int> terminIds)
        {
            // A null or empty list returns an empty result without opening a connection, which
            // also avoids producing an invalid empty IN clause.
            if (terminIds == null || terminIds.Count == 0)
                return new List<KalenderTerminTeilnehmer>();

            var result = new List<KalenderTerminTeilnehmer>();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();

            // SQL Server hat Limit von 2100 Parametern per Query — bei Bedarf
            // wuerde hier chunking noetig. Fuer typische Kalender-Views (~50 Termine)
            // unkritisch.
            var placeholders = new StringBuilder();
            // Builds one numbered parameter per id. For ids [5, 7, 9] the text becomes
            // @id0,@id1,@id2 and each value is bound separately, so no id is written into the SQL
            // string.
            for (int i = 0; i < terminIds.Count; i++)
            {
                if (i > 0) placeholders.Append(',');
                string p = $"@id{i}";
                placeholders.Append(p);
                cmd.Parameters.AddWithValue(p, terminIds[i]);
            }
            cmd.CommandText = $@"
SELECT * FROM dbo.Kalender_Termin_Teilnehmer
WHERE firma_id = @firma_id AND termin_id IN ({placeholders});";
            // The company filter is added after the id loop; since parameters are bound by name,
            // this order does not matter.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                result.Add(SqlModelMapper.Map<KalenderTerminTeilnehmer>(r));
            return result;
        }

        public async Task<KalenderTerminTeilnehmer> AddTeilnehmerAsync(KalenderTerminTeilnehmer teilnehmer)
        {
            // The participant's own user becomes the context user, so one user can invite others.
            // TerminId and Status are whatever the caller set.
            if (teilnehmer.User_Id == Guid.Empty)
                throw new InvalidOperationException("Teilnehmer.User_Id fehlt.");
            var ctx = new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), teilnehmer.User_Id);
            teilnehmer.Firma_Id = ctx.firma_id;
            teilnehmer.ErstelltAm = DateTime.Now;

            await using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<KalenderTerminTeilnehmer>(con, "Kalender_Termin_Teilnehmer");
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, teilnehmer, ctx);
            object? id = await cmd.ExecuteScalarAsync();
            teilnehmer.Id = Convert.ToInt32(id);
            return teilnehmer;
        }

        /// <summary>
        /// Deletes the row for good, by participant row id rather than by user id; rows of other
        /// companies are not touched.
        /// </summary>
        public async Task RemoveTeilnehmerAsync(int id)
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.Kalender_Termin_Teilnehmer
WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task SetTeilnehmerAsync(int terminId, IReadOnlyList<Guid> userIds)
        {
            // Reads the current participants first. If two existing rows share a User_Id,
            // ToDictionary throws before anything is changed.
            var existing = await GetTeilnehmerAsync(terminId);
            var existingByUser = existing.ToDictionary(t => t.User_Id);

            // Each remove and add below opens its own connection with no shared transaction, so a
            // failure partway through leaves the earlier changes in place. Example: existing users
            // {A, B} and input [B, C, C] remove A, keep B and add C once.
            var toRemove = existing.Where(t => !userIds.Contains(t.User_Id)).ToList();
            foreach (var r in toRemove)
                await RemoveTeilnehmerAsync(r.Id);

            // Duplicates in userIds are collapsed first, because existingByUser is not updated
            // after an insert and would otherwise let the same user be added twice.
            foreach (var userId in userIds.Distinct())
            {
                // Users who are already participants keep their row and status untouched.
                if (existingByUser.ContainsKey(userId)) continue;
                // New participants always start with status Eingeladen, whatever status the kept
                // participants have.
                await AddTeilnehmerAsync(new KalenderTerminTeilnehmer
                {
                    TerminId    = terminId,
                    User_Id     = userId,
                    Status      = TeilnehmerStatus.Eingeladen,
                });
            }
        }
    }
}
