/*
 * Reads and writes per-employee HR data in SQL Server: compensation components, cost entries,
 * notes and a compensation audit log. It also derives monthly and yearly cost figures from that
 * data. Every query is limited to the firm id the provider returns at call time. Every insert and
 * update also needs a non-empty user id from GetCtx, and that context goes into the parameters of
 * the plans built by SqlAutoCommandBuilder. Each method opens and disposes its own connection, so
 * calls share no connection or transaction. The statistics methods call
 * GetMonatlichePersonalkostenAsync once per employee and month and add cost-entry sums and
 * time-balance figures to the result.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.HrAuswertung;
using System.Data;
using System.Data.Common;
using static BribeRio.Database.SqlAutoCommandBuilder;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Uses hand-written SQL for reads and soft deletes and generated statements for inserts and
/// updates. An instance holds only the providers and a builder, never cached data.
/// </summary>
public class SqlMitarbeiterAuswertungRepository : IMitarbeiterAuswertungRepository
{
    /// <summary>
    /// Called once per method for a new connection, which the method disposes with using. Opening a
    /// connection that is already open throws, so the factory has to return a fresh one each time.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Read again on every access of FirmaId and in GetCtx, so a call works on whatever firm the
    /// provider returns at that moment.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    /// <summary>
    /// Only the write paths read it, through GetCtx. Reads and deletes work without a user.
    /// </summary>
    private readonly Func<Guid?> _userIdProvider;
    /// <summary>
    /// One builder serves all tables. Each insert or update asks it for a plan by model type and
    /// table name and passes it the connection that is already open.
    /// </summary>
    private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

    public SqlMitarbeiterAuswertungRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        // The three null checks make a missing dependency fail at construction instead of at the
        // first query.
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <summary>
    /// Not cached; each use calls the provider anew.
    /// </summary>
    private int FirmaId => _firmaIdProvider();

    /// <summary>
    /// Returns the firm and user for the command plans. A null user id and Guid.Empty both count as
    /// no user and throw InvalidOperationException. The Add and Update methods call this first, so
    /// a missing user stops them before the model is changed or a connection is opened.
    /// </summary>
    private SqlRepoContext GetCtx()
    {
        var firmaId = _firmaIdProvider();
        var userId = _userIdProvider();
        if (!userId.HasValue || userId.Value == Guid.Empty)
            throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
        return new SqlRepoContext(firmaId, userId.Value);
    }

    // ==== VERGÜTUNG ========================================================

    public async Task<List<MitarbeiterVerguetung>> GetVerguetungenAsync(int mitarbeiterId)
    {
        // Returns all components of the employee, active and deactivated, with the newest
        // gueltig_ab first. DeleteVerguetungAsync only clears ist_aktiv, so deactivated rows still
        // appear here. An unknown employee, or one from another firm, gives an empty list.
        var list = new List<MitarbeiterVerguetung>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT * FROM dbo.HR_MitarbeiterVerguetung
                                WHERE firma_id = @firma_id AND mitarbeiter_id = @mid
                                ORDER BY gueltig_ab DESC;";
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(SqlModelMapper.Map<MitarbeiterVerguetung>(r));
        return list;
    }

    /// <summary>
    /// Returns the components in effect on stichtag: active, started on or before it, and either
    /// open-ended or ending on or after it, with both bounds inclusive. For example, gueltig_ab
    /// 2024-01-01 with gueltig_bis 2024-06-30 matches stichtag 2024-06-30 but not 2024-07-01.
    /// Results are sorted by typ, not by date.
    /// </summary>
    public async Task<List<MitarbeiterVerguetung>> GetAktiveVerguetungenAsync(int mitarbeiterId, DateTime stichtag)
    {
        var list = new List<MitarbeiterVerguetung>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT * FROM dbo.HR_MitarbeiterVerguetung
                                WHERE firma_id = @firma_id
                                  AND mitarbeiter_id = @mid
                                  AND ist_aktiv = 1
                                  AND gueltig_ab <= @stichtag
                                  AND (gueltig_bis IS NULL OR gueltig_bis >= @stichtag)
                                ORDER BY typ;";
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
        cmd.Parameters.AddWithValue("@stichtag", stichtag);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(SqlModelMapper.Map<MitarbeiterVerguetung>(r));
        return list;
    }

    /// <summary>
    /// Sets the firm id and both timestamps on the object passed in, overwriting any Firma_Id it
    /// had with the context firm. The same instance is then returned with its new Id.
    /// </summary>
    public async Task<MitarbeiterVerguetung> AddVerguetungAsync(MitarbeiterVerguetung v)
    {
        var ctx = GetCtx();
        v.Firma_Id = ctx.firma_id;
        v.ErstelltAm = DateTime.Now;
        v.GeaendertAm = DateTime.Now;

        using var con = _connectionFactory();
        await con.OpenAsync();
        var plan = await _builder.BuildInsertAsync<MitarbeiterVerguetung>(con, "HR_MitarbeiterVerguetung");
        using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        // Parameters come from the model plus the context with firm and user.
        plan.FillParams(cmd, v, ctx);
        // The generated insert returns one scalar, which becomes the new key.
        var result = await cmd.ExecuteScalarAsync();
        v.Id = Convert.ToInt32(result);
        return v;
    }

    /// <summary>
    /// Only GeaendertAm is refreshed here; every other value is passed as the caller set it. The
    /// row is addressed by v.Id, given as the last argument to FillParams.
    /// </summary>
    public async Task<MitarbeiterVerguetung> UpdateVerguetungAsync(MitarbeiterVerguetung v)
    {
        var ctx = GetCtx();
        v.GeaendertAm = DateTime.Now;

        using var con = _connectionFactory();
        await con.OpenAsync();
        var plan = await _builder.BuildUpdateAsync<MitarbeiterVerguetung>(con, "HR_MitarbeiterVerguetung");
        using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, v, ctx, v.Id);
        // The affected row count is not read, so the object is returned whether or not a row
        // matched.
        await cmd.ExecuteNonQueryAsync();
        return v;
    }

    /// <summary>
    /// Soft delete: the row stays and ist_aktiv becomes 0. That removes it from
    /// GetAktiveVerguetungenAsync and from the cost calculation, but not from GetVerguetungenAsync.
    /// Because of the firm condition, an id from another firm changes nothing and raises no error.
    /// </summary>
    public async Task DeleteVerguetungAsync(int id)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE dbo.HR_MitarbeiterVerguetung SET ist_aktiv = 0, geaendert_am = GETDATE()
                                WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        await cmd.ExecuteNonQueryAsync();
    }

    // ==== KOSTEN-ERFASSUNG ================================================

    public async Task<List<MitarbeiterKostenEintrag>> GetKostenAsync(int mitarbeiterId, DateTime von, DateTime bis)
    {
        // Returns one employee's entries between von and bis, both inclusive, skipping
        // soft-deleted ones, newest date first. Each entry gets the display name from the joined
        // master row, and the INNER JOIN drops entries whose employee row is missing.
        var list = new List<MitarbeiterKostenEintrag>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT k.*, m.vorname + ' ' + m.nachname AS MitarbeiterName
                                FROM dbo.HR_MitarbeiterKosten k
                                INNER JOIN dbo.HR_Mitarbeiter m ON m.id = k.mitarbeiter_id
                                WHERE k.firma_id = @firma_id AND k.mitarbeiter_id = @mid
                                  AND k.datum >= @von AND k.datum <= @bis
                                  AND k.ist_geloescht = 0
                                ORDER BY k.datum DESC;";
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
        cmd.Parameters.AddWithValue("@von", von);
        cmd.Parameters.AddWithValue("@bis", bis);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var item = SqlModelMapper.Map<MitarbeiterKostenEintrag>(r);
            // Copies the joined column into MitarbeiterName. SQL Server with default settings
            // gives NULL when vorname or nachname is NULL, and DBNull.ToString turns that into an
            // empty string. Any exception here is swallowed, so the entry is still added.
            try { item.MitarbeiterName = r["MitarbeiterName"]?.ToString() ?? ""; } catch { }
            list.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Turns year and month into the first and last day. For 2024 and 2 that is 2024-02-01 to
    /// 2024-03-01 minus one day, which is 2024-02-29. A monat outside 1 to 12 makes the DateTime
    /// constructor throw ArgumentOutOfRangeException.
    /// </summary>
    public async Task<List<MitarbeiterKostenEintrag>> GetKostenByMonatAsync(int mitarbeiterId, int jahr, int monat)
    {
        var von = new DateTime(jahr, monat, 1);
        var bis = von.AddMonths(1).AddDays(-1);
        return await GetKostenAsync(mitarbeiterId, von, bis);
    }

    /// <summary>
    /// Uses the same month bounds as GetKostenByMonatAsync, but covers all employees of the firm in
    /// one query. Rows are ordered by employee id, and newest first within each employee.
    /// </summary>
    public async Task<List<MitarbeiterKostenEintrag>> GetAlleKostenByMonatAsync(int jahr, int monat)
    {
        var list = new List<MitarbeiterKostenEintrag>();
        var von = new DateTime(jahr, monat, 1);
        var bis = von.AddMonths(1).AddDays(-1);

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT k.*, m.vorname + ' ' + m.nachname AS MitarbeiterName
                                FROM dbo.HR_MitarbeiterKosten k
                                INNER JOIN dbo.HR_Mitarbeiter m ON m.id = k.mitarbeiter_id
                                WHERE k.firma_id = @firma_id
                                  AND k.datum >= @von AND k.datum <= @bis
                                  AND k.ist_geloescht = 0
                                ORDER BY k.mitarbeiter_id, k.datum DESC;";
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        cmd.Parameters.AddWithValue("@von", von);
        cmd.Parameters.AddWithValue("@bis", bis);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var item = SqlModelMapper.Map<MitarbeiterKostenEintrag>(r);
            try { item.MitarbeiterName = r["MitarbeiterName"]?.ToString() ?? ""; } catch { }
            list.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Works like AddVerguetungAsync: firm and timestamps are set on the caller's object, and the
    /// scalar from the generated insert becomes its Id.
    /// </summary>
    public async Task<MitarbeiterKostenEintrag> AddKostenEintragAsync(MitarbeiterKostenEintrag k)
    {
        var ctx = GetCtx();
        k.Firma_Id = ctx.firma_id;
        k.ErstelltAm = DateTime.Now;
        k.GeaendertAm = DateTime.Now;

        using var con = _connectionFactory();
        await con.OpenAsync();
        var plan = await _builder.BuildInsertAsync<MitarbeiterKostenEintrag>(con, "HR_MitarbeiterKosten");
        using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, k, ctx);
        var result = await cmd.ExecuteScalarAsync();
        k.Id = Convert.ToInt32(result);
        return k;
    }

    /// <summary>
    /// Only the change time is refreshed; the row is found by k.Id.
    /// </summary>
    public async Task<MitarbeiterKostenEintrag> UpdateKostenEintragAsync(MitarbeiterKostenEintrag k)
    {
        var ctx = GetCtx();
        k.GeaendertAm = DateTime.Now;

        using var con = _connectionFactory();
        await con.OpenAsync();
        var plan = await _builder.BuildUpdateAsync<MitarbeiterKostenEintrag>(con, "HR_MitarbeiterKosten");
        using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, k, ctx, k.Id);
        await cmd.ExecuteNonQueryAsync();
        return k;
    }

    /// <summary>
    /// Soft delete by setting ist_geloescht to 1. Every cost query in this class filters that flag
    /// out, so the entry leaves the lists, sums, history and ranking at once. Only rows of the
    /// current firm are affected.
    /// </summary>
    public async Task DeleteKostenEintragAsync(int id)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE dbo.HR_MitarbeiterKosten SET ist_geloescht = 1, geaendert_am = GETDATE()
                                WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        await cmd.ExecuteNonQueryAsync();
    }

    // ==== NOTIZEN =========================================================

    public async Task<List<MitarbeiterNotiz>> GetNotizenAsync(int mitarbeiterId)
    {
        // Returns only notes that are not deleted, newest creation first.
        var list = new List<MitarbeiterNotiz>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT * FROM dbo.HR_MitarbeiterNotiz
                                WHERE firma_id = @firma_id AND mitarbeiter_id = @mid AND ist_geloescht = 0
                                ORDER BY erstellt_am DESC;";
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(SqlModelMapper.Map<MitarbeiterNotiz>(r));
        return list;
    }

    /// <summary>
    /// Same insert pattern as the others: context firm and current times go on the caller's object,
    /// and the new key comes from the scalar.
    /// </summary>
    public async Task<MitarbeiterNotiz> AddNotizAsync(MitarbeiterNotiz n)
    {
        var ctx = GetCtx();
        n.Firma_Id = ctx.firma_id;
        n.ErstelltAm = DateTime.Now;
        n.GeaendertAm = DateTime.Now;

        using var con = _connectionFactory();
        await con.OpenAsync();
        var plan = await _builder.BuildInsertAsync<MitarbeiterNotiz>(con, "HR_MitarbeiterNotiz");
        using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, n, ctx);
        var result = await cmd.ExecuteScalarAsync();
        n.Id = Convert.ToInt32(result);
        return n;
    }

    /// <summary>
    /// Refreshes GeaendertAm and updates the row addressed by n.Id.
    /// </summary>
    public async Task<MitarbeiterNotiz> UpdateNotizAsync(MitarbeiterNotiz n)
    {
        var ctx = GetCtx();
        n.GeaendertAm = DateTime.Now;

        using var con = _connectionFactory();
        await con.OpenAsync();
        var plan = await _builder.BuildUpdateAsync<MitarbeiterNotiz>(con, "HR_MitarbeiterNotiz");
        using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, n, ctx, n.Id);
        await cmd.ExecuteNonQueryAsync();
        return n;
    }

    /// <summary>
    /// Marks the note deleted instead of removing it, so GetNotizenAsync skips it from then on.
    /// </summary>
    public async Task DeleteNotizAsync(int id)
    {
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"UPDATE dbo.HR_MitarbeiterNotiz SET ist_geloescht = 1, geaendert_am = GETDATE()
                                WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        await cmd.ExecuteNonQueryAsync();
    }

    // ==== AUDIT-LOG =======================================================

    public async Task<List<VerguetungAuditLog>> GetAuditLogAsync(int mitarbeiterId)
    {
        // Returns one employee's full history within the firm, most recent change first. No method
        // in this class removes log entries.
        var list = new List<VerguetungAuditLog>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT * FROM dbo.HR_VerguetungAuditLog
                                WHERE firma_id = @firma_id AND mitarbeiter_id = @mid
                                ORDER BY geaendert_am DESC;";
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(SqlModelMapper.Map<VerguetungAuditLog>(r));
        return list;
    }

    /// <summary>
    /// Sets the firm and change time, then inserts. Unlike the other inserts it runs
    /// ExecuteNonQuery, so the log object gets no Id back.
    /// </summary>
    public async Task AddAuditLogAsync(VerguetungAuditLog log)
    {
        var ctx = GetCtx();
        log.Firma_Id = ctx.firma_id;
        log.GeaendertAm = DateTime.Now;

        using var con = _connectionFactory();
        await con.OpenAsync();
        var plan = await _builder.BuildInsertAsync<VerguetungAuditLog>(con, "HR_VerguetungAuditLog");
        using var cmd = con.CreateCommand();
        cmd.CommandText = plan.Sql;
        plan.FillParams(cmd, log, ctx);
        await cmd.ExecuteNonQueryAsync();
    }

    // ==== STATISTIKEN =====================================================

    public async Task<decimal> GetMonatlichePersonalkostenAsync(int mitarbeiterId, int jahr, int monat)
    {
        // Components are evaluated at the 15th of the month, so a component only counts if its
        // validity covers that day. One that starts on the 20th or ends on the 10th adds nothing
        // to that month. A one-time amount counts in full in the month of its gueltig_ab only.
        var stichtag = new DateTime(jahr, monat, 15);
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Yearly amounts are spread evenly, e.g. 6000 per year adds 500 per month. An hourly rate
        // counts with the actual hours of the month's balance, 0 without one. Unknown interval
        // values add 0, and ISNULL turns "no matching rows" into 0 instead of NULL.
        cmd.CommandText = @"
                DECLARE @ist_stunden decimal(18,4) = ISNULL((SELECT SUM(ist_minuten) FROM dbo.HR_Monatssaldo
                    WHERE firma_id = @firma_id AND mitarbeiter_id = @mid
                      AND jahr = YEAR(@stichtag) AND monat = MONTH(@stichtag)), 0) / 60.0;
                SELECT ISNULL(SUM(
                    CASE
                        WHEN intervall = 0 THEN betrag                -- Monatlich
                        WHEN intervall = 1 THEN betrag / 12.0         -- Jährlich
                        WHEN intervall = 2 AND YEAR(gueltig_ab) = YEAR(@stichtag)
                             AND MONTH(gueltig_ab) = MONTH(@stichtag) THEN betrag -- Einmalig (voller Betrag im Gültigkeitsmonat)
                        WHEN intervall = 3 THEN betrag * @ist_stunden -- Pro Stunde (Iststunden des Monats)
                        ELSE 0
                    END
                ), 0)
                FROM dbo.HR_MitarbeiterVerguetung
                WHERE firma_id = @firma_id
                  AND mitarbeiter_id = @mid
                  AND ist_aktiv = 1
                  AND (intervall = 2 OR (gueltig_ab <= @stichtag
                  AND (gueltig_bis IS NULL OR gueltig_bis >= @stichtag)));";
        // The WHERE clause admits one-time rows whatever their gueltig_ab and gueltig_bis. A
        // one-time amount dated the 20th therefore still reaches the CASE, which adds it only in
        // its own month; all other intervals must cover the 15th. Example for March 2024 with 9600
        // actual minutes: that is 160 hours, so a monthly 3000 plus an hourly 25 gives 3000 + 4000
        // = 7000.
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
        cmd.Parameters.AddWithValue("@stichtag", stichtag);
        var result = await cmd.ExecuteScalarAsync();
        // Both null and DBNull map to 0, so the method always returns a number.
        return result != null && result != DBNull.Value ? Convert.ToDecimal(result) : 0m;
    }

    /// <summary>
    /// Sums the month's non-deleted cost entries, using the same first-to-last-day bounds as
    /// GetKostenByMonatAsync. ISNULL makes a month without entries return 0.
    /// </summary>
    public async Task<decimal> GetMonatlicheSachkostenAsync(int mitarbeiterId, int jahr, int monat)
    {
        var von = new DateTime(jahr, monat, 1);
        var bis = von.AddMonths(1).AddDays(-1);
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT ISNULL(SUM(betrag), 0)
                                FROM dbo.HR_MitarbeiterKosten
                                WHERE firma_id = @firma_id AND mitarbeiter_id = @mid
                                  AND datum >= @von AND datum <= @bis
                                  AND ist_geloescht = 0;";
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
        cmd.Parameters.AddWithValue("@von", von);
        cmd.Parameters.AddWithValue("@bis", bis);
        var result = await cmd.ExecuteScalarAsync();
        return result != null && result != DBNull.Value ? Convert.ToDecimal(result) : 0m;
    }

    /// <summary>
    /// With monat, the range is that month; without it, the whole year. For 2024 and no month that
    /// is 2024-01-01 to 2024-12-31.
    /// </summary>
    public async Task<Dictionary<string, decimal>> GetSachkostenNachKategorieAsync(int mitarbeiterId, int jahr, int? monat = null)
    {
        var dict = new Dictionary<string, decimal>();
        var von = monat.HasValue ? new DateTime(jahr, monat.Value, 1) : new DateTime(jahr, 1, 1);
        var bis = monat.HasValue ? von.AddMonths(1).AddDays(-1) : new DateTime(jahr, 12, 31);

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = @"SELECT kategorie, SUM(betrag) AS summe
                                FROM dbo.HR_MitarbeiterKosten
                                WHERE firma_id = @firma_id AND mitarbeiter_id = @mid
                                  AND datum >= @von AND datum <= @bis
                                  AND ist_geloescht = 0
                                GROUP BY kategorie
                                ORDER BY kategorie;";
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
        cmd.Parameters.AddWithValue("@von", von);
        cmd.Parameters.AddWithValue("@bis", bis);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // The category column is read as an int and cast to MitarbeiterKostenKategorie. A
            // value with no matching enum member becomes its number as text in the key.
            var kat = ((MitarbeiterKostenKategorie)r.GetInt32(0)).ToString();
            var summe = r.GetDecimal(1);
            dict[kat] = summe;
        }
        return dict;
    }

    public async Task<List<MonatsKostenZeile>> GetKostenverlaufAsync(int mitarbeiterId, int jahr)
    {
        var list = new List<MonatsKostenZeile>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // The recursive Monate CTE yields 1 to 12 and drives both LEFT JOINs, so the result always
        // has twelve rows and months without data come back as zeros. Cost entries are grouped by
        // the calendar month of datum within @jahr.
        cmd.CommandText = @"
                ;WITH Monate AS (
                    SELECT 1 AS M UNION ALL SELECT M+1 FROM Monate WHERE M < 12
                ),
                Sachkosten AS (
                    SELECT MONTH(datum) AS M, SUM(betrag) AS Summe
                    FROM dbo.HR_MitarbeiterKosten
                    WHERE firma_id = @firma_id AND mitarbeiter_id = @mid
                      AND YEAR(datum) = @jahr AND ist_geloescht = 0
                    GROUP BY MONTH(datum)
                ),
                Saldo AS (
                    SELECT monat, soll_minuten, ist_minuten, ueberstunden_kumuliert, krankheitstage
                    FROM dbo.HR_Monatssaldo
                    WHERE firma_id = @firma_id AND mitarbeiter_id = @mid AND jahr = @jahr
                )
                SELECT
                    m.M AS Monat,
                    ISNULL(sk.Summe, 0) AS Sachkosten,
                    ISNULL(s.soll_minuten, 0) AS SollMinuten,
                    ISNULL(s.ist_minuten, 0) AS IstMinuten,
                    ISNULL(s.ueberstunden_kumuliert, 0) AS Ueberstunden,
                    ISNULL(s.krankheitstage, 0) AS Krankheitstage
                FROM Monate m
                LEFT JOIN Sachkosten sk ON sk.M = m.M
                LEFT JOIN Saldo s ON s.monat = m.M
                ORDER BY m.M;";
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        cmd.Parameters.AddWithValue("@mid", mitarbeiterId);
        cmd.Parameters.AddWithValue("@jahr", jahr);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var item = new MonatsKostenZeile
            {
                Jahr = jahr,
                Monat = r.GetInt32(0),
                Sachkosten = r.GetDecimal(1),
                AnwesenheitsQuote = 0,
                UeberstundenMinuten = Convert.ToDouble(r["Ueberstunden"]),
                Krankheitstage = Convert.ToInt32(r["Krankheitstage"])
            };
            var soll = Convert.ToDouble(r["SollMinuten"]);
            var ist = Convert.ToDouble(r["IstMinuten"]);
            // Attendance in percent with one decimal: 9600 target and 9120 actual minutes give
            // 95.0. A month without target minutes gives 0 instead of dividing by zero.
            item.AnwesenheitsQuote = soll > 0 ? Math.Round(ist / soll * 100, 1) : 0;
            list.Add(item);
        }
        // Personalkosten-Anteil pro Monat befüllen
        foreach (var item in list)
        {
            // Runs after the reader loop. Each call opens its own connection, so a year takes
            // twelve more round trips, and each figure is the personnel cost as of the 15th of
            // that month.
            var monatBrutto = await GetMonatlichePersonalkostenAsync(mitarbeiterId, jahr, item.Monat);
            item.Personalkosten = monatBrutto;
        }
        return list;
    }

    /// <summary>
    /// Ranks active employees (status 0) of the firm by total cost. A month and a department can
    /// narrow it.
    /// </summary>
    public async Task<List<MitarbeiterRanglisteItem>> GetRanglisteAsync(int jahr, int? monat = null, string abteilung = null)
    {
        var list = new List<MitarbeiterRanglisteItem>();
        var von = monat.HasValue ? new DateTime(jahr, monat.Value, 1) : new DateTime(jahr, 1, 1);
        var bis = monat.HasValue ? von.AddMonths(1).AddDays(-1) : new DateTime(jahr, 12, 31);

        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // The department filter and its @abt parameter are added under the same condition, so the
        // SQL text and parameters stay in step. The department value goes in as a parameter, never
        // into the text.
        var abtFilter = string.IsNullOrWhiteSpace(abteilung) ? "" : " AND m.abteilung = @abt";
        cmd.CommandText = @"
                SELECT
                    m.id,
                    m.vorname + ' ' + m.nachname AS Name,
                    m.abteilung,
                    ISNULL(sk.SachkostenSumme, 0) AS Sachkosten,
                    ISNULL(sal.AnwQuote, 0) AS AnwesenheitsQuote
                FROM dbo.HR_Mitarbeiter m
                LEFT JOIN (
                    SELECT mitarbeiter_id, SUM(betrag) AS SachkostenSumme
                    FROM dbo.HR_MitarbeiterKosten
                    WHERE firma_id = @firma_id AND datum >= @von AND datum <= @bis AND ist_geloescht = 0
                    GROUP BY mitarbeiter_id
                ) sk ON sk.mitarbeiter_id = m.id
                LEFT JOIN (
                    SELECT mitarbeiter_id,
                           CASE WHEN SUM(soll_minuten) > 0
                                THEN ROUND(SUM(ist_minuten) / SUM(soll_minuten) * 100, 1)
                                ELSE 0 END AS AnwQuote
                    FROM dbo.HR_Monatssaldo
                    WHERE firma_id = @firma_id AND jahr = @jahr
                      AND (@monat IS NULL OR monat = @monat)
                    GROUP BY mitarbeiter_id
                ) sal ON sal.mitarbeiter_id = m.id
                WHERE m.firma_id = @firma_id AND m.status = 0" + abtFilter + @"
                ORDER BY Sachkosten DESC;";
        cmd.Parameters.AddWithValue("@firma_id", FirmaId);
        cmd.Parameters.AddWithValue("@von", von);
        cmd.Parameters.AddWithValue("@bis", bis);
        cmd.Parameters.AddWithValue("@jahr", jahr);
        // DBNull makes @monat IS NULL true in the balance subquery, so without a month all balance
        // months of the year count together.
        cmd.Parameters.AddWithValue("@monat", monat.HasValue ? (object)monat.Value : DBNull.Value);
        if (!string.IsNullOrWhiteSpace(abteilung))
            cmd.Parameters.AddWithValue("@abt", abteilung);

        using var r = await cmd.ExecuteReaderAsync();
        // This first rank follows the SQL order by Sachkosten only and is replaced once the totals
        // are known.
        int rang = 0;
        while (await r.ReadAsync())
        {
            rang++;
            var item = new MitarbeiterRanglisteItem
            {
                Rang = rang,
                MitarbeiterId = r.GetInt32(0),
                MitarbeiterName = r.GetString(1),
                Abteilung = r["abteilung"]?.ToString() ?? "",
                Sachkosten = r.GetDecimal(3),
                AnwesenheitsQuote = Convert.ToDouble(r["AnwesenheitsQuote"])
            };
            list.Add(item);
        }

        // Personalkosten & Gesamt-Kosten nachladen
        foreach (var item in list)
        {
            // For one month this is a single cost calculation. For a year it is the sum of twelve
            // monthly calculations, so a monthly 3000 valid all year gives 36000, and it takes
            // twelve queries per employee.
            if (monat.HasValue)
                item.Personalkosten = await GetMonatlichePersonalkostenAsync(item.MitarbeiterId, jahr, monat.Value);
            else
            {
                decimal total = 0;
                for (int m = 1; m <= 12; m++)
                    total += await GetMonatlichePersonalkostenAsync(item.MitarbeiterId, jahr, m);
                item.Personalkosten = total;
            }
            // The total is personnel plus material costs for the same period.
            item.GesamtKosten = item.Personalkosten + item.Sachkosten;
        }

        // Nach Gesamtkosten sortieren und Ränge neu vergeben
        list.Sort((a, b) => b.GesamtKosten.CompareTo(a.GesamtKosten));
        // Ranks restart at 1 in descending order of total. List.Sort is not stable, so employees
        // with equal totals may come out in either order.
        for (int i = 0; i < list.Count; i++)
            list[i].Rang = i + 1;

        return list;
    }
}
