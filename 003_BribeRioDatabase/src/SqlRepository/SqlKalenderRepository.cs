/*
 * Stores and reads calendar data in SQL Server: appointments, categories, per-user settings,
 * participants, series and in-app reminders. Each method takes a fresh connection from the
 * factory, opens it and disposes it before returning. Every hand-written statement filters by the
 * firm id read from the provider at call time. Reads turn rows into models with SqlModelMapper.
 * Inserts and updates ask SqlAutoCommandBuilder for a plan on the open connection, then fill it
 * from the model plus an SqlRepoContext that pairs the firm with the owning user.
 * SetTeilnehmerAsync is built from the read, remove and add methods here rather than its own SQL.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kalender;

namespace BribeRio.Database.SqlRepository;

public class SqlKalenderRepository : IKalenderRepository
{
    /// <summary>
    /// Invoked once per method call; the connection it returns is owned and disposed by that method
    /// through using.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Read anew on every call, so a change in the provider's result takes effect on the next query
    /// without rebuilding the repository.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    /// <summary>
    /// Consulted only by GetCtx; methods that build their context from a model's User_Id never
    /// touch it.
    /// </summary>
    private readonly Func<Guid?> _userIdProvider;
    /// <summary>
    /// One builder shared by all methods; its Build calls receive the already opened connection, so
    /// they must come after OpenAsync.
    /// </summary>
    private readonly SqlAutoCommandBuilder _builder = new();

    public SqlKalenderRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        // All three delegates are required; a null one fails at construction rather than at the
        // first query.
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <summary>
    /// Pairs the current firm with the current user, throwing when the user provider yields null or
    /// Guid.Empty; AddTerminAsync, AddKategorieAsync, AddSerieAsync and UpdateSerieAsync therefore
    /// fail without a current user.
    /// </summary>
    private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
    {
        var firma = _firmaIdProvider();
        var userId = _userIdProvider();
        if (userId == null || userId == Guid.Empty)
            throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
        return new SqlAutoCommandBuilder.SqlRepoContext(firma, userId.Value);
    }
    
    #region Termine
    
    /// <summary>
    /// Returns every non-deleted appointment that overlaps the half-open range, sorted by start.
    /// With von 10:00 and bis 12:00, a 09:00–10:00 appointment is included because ende_zeit &gt;=
    /// von holds at 10:00, while one starting exactly at 12:00 is excluded because start_zeit &lt;
    /// bis fails.
    /// </summary>
    public async Task<List<KalenderTermin>> GetTermineByRangeAsync(DateTime von, DateTime bis)
    {
        var result = new List<KalenderTermin>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT * FROM dbo.Kalender_Termine
WHERE firma_id = @firma_id AND geloescht = 0
  AND start_zeit < @bis AND ende_zeit >= @von
ORDER BY start_zeit;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@von", von);
        cmd.Parameters.AddWithValue("@bis", bis);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            result.Add(SqlModelMapper.Map<KalenderTermin>(r));
        return result;
    }
    
    /// <summary>
    /// Unlike the range query this has no geloescht filter, so a soft-deleted appointment is still
    /// returned by id; an id from another firm yields null.
    /// </summary>
    public async Task<KalenderTermin?> GetTerminByIdAsync(int id)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT TOP 1 * FROM dbo.Kalender_Termine WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? SqlModelMapper.Map<KalenderTermin>(r) : null;
    }

    /// <summary><c>termin.User_Id</c> wird vom Aufrufer gesetzt.
    /// Leerwert faellt auf den User im SqlRepoContext zurueck.</summary>
    public async Task<KalenderTermin> AddTerminAsync(KalenderTermin termin)
    {
        // GetCtx runs even when the appointment names its own owner, so a current user must still
        // exist.
        var ctx0 = GetCtx();
        // An empty User_Id on the model falls back to the current user; any other value is kept as
        // the owner.
        var ownerId = termin.User_Id != Guid.Empty ? termin.User_Id : ctx0.UserId;
        // The context handed to FillParams carries the resolved owner, not necessarily the current
        // user.
        var ctx = new SqlAutoCommandBuilder.SqlRepoContext(ctx0.firma_id, ownerId);

        termin.Firma_Id = ctx.firma_id;
        termin.User_Id = ownerId;
        // Both timestamps use local time from the application, while SoftDeleteTerminAsync stamps
        // geaendert_am with the server's GETDATE().
        termin.ErstelltAm = DateTime.Now;
        termin.GeaendertAm = DateTime.Now;

        using var con = _connectionFactory();
        await con.OpenAsync();
        var plan = await _builder.BuildInsertAsync<KalenderTermin>(con, "Kalender_Termine");
        using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, termin, ctx);
        // ExecuteScalarAsync yields the first column of the first row the insert plan's SQL
        // returns; Convert.ToInt32 turns a null result into 0 and throws on DBNull.
        var newId = await cmd.ExecuteScalarAsync();
        termin.Id = Convert.ToInt32(newId);
        return termin;
    }
    
    /// <summary><c>termin.User_Id</c> bleibt unveraendert.</summary>
    public async Task<KalenderTermin> UpdateTerminAsync(KalenderTermin termin)
    {
        // Refuses an update with an empty owner, so the stored owner is never replaced by
        // Guid.Empty.
        if (termin.User_Id == Guid.Empty)
            throw new InvalidOperationException(
                "KalenderTermin.User_Id fehlt — Update wuerde den Besitzer ueberschreiben.");
        // The context comes from the appointment's own owner, so no current user is needed here.
        var ctx = new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), termin.User_Id);
        termin.GeaendertAm = DateTime.Now;
        using var con = _connectionFactory();
        await con.OpenAsync();
        // The builder is given the id and firma_id columns, and FillParams receives termin.Id as
        // the extra argument.
        var plan = await _builder.BuildUpdateAsync<KalenderTermin>(
            con, "Kalender_Termine", "id", "firma_id");
        using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, termin, ctx, termin.Id);
        await cmd.ExecuteNonQueryAsync();
        return termin;
    }
    
    /// <summary>
    /// Only flags the row and stamps the server time; an id belonging to another firm matches no
    /// row and the call completes without error.
    /// </summary>
    public async Task SoftDeleteTerminAsync(int id)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
UPDATE dbo.Kalender_Termine SET geloescht = 1, geaendert_am = GETDATE()
WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        await cmd.ExecuteNonQueryAsync();
    }
    
    #endregion

    #region Kategorie
    
    /// <summary>
    /// Only active categories of the firm, ordered by sortierung and then by name for equal sort
    /// values.
    /// </summary>
    public async Task<List<KalenderKategorie>> GetKategorienAsync()
    {
        var result = new List<KalenderKategorie>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT * FROM dbo.Kalender_Kategorien
WHERE firma_id = @firma_id AND aktiv = 1
ORDER BY sortierung, name;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            result.Add(SqlModelMapper.Map<KalenderKategorie>(r));
        return result;
    }
    
    /// <summary>
    /// Requires a current user via GetCtx; the firm is overwritten with the current one.
    /// </summary>
    public async Task<KalenderKategorie> AddKategorieAsync(KalenderKategorie kategorie)
    {
        var ctx = GetCtx();
        kategorie.Firma_Id = ctx.firma_id;
        kategorie.ErstelltAm = DateTime.Now;
        kategorie.GeaendertAm = DateTime.Now;
        using var con = _connectionFactory();
        await con.OpenAsync();
        var plan = await _builder.BuildInsertAsync<KalenderKategorie>(con, "Kalender_Kategorien");
        using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, kategorie, ctx);
        var newId = await cmd.ExecuteScalarAsync();
        kategorie.Id = Convert.ToInt32(newId);
        return kategorie;
    }
    
    #endregion

    #region Einstellung
    
    /// <summary>
    /// Returns null when the user has no stored settings for this firm.
    /// </summary>
    public async Task<KalenderBenutzerEinstellung?> GetEinstellungAsync(Guid userId)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.Kalender_Benutzer_Einstellungen
WHERE firma_id = @firma_id AND user_id = @user_id;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@user_id", userId);
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? SqlModelMapper.Map<KalenderBenutzerEinstellung>(r) : null;
    }
    
    /// <summary><c>einstellung.User_Id</c> wird vom Aufrufer gesetzt.</summary>
    public async Task<KalenderBenutzerEinstellung> SaveEinstellungAsync(KalenderBenutzerEinstellung einstellung)
    {
        // The user on the model decides whose settings these are; an empty one is rejected before
        // any connection is opened.
        if (einstellung.User_Id == Guid.Empty)
            throw new InvalidOperationException("KalenderBenutzerEinstellung.User_Id fehlt.");
        var ctx = new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), einstellung.User_Id);
        einstellung.GeaendertAm = DateTime.Now;
        using var con = _connectionFactory();
        await con.OpenAsync();
        // Id 0 marks a new record and takes the insert path; any other id is updated in place. A
        // setting loaded by GetEinstellungAsync keeps its id and is updated, while a freshly
        // created one is inserted and gets its new id written back.
        if (einstellung.Id == 0)
        {
            // Firm and creation time are set only on the insert path; an update keeps whatever
            // Firma_Id the model carries.
            einstellung.Firma_Id = ctx.firma_id;
            einstellung.ErstelltAm = DateTime.Now;
            var insPlan = await _builder.BuildInsertAsync<KalenderBenutzerEinstellung>(
                con, "Kalender_Benutzer_Einstellungen");
            using var ins = con.CreateCommand();
            ins.CommandText = insPlan.Sql;
            insPlan.FillParams(ins, einstellung, ctx);
            var newId = await ins.ExecuteScalarAsync();
            einstellung.Id = Convert.ToInt32(newId);
        }
        else
        {
            var updPlan = await _builder.BuildUpdateAsync<KalenderBenutzerEinstellung>(
                con, "Kalender_Benutzer_Einstellungen", "id", "firma_id");
            using var upd = con.CreateCommand();
            upd.CommandText = updPlan.Sql;
            updPlan.FillParams(upd, einstellung, ctx, einstellung.Id);
            await upd.ExecuteNonQueryAsync();
        }
        return einstellung;
    }
    
    #endregion
    
    #region Teilnehmer
    
    public async Task<List<KalenderTerminTeilnehmer>> GetTeilnehmerAsync(int terminId)
    {
        var result = new List<KalenderTerminTeilnehmer>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT * FROM dbo.Kalender_Termin_Teilnehmer
WHERE firma_id = @firma_id AND termin_id = @termin_id;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@termin_id", terminId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            result.Add(SqlModelMapper.Map<KalenderTerminTeilnehmer>(r));
        return result;
    }
    
    /// <summary>
    /// An empty or null list returns an empty result before a connection is opened, which also
    /// avoids building an empty IN ().
    /// </summary>
    public async Task<List<KalenderTerminTeilnehmer>> GetTeilnehmerFuerTermineAsync(List<int> terminIds)
    {
        var result = new List<KalenderTerminTeilnehmer>();
        if (terminIds == null || terminIds.Count == 0)
            return result;

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();

        // IN-Liste als benannte Parameter (@id0, @id1, …) — kein SQL-Injection-Risiko.
        var paramNames = new System.Text.StringBuilder();
        // For ids [5, 9] this builds the text "@id0,@id1" and binds @id0 = 5 and @id1 = 9. SQL
        // Server accepts at most 2100 parameters per request, and @firma_id takes one of them.
        for (var i = 0; i < terminIds.Count; i++)
        {
            if (i > 0) paramNames.Append(',');
            var paramName = $"@id{i}";
            paramNames.Append(paramName);
            cmd.Parameters.AddWithValue(paramName, terminIds[i]);
        }

        // The text is assembled only from generated parameter names; the id values themselves
        // travel as parameters.
        cmd.CommandText = $@"
SELECT * FROM dbo.Kalender_Termin_Teilnehmer
WHERE firma_id = @firma_id AND termin_id IN ({paramNames});";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            result.Add(SqlModelMapper.Map<KalenderTerminTeilnehmer>(r));
        return result;
    }
    
    public async Task<KalenderTerminTeilnehmer> AddTeilnehmerAsync(KalenderTerminTeilnehmer teilnehmer)
    {
        // A participant must name a user; that user also becomes the context user for the insert.
        if (teilnehmer.User_Id == Guid.Empty)
            throw new InvalidOperationException("Teilnehmer.User_Id fehlt.");
        var ctx = new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), teilnehmer.User_Id);
        teilnehmer.Firma_Id = ctx.firma_id;
        teilnehmer.ErstelltAm = DateTime.Now;
        using var con = _connectionFactory();
        await con.OpenAsync();
        var plan = await _builder.BuildInsertAsync<KalenderTerminTeilnehmer>(
            con, "Kalender_Termin_Teilnehmer");
        using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, teilnehmer, ctx);
        var newId = await cmd.ExecuteScalarAsync();
        teilnehmer.Id = Convert.ToInt32(newId);
        return teilnehmer;
    }
    
    /// <summary>
    /// Deletes the row outright, unlike appointments, which are only flagged; another firm's id
    /// matches nothing.
    /// </summary>
    public async Task RemoveTeilnehmerAsync(int id)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
DELETE FROM dbo.Kalender_Termin_Teilnehmer
WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Synchronisiert die Teilnehmerliste eines Termins auf exakt die uebergebenen
    /// Benutzer-Ids: fehlende werden angelegt, nicht mehr gewuenschte entfernt
    /// (bestehende Zusagen bleiben bei gleichbleibender Benutzer-Id erhalten).
    /// </summary>
    public async Task SetTeilnehmerAsync(int terminId, IReadOnlyList<Guid> userIds)
    {
        // ToDictionary throws when two existing participant rows share the same User_Id.
        var existing = await GetTeilnehmerAsync(terminId);
        var existingByUser = existing.ToDictionary(t => t.User_Id);

        // Every existing participant whose user is absent from userIds is deleted, so an empty
        // list removes all participants.
        var entfernen = existing.Where(t => !userIds.Contains(t.User_Id)).ToList();
        foreach (var t in entfernen)
            await RemoveTeilnehmerAsync(t.Id);

        // Distinct keeps a repeated id from being inserted twice. Existing users A and B with
        // input [B, C, C] remove A, leave B and its status untouched, and add C once as
        // Eingeladen.
        foreach (var userId in userIds.Distinct())
        {
            // The lookup uses the state read before removals, which is fine because removed users
            // are never in userIds.
            if (existingByUser.ContainsKey(userId)) continue;
            await AddTeilnehmerAsync(new KalenderTerminTeilnehmer
            {
                TerminId = terminId,
                User_Id = userId,
                Status = TeilnehmerStatus.Eingeladen
            });
        }
    }
    
    #endregion

    #region Serie
    
    /// <summary>
    /// Returns all series of the firm with no deletion or activity filter and no ordering.
    /// </summary>
    public async Task<List<KalenderSerie>> GetSerienAsync()
    {
        var result = new List<KalenderSerie>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT * FROM dbo.Kalender_Serien WHERE firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            result.Add(SqlModelMapper.Map<KalenderSerie>(r));
        return result;
    }
    
    /// <summary>
    /// Returns every appointment that belongs to some series, including soft-deleted ones since
    /// geloescht is not checked, ordered by id.
    /// </summary>
    public async Task<List<KalenderTermin>> GetSerienTermineAsync()
    {
        var result = new List<KalenderTermin>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT * FROM dbo.Kalender_Termine
WHERE firma_id = @firma_id AND serie_id IS NOT NULL
ORDER BY id;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            result.Add(SqlModelMapper.Map<KalenderTermin>(r));
        return result;
    }

    /// <summary>
    /// Requires a current user; only ErstelltAm is stamped, no change time.
    /// </summary>
    public async Task<KalenderSerie> AddSerieAsync(KalenderSerie serie)
    {
        var ctx = GetCtx();
        serie.Firma_Id = ctx.firma_id;
        serie.ErstelltAm = DateTime.Now;
        using var con = _connectionFactory();
        await con.OpenAsync();
        var plan = await _builder.BuildInsertAsync<KalenderSerie>(con, "Kalender_Serien");
        using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, serie, ctx);
        serie.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        return serie;
    }

    /// <summary>
    /// Requires a current user, who becomes the context user, and forces Firma_Id to the current
    /// firm before the update; serie.Id is passed to FillParams.
    /// </summary>
    public async Task<KalenderSerie> UpdateSerieAsync(KalenderSerie serie)
    {
        var ctx = GetCtx();
        serie.Firma_Id = ctx.firma_id;
        using var con = _connectionFactory();
        await con.OpenAsync();
        var plan = await _builder.BuildUpdateAsync<KalenderSerie>(
            con, "Kalender_Serien", "id", "firma_id");
        using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, serie, ctx, serie.Id);
        await cmd.ExecuteNonQueryAsync();
        return serie;
    }

    #endregion

    #region Erinnerung

    /// <summary>Alle In-App-Erinnerungen des Benutzers (methode 0).</summary>
    public async Task<List<KalenderErinnerung>> GetErinnerungenAsync(Guid userId)
    {
        // Filters on methode = 0, so reminders with any other method value are never returned
        // here.
        var result = new List<KalenderErinnerung>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT * FROM dbo.Kalender_Erinnerungen
WHERE firma_id = @firma_id AND user_id = @user_id AND methode = 0;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@user_id", userId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            result.Add(SqlModelMapper.Map<KalenderErinnerung>(r));
        return result;
    }

    /// <summary>
    /// With several matching rows, ORDER BY id makes TOP 1 return the one with the lowest id.
    /// </summary>
    public async Task<KalenderErinnerung?> GetErinnerungAsync(int terminId, Guid userId)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
SELECT TOP 1 * FROM dbo.Kalender_Erinnerungen
WHERE firma_id = @firma_id AND termin_id = @termin_id AND user_id = @user_id AND methode = 0
ORDER BY id;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@termin_id", terminId);
        cmd.Parameters.AddWithValue("@user_id", userId);
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? SqlModelMapper.Map<KalenderErinnerung>(r) : null;
    }

    /// <summary>Setzt (oder entfernt) die In-App-Erinnerung eines Benutzers zu einem Termin,
    /// upsert: aendert sich die Vorlaufzeit, gilt
    /// der Termin erneut als "noch nicht erinnert"; Snooze wird zurueckgesetzt.</summary>
    public async Task SetErinnerungAsync(int terminId, Guid userId, int? minutenVorher)
    {
        // Rejects an empty user before opening a connection.
        if (userId == Guid.Empty)
            throw new InvalidOperationException("Erinnerung ohne Benutzer.");
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // These three parameters are shared by both the delete and the upsert statements below.
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@termin_id", terminId);
        cmd.Parameters.AddWithValue("@user_id", userId);
        // A null lead time means no reminder: the user's in-app reminders for this appointment are
        // deleted and nothing is inserted.
        if (minutenVorher == null)
        {
            cmd.CommandText = @"
DELETE FROM dbo.Kalender_Erinnerungen
WHERE firma_id = @firma_id AND termin_id = @termin_id AND user_id = @user_id AND methode = 0;";
            await cmd.ExecuteNonQueryAsync();
            return;
        }
        cmd.Parameters.AddWithValue("@minuten", minutenVorher.Value);
        // One batch first tries an UPDATE and inserts only when it touched no row, per @@ROWCOUNT.
        // A stored ausgeloest_am survives only when the minutes are unchanged: stored 15 with new
        // 15 keeps it, new 30 clears it so the reminder can fire again. snooze_bis is always
        // cleared. The INSERT sets neither ausgeloest_am nor snooze_bis.
        cmd.CommandText = @"
UPDATE dbo.Kalender_Erinnerungen
SET ausgeloest_am = CASE WHEN minuten_vorher = @minuten THEN ausgeloest_am ELSE NULL END,
    minuten_vorher = @minuten, snooze_bis = NULL
WHERE firma_id = @firma_id AND termin_id = @termin_id AND user_id = @user_id AND methode = 0;
IF @@ROWCOUNT = 0
    INSERT INTO dbo.Kalender_Erinnerungen (firma_id, termin_id, user_id, minuten_vorher, methode, erstellt_am)
    VALUES (@firma_id, @termin_id, @user_id, @minuten, 0, GETDATE());";
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Markiert die Erinnerung als gemeldet (Beginn der zum Aufruf gehoerenden Termin-Instanz).</summary>
    public async Task ErinnerungGemeldetAsync(int erinnerungId, DateTime terminBeginn)
    {
        // Addressed by reminder id within the current firm only, with no user check; the stored
        // trigger time is the occurrence's start passed in, not the current time.
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"
UPDATE dbo.Kalender_Erinnerungen SET ausgeloest_am = @beginn, snooze_bis = NULL
WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@beginn", terminBeginn);
        cmd.Parameters.AddWithValue("@id", erinnerungId);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        await cmd.ExecuteNonQueryAsync();
    }
    
    #endregion
}
