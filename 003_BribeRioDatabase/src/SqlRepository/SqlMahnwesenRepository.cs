/*
 * Stores dunning notices ("Mahnungen") in SQL Server, along with two coordination tables: one for
 * reserving a dunning document's dispatch, and one for claiming a dunning level of an invoice.
 * Every public method reads the tenant id, and where needed the user id, from the injected
 * providers at call time. Each statement runs on a fresh connection from the factory, so a
 * multi-step method re-reads and retries instead of relying on one transaction. Missing
 * coordination tables are tolerated and reported as "not available" results. A catalog probe
 * reports whether the schema objects these locks depend on exist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Mahnwesen;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Mahnwesen im Altbestand: Tabelle <c>mahnungen</c>.
/// </summary>
public sealed class SqlMahnwesenRepository : IMahnwesenRepository
{
    /// <summary>
    /// Invoked once per SQL statement and disposed after it, so every statement gets its own
    /// connection and commits on its own.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Read on every call rather than cached, so a tenant switch takes effect on the next
    /// operation.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    /// <summary>
    /// May return null. GetCtx turns that into Guid.Empty.
    /// </summary>
    private readonly Func<Guid?> _userIdProvider;

    /// <summary>
    /// Only stores the three delegates. No connection is opened until a method runs.
    /// </summary>
    public SqlMahnwesenRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory;
        _firmaIdProvider = firmaIdProvider;
        _userIdProvider = userIdProvider;
    }

    /// <summary>
    /// Evaluates both providers freshly. A missing user becomes Guid.Empty, which the reservation
    /// and level helpers write as NULL, while AddParams writes it unchanged.
    /// </summary>
    private (int FirmaId, Guid UserId) GetCtx() => (_firmaIdProvider(), _userIdProvider() ?? Guid.Empty);

    // ─────────────────── Mahnungen laden ───────────────────

    public async Task<ObservableCollection<MahnungModel>> GetMahnungenAsync()
    {
        // Only rows of the current tenant are returned, newest dunning date first. With no
        // matches, the result is an empty collection.
        var fid = GetCtx().FirmaId;
        var liste = new List<MahnungModel>();

        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = $@"
SELECT {Spalten}
FROM dbo.[{TblMahnungen}]
WHERE firma_id = @firma_id
ORDER BY mahn_datum DESC;";
        cmd.Parameters.AddWithValue("@firma_id", fid);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) liste.Add(MapMahnung(r));

        return new ObservableCollection<MahnungModel>(liste);
    }

    // ─────────────────── Mahnung anlegen ───────────────────

    public async Task<MahnungModel> AddMahnungAsync(MahnungModel m)
    {
        // The same instance is returned, with Id from the database and FirmaId and UserId
        // overwritten by the current context, whatever the caller had set.
        var (fid, userId) = GetCtx();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // OUTPUT INSERTED.id makes the insert return the new identity as a single scalar, which
        // ExecuteScalarAsync reads as the first column of the first row.
        cmd.CommandText = $@"
INSERT INTO dbo.[{TblMahnungen}]
  {EinfuegeSpalten}
OUTPUT INSERTED.id
VALUES
  {EinfuegeWerte};";
        AddParams(cmd, m, fid, userId);
        var id = (int)await cmd.ExecuteScalarAsync()!;
        m.Id = id;
        m.FirmaId = fid;
        m.UserId = userId;
        return m;
    }

    // ─────────────────── Mahnregister Versand (293d) ───────────────────

    /// <inheritdoc />
    public async Task<MahnVersandEintrag> RegistriereVersandAsync(MahnungModel m)
    {
        // A null model is rejected before any parsing. A MahnbelegId that is null, zero or
        // negative is rejected next, because the lock name and the match both depend on it.
        ArgumentNullException.ThrowIfNull(m);
        if (m.MahnbelegId is not { } beleg || beleg <= 0)
            throw new ArgumentException("Ein Versand braucht den Mahnbeleg (MahnbelegId).", nameof(m));

        // Everything below runs in one server-side batch, so the lock, the lookup, the insert or
        // update and the commit happen together on one connection.
        var (fid, userId) = GetCtx();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // XACT_ABORT makes any runtime error roll back the whole transaction. The app lock is
            // owned by the transaction, so COMMIT or ROLLBACK releases it. sp_getapplock returns a
            // negative value when the lock is not granted within 30000 ms, and THROW then surfaces
            // as a SqlException. The lookup prefers a row already bound to this document, and
            // otherwise accepts an unbound older row whose note contains the marker, choosing the
            // lowest id. An unbound row found that way is adopted by setting its mahnbeleg_id. The
            // final SELECT returns the row plus the @neu flag.
            cmd.CommandText = $@"
SET XACT_ABORT ON;
BEGIN TRANSACTION;
DECLARE @sperre INT;
EXEC @sperre = sys.sp_getapplock @Resource = @sperrname, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 30000;
IF @sperre < 0
BEGIN
    ROLLBACK TRANSACTION;
    THROW 51275, N'Mahnregister: Versandsperre nicht erhalten.', 1;
END
DECLARE @vorhanden INT =
    (SELECT TOP (1) id FROM dbo.[{TblMahnungen}]
      WHERE firma_id = @firma_id
        AND (mahnbeleg_id = @mahnbeleg_id
             OR (mahnbeleg_id IS NULL AND notiz LIKE N'%' + @marke + N'%'))
      ORDER BY CASE WHEN mahnbeleg_id = @mahnbeleg_id THEN 0 ELSE 1 END, id);
DECLARE @neu BIT = 0;
IF @vorhanden IS NULL
BEGIN
    INSERT INTO dbo.[{TblMahnungen}] {EinfuegeSpalten} VALUES {EinfuegeWerte};
    SET @vorhanden = CAST(SCOPE_IDENTITY() AS INT);
    SET @neu = 1;
END
ELSE
    UPDATE dbo.[{TblMahnungen}] SET mahnbeleg_id = @mahnbeleg_id
     WHERE id = @vorhanden AND firma_id = @firma_id AND mahnbeleg_id IS NULL;
COMMIT TRANSACTION;
SELECT {Spalten}, @neu AS neu_angelegt FROM dbo.[{TblMahnungen}] WHERE id = @vorhanden;";
            // AddParams supplies every insert value even when the batch ends up updating, because
            // the INSERT branch is compiled with the batch.
            AddParams(cmd, m, fid, userId);
            // The marker text from MahnRegisterMarke.Teil is embedded between % wildcards, so it
            // matches anywhere inside a note.
            cmd.Parameters.AddWithValue("@marke", MahnRegisterMarke.Teil(beleg));
            // Der Sperrname nennt Firma und Mahnbeleg: Versände anderer Belege
            // laufen parallel, nur derselbe Beleg wird serialisiert.
            cmd.Parameters.Add("@sperrname", System.Data.SqlDbType.NVarChar, 255).Value =
                "mahnregister-versand:" + fid.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                beleg.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // SET and DECLARE produce no result sets, so the first row read here comes from the
            // final SELECT.
            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync())
                throw new InvalidOperationException("Die Registerzeile des Versands ist nach dem Speichern nicht lesbar.");
            // MapMahnung ignores the extra neu_angelegt column because it reads by column name.
            var mahnung = MapMahnung(r);
            var neuAngelegt = r.GetBoolean(r.GetOrdinal("neu_angelegt"));
            // NeuAngelegt is true only for the call whose batch inserted the row. Abgesichert is
            // true on both paths.
            return new MahnVersandEintrag(mahnung, NeuAngelegt: neuAngelegt, Abgesichert: true, Doppelt: false);
        }
        catch (SqlException ex) when (DbUniqueViolation.IstSqlNummer(ex.Number))
        {
            // Rennen gegen denselben Beleg über zwei Kanäle: die Registerzeile lesen.
            var gelesen = (await GetMahnungenAsync()).FirstOrDefault(z => MahnRegisterMarke.GehoertZu(z, beleg));
            // If the fallback search finds no row matching the document, the original SqlException
            // is kept as the inner exception.
            return new MahnVersandEintrag(
                gelesen ?? throw new InvalidOperationException("Registerzeile des Versands weder angelegt noch lesbar.", ex),
                NeuAngelegt: false,
                Abgesichert: true,
                Doppelt: false);
        }
    }

    // ─────────────────── Reservierung des Mahnbelegs (294) ───────────────────

    /// <inheritdoc />
    public async Task<MahnVersandReservierungErgebnis> ReserviereVersandAsync(
        int mahnbelegId, Guid vorgangId, string zweck, string? arbeitsplatz, string? bearbeiter, Guid? uebernimmVorgang = null)
    {
        // Validation happens before the context is read, so invalid input throws
        // ArgumentException-style errors without touching the database.
        MahnVersandReservierungRegeln.PruefeReservierung(mahnbelegId, vorgangId, zweck);
        var (fid, userId) = GetCtx();
        try
        {
            // Three rounds cover the races between the separate UPDATE, SELECT and INSERT
            // statements. For example, in round 0 the UPDATE finds no row, the read finds none,
            // and the INSERT loses to a competitor. In round 1 the UPDATE sees the competitor's
            // Reserviert row, which does not match, so the read returns it and Einordnen decides
            // the outcome.
            for (var durchlauf = 0; durchlauf < 3; durchlauf++)
            {
                // UPDATE übernimmt einen freigegebenen Beleg oder den ausdrücklich
                // genannten fremden Vorgang (Übernahme).
                var angelegt = await VersandBefehlAsync($@"
UPDATE dbo.[{TblVersand}]
   SET vorgang_id = @vorgang_id, status = N'Reserviert', zweck = @zweck, arbeitsplatz = @arbeitsplatz,
       bearbeitet_von = @bearbeitet_von, user_id = @user_id, reserviert_am = SYSUTCDATETIME(),
       geaendert_am = SYSUTCDATETIME(), version = version + 1
OUTPUT {VersandAusgabe}
 WHERE firma_id = @firma_id AND mahnbeleg_id = @mahnbeleg_id
   AND (status = N'Freigegeben'
        OR (status = N'Reserviert' AND @uebernimm IS NOT NULL AND vorgang_id = @uebernimm AND vorgang_id <> @vorgang_id));",
                    cmd => ReservierungsParameter(cmd, fid, userId, mahnbelegId, vorgangId, zweck, arbeitsplatz, bearbeiter, uebernimmVorgang));
                // A row from OUTPUT means this call now holds the reservation.
                if (angelegt is not null)
                    return new MahnVersandReservierungErgebnis(MahnVersandReservierungArt.Erhalten, angelegt);

                var vorhanden = await LiesVersandAsync(fid, mahnbelegId);
                if (vorhanden is not null)
                {
                    // Einordnen compares the existing row with the caller's vorgang and takeover
                    // id. Every outcome other than Frei ends the method with the result that
                    // MahnVersandReservierungRegeln.Ergebnis builds.
                    var lage = MahnVersandReservierungRegeln.Einordnen(vorhanden, vorgangId, uebernimmVorgang);
                    if (lage != MahnVersandReservierungRegeln.Lage.Frei)
                        return MahnVersandReservierungRegeln.Ergebnis(lage, vorhanden);
                    // Inzwischen frei: neue Runde.
                    continue;
                }

                // Reached only when no row exists for this tenant and document. A unique violation
                // here means another caller inserted first.
                try
                {
                    var neu = await VersandBefehlAsync($@"
INSERT INTO dbo.[{TblVersand}]
  (firma_id, mahnbeleg_id, vorgang_id, status, zweck, arbeitsplatz, bearbeitet_von, user_id, reserviert_am, geaendert_am, version)
OUTPUT {VersandAusgabe}
VALUES
  (@firma_id, @mahnbeleg_id, @vorgang_id, N'Reserviert', @zweck, @arbeitsplatz, @bearbeitet_von, @user_id,
   SYSUTCDATETIME(), SYSUTCDATETIME(), 1);",
                        cmd => ReservierungsParameter(cmd, fid, userId, mahnbelegId, vorgangId, zweck, arbeitsplatz, bearbeiter, uebernimmVorgang));
                    if (neu is not null)
                        return new MahnVersandReservierungErgebnis(MahnVersandReservierungArt.Erhalten, neu);
                }
                catch (SqlException ex) when (DbUniqueViolation.IstSqlNummer(ex.Number))
                {
                    // Rennen mit einem Mitbewerber: neue Runde auf seinen Halter.
                }
            }

            // Reached only after three rounds without a decision.
            throw new InvalidOperationException("Versandreservierung des Mahnbelegs weder angelegt noch lesbar (gleichzeitige Änderung).");
        }
        catch (SqlException ex) when (IstVersandTabelleFehlt(ex))
        {
            // Error 208 naming the dispatch table means this tenant's database lacks it. Other 208
            // errors still propagate.
            return MahnVersandReservierungErgebnis.NichtVerfuegbar;
        }
    }

    /// <inheritdoc />
    public async Task<bool> BeendeVersandAsync(int mahnbelegId, Guid vorgangId, bool versendet)
    {
        // Validation throws before any database access.
        MahnVersandReservierungRegeln.PruefeVorgang(mahnbelegId, vorgangId);
        var fid = GetCtx().FirmaId;
        // The status strings must match the literals used in the SQL of this class ('Versendet',
        // 'Freigegeben', 'Reserviert').
        var ziel = versendet ? "Versendet" : "Freigegeben";
        // Only a Reserviert row held by this vorgang moves. A row held by another vorgang, or
        // already finished, updates nothing.
        var gebucht = await VersandBefehlAsync($@"
UPDATE dbo.[{TblVersand}]
   SET status = @ziel, geaendert_am = SYSUTCDATETIME(), version = version + 1
OUTPUT {VersandAusgabe}
 WHERE firma_id = @firma_id AND mahnbeleg_id = @mahnbeleg_id AND vorgang_id = @vorgang_id AND status = N'Reserviert';",
            cmd =>
            {
                cmd.Parameters.Add("@firma_id", System.Data.SqlDbType.Int).Value = fid;
                cmd.Parameters.Add("@mahnbeleg_id", System.Data.SqlDbType.Int).Value = mahnbelegId;
                cmd.Parameters.Add("@vorgang_id", System.Data.SqlDbType.UniqueIdentifier).Value = vorgangId;
                cmd.Parameters.Add("@ziel", System.Data.SqlDbType.NVarChar, 20).Value = ziel;
            });
        if (gebucht is not null)
            return true;

        // Bereits gebucht: Erfolg nur, wenn der eigene Vorgang schon den Zielstand trägt.
        var vorhanden = await LiesVersandAsync(fid, mahnbelegId);
        // This makes a repeated call idempotent. For example, a second "versendet = true" call by
        // the same vorgang finds status Versendet and returns true, while a row taken over by
        // another vorgang returns false.
        return vorhanden is not null && vorhanden.VorgangId == vorgangId && vorhanden.Status == ziel;
    }

    /// <inheritdoc />
    public async Task<bool> MarkiereVersendetAsync(int mahnbelegId, string zweck)
    {
        // Unlike ReserviereVersandAsync, this marks the document as sent whoever holds it. A
        // missing row is created directly in state Versendet.
        MahnVersandReservierungRegeln.PruefeVersandzweck(mahnbelegId, zweck);
        var (fid, userId) = GetCtx();
        try
        {
            for (var durchlauf = 0; durchlauf < 3; durchlauf++)
            {
                // @vorgang_id is bound to a fresh Guid but is not used by this UPDATE, so the
                // holder's vorgang_id stays unchanged.
                var gebucht = await VersandBefehlAsync($@"
UPDATE dbo.[{TblVersand}]
   SET status = N'Versendet', zweck = @zweck, geaendert_am = SYSUTCDATETIME(), version = version + 1
OUTPUT {VersandAusgabe}
 WHERE firma_id = @firma_id AND mahnbeleg_id = @mahnbeleg_id AND status <> N'Versendet';",
                    cmd => ReservierungsParameter(cmd, fid, userId, mahnbelegId, Guid.NewGuid(), zweck, null, null, null));
                if (gebucht is not null)
                    return true;

                var vorhanden = await LiesVersandAsync(fid, mahnbelegId);
                if (vorhanden is not null)
                {
                    // A row that is already Versendet counts as success, which makes repeated
                    // calls return true.
                    if (vorhanden.IstVersendet)
                        return true;
                    // Gleichzeitig geändert: neue Runde.
                    continue;
                }

                try
                {
                    // The fresh Guid becomes the vorgang_id of a row that was never reserved.
                    // arbeitsplatz and bearbeitet_von are written as NULL.
                    var neu = await VersandBefehlAsync($@"
INSERT INTO dbo.[{TblVersand}]
  (firma_id, mahnbeleg_id, vorgang_id, status, zweck, arbeitsplatz, bearbeitet_von, user_id, reserviert_am, geaendert_am, version)
OUTPUT {VersandAusgabe}
VALUES
  (@firma_id, @mahnbeleg_id, @vorgang_id, N'Versendet', @zweck, NULL, NULL, @user_id, SYSUTCDATETIME(), SYSUTCDATETIME(), 1);",
                        cmd => ReservierungsParameter(cmd, fid, userId, mahnbelegId, Guid.NewGuid(), zweck, null, null, null));
                    if (neu is not null)
                        return true;
                }
                catch (SqlException ex) when (DbUniqueViolation.IstSqlNummer(ex.Number))
                {
                    // Rennen mit einem Dritten: neue Runde.
                }
            }

            throw new InvalidOperationException("Versandreservierung des Mahnbelegs ließ sich nicht als versendet vermerken (gleichzeitige Änderung).");
        }
        catch (SqlException ex) when (IstVersandTabelleFehlt(ex))
        {
            // Without the dispatch table, nothing can be recorded, and the caller gets false
            // rather than an exception.
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<MahnVersandReservierung?> LiesVersandReservierungAsync(int mahnbelegId)
    {
        // Zero and negative ids are rejected before the database is queried.
        if (mahnbelegId <= 0)
            throw new ArgumentOutOfRangeException(nameof(mahnbelegId));
        var (fid, _) = GetCtx();

        // Fehlt die Versandtabelle, gilt der Beleg als nicht reserviert.
        try
        {
            // Returns null when no row exists for this tenant and document.
            return await LiesVersandAsync(fid, mahnbelegId);
        }
        catch (SqlException ex) when (IstVersandTabelleFehlt(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the single row keyed by tenant and document, and returns null when none exists.
    /// </summary>
    private Task<MahnVersandReservierung?> LiesVersandAsync(int firmaId, int mahnbelegId)
        => VersandBefehlAsync($@"
SELECT {VersandSpalten}
  FROM dbo.[{TblVersand}]
 WHERE firma_id = @firma_id AND mahnbeleg_id = @mahnbeleg_id;",
            cmd =>
            {
                cmd.Parameters.Add("@firma_id", System.Data.SqlDbType.Int).Value = firmaId;
                cmd.Parameters.Add("@mahnbeleg_id", System.Data.SqlDbType.Int).Value = mahnbelegId;
            });

    /// <summary>
    /// Shared runner for the dispatch table. It returns only the first row, which for the OUTPUT
    /// statements is the single affected row and otherwise is null.
    /// </summary>
    private async Task<MahnVersandReservierung?> VersandBefehlAsync(string sql, Action<SqlCommand> parameter)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        parameter(cmd);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapVersand(r) : null;
    }

    /// <summary>
    /// Parameters are typed explicitly, so NULLs carry a SQL type. Statements that do not reference
    /// some of these names still receive them.
    /// </summary>
    private static void ReservierungsParameter(
        SqlCommand cmd, int firmaId, Guid userId, int mahnbelegId, Guid vorgangId, string zweck, string? arbeitsplatz, string? bearbeiter, Guid? uebernimmVorgang)
    {
        cmd.Parameters.Add("@firma_id", System.Data.SqlDbType.Int).Value = firmaId;
        cmd.Parameters.Add("@mahnbeleg_id", System.Data.SqlDbType.Int).Value = mahnbelegId;
        cmd.Parameters.Add("@vorgang_id", System.Data.SqlDbType.UniqueIdentifier).Value = vorgangId;
        // Both null and Guid.Empty become NULL, so `@uebernimm IS NOT NULL` in the reservation
        // UPDATE is false and takeover is off.
        cmd.Parameters.Add("@uebernimm", System.Data.SqlDbType.UniqueIdentifier).Value
            = uebernimmVorgang is { } u && u != Guid.Empty ? u : DBNull.Value;
        cmd.Parameters.Add("@zweck", System.Data.SqlDbType.NVarChar, 20).Value = zweck;
        // Kurz is applied first. A null result is stored as NULL, and the parameter is declared
        // with length 120.
        cmd.Parameters.Add("@arbeitsplatz", System.Data.SqlDbType.NVarChar, 120).Value
            = MahnVersandReservierungRegeln.Kurz(arbeitsplatz) ?? (object)DBNull.Value;
        cmd.Parameters.Add("@bearbeitet_von", System.Data.SqlDbType.NVarChar, 120).Value
            = MahnVersandReservierungRegeln.Kurz(bearbeiter) ?? (object)DBNull.Value;
        // Guid.Empty is stored as NULL here, so a missing user leaves user_id empty in this table.
        cmd.Parameters.Add("@user_id", System.Data.SqlDbType.UniqueIdentifier).Value
            = userId != Guid.Empty ? userId : DBNull.Value;
    }

    /// <summary>Toleranz für Mandanten ohne Versandtabelle.</summary>
    private static bool IstVersandTabelleFehlt(SqlException ex)
        => ex.Number == 208 && ex.Message.Contains(TblVersand, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Column access is by name, so the SELECT list and the OUTPUT list may differ in order. id is
    /// read as Int64 and must be a bigint column.
    /// </summary>
    private static MahnVersandReservierung MapVersand(SqlDataReader r)
    {
        var id = r.GetInt64(r.GetOrdinal("id"));
        var mahnbelegId = r.GetInt32(r.GetOrdinal("mahnbeleg_id"));
        var vorgangId = r.GetGuid(r.GetOrdinal("vorgang_id"));
        var status = r.GetString(r.GetOrdinal("status"));
        var zweck = r.GetString(r.GetOrdinal("zweck"));
        var arbeitsplatz = r.IsDBNull(r.GetOrdinal("arbeitsplatz")) ? null : r.GetString(r.GetOrdinal("arbeitsplatz"));
        var bearbeiter = r.IsDBNull(r.GetOrdinal("bearbeitet_von")) ? null : r.GetString(r.GetOrdinal("bearbeitet_von"));
        Guid? userId = r.IsDBNull(r.GetOrdinal("user_id")) ? (Guid?)null : r.GetGuid(r.GetOrdinal("user_id"));
        // SpecifyKind only labels the value as UTC without shifting it, matching the
        // SYSUTCDATETIME values written by this class.
        var reserviertAm = DateTime.SpecifyKind(r.GetDateTime(r.GetOrdinal("reserviert_am")), DateTimeKind.Utc);
        var geaendertAm = DateTime.SpecifyKind(r.GetDateTime(r.GetOrdinal("geaendert_am")), DateTimeKind.Utc);
        var version = r.GetInt32(r.GetOrdinal("version"));
        return new MahnVersandReservierung(id, mahnbelegId, vorgangId, status, zweck, arbeitsplatz, bearbeiter, userId,
            reserviertAm, geaendertAm, version);
    }

    // ─────────────────── Stufenbelegung (267) ───────────────────

    /// <inheritdoc />
    public async Task<MahnStufenBelegungErgebnis> BelegeStufeAsync(
        int rechnungId, int stufe, int mahnbelegId, string? bearbeiter, int? bisherigerHalter = null, int? version = null)
    {
        // Validation covers the whole argument set, including the optional halter and version
        // pair.
        MahnStufenBelegungRegeln.PruefeEingaben(rechnungId, stufe, mahnbelegId, bisherigerHalter, version);
        var (fid, userId) = GetCtx();
        try
        {
            // Remains null when the UPDATE matched nothing or the INSERT hit a unique violation.
            // The read below then decides.
            MahnStufenBelegungZeile? gesetzt = null;

            // Both the previous holder and the version read earlier are required. If either is
            // missing, the code falls back to a first-time claim by INSERT.
            if (bisherigerHalter is { } alt && version is { } gelesen)
            {
                // Neuausstellung: nur bei gelesenem Halter und gelesener Version.
                gesetzt = await StufenBefehlAsync($@"
UPDATE dbo.[{TblStufen}]
   SET mahnbeleg_id = @mahnbeleg_id, bearbeitet_von = @bearbeitet_von, user_id = @user_id,
       geaendert_am = SYSUTCDATETIME(), version = version + 1
OUTPUT {StufenAusgabe}
 WHERE firma_id = @firma_id AND rechnung_id = @rechnung_id AND stufe = @stufe
   AND mahnbeleg_id = @alt AND version = @version;",
                    cmd =>
                    {
                        StufenParameter(cmd, fid, userId, rechnungId, stufe, mahnbelegId, bearbeiter);
                        cmd.Parameters.Add("@alt", System.Data.SqlDbType.Int).Value = alt;
                        cmd.Parameters.Add("@version", System.Data.SqlDbType.Int).Value = gelesen;
                    });
            }
            else
            {
                // The unique violation is swallowed because the read below reports who holds the
                // level.
                try
                {
                    gesetzt = await StufenBefehlAsync($@"
INSERT INTO dbo.[{TblStufen}]
  (firma_id, rechnung_id, stufe, mahnbeleg_id, bearbeitet_von, user_id, angelegt_am, geaendert_am, version)
OUTPUT {StufenAusgabe}
VALUES
  (@firma_id, @rechnung_id, @stufe, @mahnbeleg_id, @bearbeitet_von, @user_id, SYSUTCDATETIME(), SYSUTCDATETIME(), 1);",
                        cmd => StufenParameter(cmd, fid, userId, rechnungId, stufe, mahnbelegId, bearbeiter));
                }
                catch (SqlException ex) when (DbUniqueViolation.IstSqlNummer(ex.Number))
                {
                    // Rennen um die Stufe: die Stufe ist nicht frei, der Halter entscheidet.
                }
            }

            if (gesetzt is not null)
                return new MahnStufenBelegungErgebnis(MahnStufenBelegungArt.Erhalten, gesetzt);

            // StufenParameter binds more parameters than this SELECT uses. Only tenant, invoice
            // and level filter the row.
            var vorhanden = await StufenBefehlAsync($@"
SELECT {StufenSpalten}
  FROM dbo.[{TblStufen}]
 WHERE firma_id = @firma_id AND rechnung_id = @rechnung_id AND stufe = @stufe;",
                cmd => StufenParameter(cmd, fid, userId, rechnungId, stufe, mahnbelegId, bearbeiter));
            // No row after a failed claim would mean it was deleted in between.
            if (vorhanden is null)
                throw new InvalidOperationException("Stufenbelegung weder angelegt noch lesbar.");

            // A row already held by the same document counts as obtained, so repeating the call
            // with the same mahnbelegId succeeds. A different holder yields Belegt along with that
            // holder's row.
            return new MahnStufenBelegungErgebnis(
                vorhanden.MahnbelegId == mahnbelegId ? MahnStufenBelegungArt.Erhalten : MahnStufenBelegungArt.Belegt,
                vorhanden);
        }
        catch (SqlException ex) when (IstStufenTabelleFehlt(ex))
        {
            // Only error 208 naming the level table is tolerated. Every other error propagates.
            return MahnStufenBelegungErgebnis.NichtVerfuegbar;
        }
    }

    /// <summary>
    /// Returns null when the statement yields no row. The same mapping serves both the OUTPUT lists
    /// and StufenSpalten, so those lists must name the same columns.
    /// </summary>
    private async Task<MahnStufenBelegungZeile?> StufenBefehlAsync(string sql, Action<SqlCommand> parameter)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        parameter(cmd);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            return null;
        return new MahnStufenBelegungZeile(
            r.GetInt64(r.GetOrdinal("id")),
            r.GetInt32(r.GetOrdinal("rechnung_id")),
            r.GetInt32(r.GetOrdinal("stufe")),
            r.GetInt32(r.GetOrdinal("mahnbeleg_id")),
            r.GetInt32(r.GetOrdinal("version")),
            r.IsDBNull(r.GetOrdinal("bearbeitet_von")) ? null : r.GetString(r.GetOrdinal("bearbeitet_von")),
            DateTime.SpecifyKind(r.GetDateTime(r.GetOrdinal("geaendert_am")), DateTimeKind.Utc));
    }

    /// <summary>
    /// bearbeitet_von goes through MahnStufenBelegungRegeln.Kurz, and a null result becomes NULL.
    /// Guid.Empty becomes NULL, as in the dispatch table.
    /// </summary>
    private static void StufenParameter(
        SqlCommand cmd, int firmaId, Guid userId, int rechnungId, int stufe, int mahnbelegId, string? bearbeiter)
    {
        cmd.Parameters.Add("@firma_id", System.Data.SqlDbType.Int).Value = firmaId;
        cmd.Parameters.Add("@rechnung_id", System.Data.SqlDbType.Int).Value = rechnungId;
        cmd.Parameters.Add("@stufe", System.Data.SqlDbType.Int).Value = stufe;
        cmd.Parameters.Add("@mahnbeleg_id", System.Data.SqlDbType.Int).Value = mahnbelegId;
        cmd.Parameters.Add("@bearbeitet_von", System.Data.SqlDbType.NVarChar, 120).Value
            = MahnStufenBelegungRegeln.Kurz(bearbeiter) ?? (object)DBNull.Value;
        cmd.Parameters.Add("@user_id", System.Data.SqlDbType.UniqueIdentifier).Value
            = userId != Guid.Empty ? userId : DBNull.Value;
    }

    /// <summary>Toleranz für Mandanten ohne Stufentabelle.</summary>
    private static bool IstStufenTabelleFehlt(SqlException ex)
        => ex.Number == 208 && ex.Message.Contains(TblStufen, StringComparison.OrdinalIgnoreCase);

    // ─────────────────── Sperrschutz-Katalog (276) ───────────────────

    /// <inheritdoc />
    public async Task<MahnSchutzStatus> PruefeSchutzAsync(System.Threading.CancellationToken ct = default)
    {
        // Prüft im Katalog die Schutzobjekte der Migrationen 275, 276 und 270.
        const string SchutzAbfrageSql = @"
SELECT
  CASE WHEN COL_LENGTH(N'dbo.mahnungen', N'mahnbeleg_id') IS NOT NULL
        AND COL_LENGTH(N'dbo.mahnungen', N'versand_kanal') IS NOT NULL THEN 1 ELSE 0 END AS m275_spalten,
  CASE WHEN EXISTS (SELECT 1 FROM sys.indexes
                     WHERE object_id = OBJECT_ID(N'dbo.mahnungen') AND name = N'ux_mahnungen_firma_mahnbeleg'
                       AND is_unique = 1 AND has_filter = 1 AND is_disabled = 0) THEN 1 ELSE 0 END AS m275_index,
  CASE WHEN OBJECT_ID(N'dbo.mahnbeleg_versand', N'U') IS NOT NULL THEN 1 ELSE 0 END AS m276_tabelle,
  CASE WHEN EXISTS (SELECT 1 FROM sys.key_constraints
                     WHERE parent_object_id = OBJECT_ID(N'dbo.mahnbeleg_versand') AND name = N'ux_mahnbeleg_versand_beleg'
                       AND type = 'UQ') THEN 1 ELSE 0 END AS m276_eindeutig,
  CASE WHEN OBJECT_ID(N'dbo.mahn_vorbereitungen', N'U') IS NOT NULL THEN 1 ELSE 0 END AS m270_tabelle;";
        // Any failure below other than caller cancellation yields NichtGeprueft, never a positive
        // status.
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = SchutzAbfrageSql;
            // The query always returns one row of CASE values, so an empty reader means the
            // catalog answered unexpectedly.
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct))
                return MahnSchutzStatus.NichtGeprueft("Katalog ohne Antwort");
            // Each flag is true only for the value 1. A missing column name would throw, which the
            // general catch converts into NichtGeprueft.
            var m275Spalten = LesBit(r, "m275_spalten");
            var m275Index = LesBit(r, "m275_index");
            var m276Tabelle = LesBit(r, "m276_tabelle");
            var m276Eindeutig = LesBit(r, "m276_eindeutig");
            var m270 = LesBit(r, "m270_tabelle");
            var fehlend = new List<string>();
            if (!m275Spalten) fehlend.Add("275.spalten");
            if (!m275Index) fehlend.Add("275.index");
            // The uniqueness check is reported only when the table exists, so a missing table
            // produces one entry instead of two.
            if (!m276Tabelle) fehlend.Add("276.tabelle");
            else if (!m276Eindeutig) fehlend.Add("276.eindeutig");
            if (!m270) fehlend.Add("270.tabelle");
            // For example, with the columns present, the index missing, and both tables and the
            // constraint present, the result is Aus(false, true, true, ["275.index"]).
            return MahnSchutzStatus.Aus(m275Spalten && m275Index, m276Tabelle && m276Eindeutig, m270, fehlend);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through this token is rethrown. An
            // OperationCanceledException from any other source falls through to NichtGeprueft.
            throw;
        }
        catch (Exception ex)
        {
            // Fail closed: ein nicht prüfbarer Katalog darf den Sperrschutz
            // nicht als ausreichend melden.
            return MahnSchutzStatus.NichtGeprueft(ex.Message);
        }
    }

    // ─────────────────── Mahnung ändern ───────────────────

    public async Task UpdateMahnungAsync(MahnungModel m)
    {
        // The id and the tenant must both match. A wrong id or another tenant's row changes
        // nothing, and no error is raised.
        var fid = GetCtx().FirmaId;
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // beleg_id, rechnungs_nr, the invoice dates, mahnbeleg_id, versand_kanal, firma_id and
        // user_id are not touched by this update.
        cmd.CommandText = $@"
UPDATE dbo.[{TblMahnungen}] SET
  kunden_id = @kunden_id, kunden_name = @kunden_name, offener_betrag = @offener_betrag,
  mahn_gebuehr = @mahn_gebuehr, mahn_stufe = @mahn_stufe, mahn_datum = @mahn_datum,
  zahlungsfrist = @zahlungsfrist, versand_datum = @versand_datum, status = @status, notiz = @notiz
WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", m.Id);
        cmd.Parameters.AddWithValue("@firma_id", fid);
        cmd.Parameters.AddWithValue("@kunden_id", (object?)m.KundenId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kunden_name", m.KundenName);
        cmd.Parameters.AddWithValue("@offener_betrag", m.OffenerBetrag);
        cmd.Parameters.AddWithValue("@mahn_gebuehr", m.MahnGebuehr);
        cmd.Parameters.AddWithValue("@mahn_stufe", m.MahnStufe);
        cmd.Parameters.AddWithValue("@mahn_datum", m.MahnDatum);
        // The deadline is written by the same rule as on insert, so an unknown deadline becomes
        // NULL.
        AddFrist(cmd, m);
        cmd.Parameters.AddWithValue("@versand_datum", (object?)m.VersandDatum ?? DBNull.Value);
        // The enum name is stored as text, and MapMahnung parses it back.
        cmd.Parameters.AddWithValue("@status", m.Status.ToString());
        cmd.Parameters.AddWithValue("@notiz", m.Notiz ?? string.Empty);
        await cmd.ExecuteNonQueryAsync();
    }

    // ─────────────────── Status ───────────────────

    public async Task SetzeStatusAsync(int id, MahnStatus status)
    {
        // The update is scoped by tenant, and an id that does not match affects no row silently.
        var fid = GetCtx().FirmaId;
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE dbo.[" + TblMahnungen + "] SET status = @status WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@status", status.ToString());
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", fid);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<bool> HebeMahnstoppAufAsync(int id, string neueNotiz)
    {
        // The new note is checked before any database access.
        MahnstoppAufhebung.PruefeNotiz(neueNotiz);
        var fid = GetCtx().FirmaId;
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // Bedingte Transition: nur eine stornierte Zeile mit Mahnstopp-Vermerk wird
        // geändert; die Notiz wird als Ganzes ersetzt.
        cmd.CommandText = "UPDATE dbo.[" + TblMahnungen + "] SET notiz = @notiz WHERE id = @id AND firma_id = @firma_id "
            + "AND status = N'Storniert' AND LOWER(notiz) LIKE N'%mahnstopp%';";
        cmd.Parameters.AddWithValue("@notiz", neueNotiz);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", fid);
        // Returns false when the row does not exist, belongs to another tenant, is not Storniert,
        // or has no Mahnstopp note.
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    public async Task DeleteMahnungAsync(int id)
    {
        var fid = GetCtx().FirmaId;
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // The delete is scoped by tenant, and deleting a missing id is a no-op.
        cmd.CommandText = "DELETE FROM dbo.[" + TblMahnungen + "] WHERE id = @id AND firma_id = @firma_id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma_id", fid);
        await cmd.ExecuteNonQueryAsync();
    }

    // ─────────────────── Mahnlauf-Unterstützung ───────────────────

    public async Task<List<int>> GetBelegeWithMahnungenAsync()
    {
        var fid = GetCtx().FirmaId;
        var ids = new List<int>();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // The literal 'Offen' must equal MahnStatus.Offen.ToString(), because statuses are stored
        // as enum names. Each document id appears once, however many open notices it has.
        cmd.CommandText = "SELECT DISTINCT beleg_id FROM dbo.[" + TblMahnungen + "] WHERE firma_id = @firma_id AND status = 'Offen';";
        cmd.Parameters.AddWithValue("@firma_id", fid);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) ids.Add(r.GetInt32(0));
        return ids;
    }

    // ─────────────────── Helfer ───────────────────

    private const string TblMahnungen = "mahnungen";

    /// <summary>
    /// Shared by every SELECT of the notice table. MapMahnung reads each of these names, so
    /// removing one breaks mapping.
    /// </summary>
    private const string Spalten = "id, beleg_id, kunden_id, kunden_name, rechnungs_nr, rechnungsdatum,\r\n       faelligkeitsdatum, offener_betrag, mahn_gebuehr, mahn_stufe,\r\n       mahn_datum, zahlungsfrist, versand_datum, mahnbeleg_id, versand_kanal, status, notiz, firma_id, user_id";
    /// <summary>
    /// Must stay positionally aligned with EinfuegeWerte, and both feed the INSERT in
    /// AddMahnungAsync and the batch in RegistriereVersandAsync.
    /// </summary>
    private const string EinfuegeSpalten = "(beleg_id, kunden_id, kunden_name, rechnungs_nr, rechnungsdatum,\r\n   faelligkeitsdatum, offener_betrag, mahn_gebuehr, mahn_stufe,\r\n   mahn_datum, zahlungsfrist, versand_datum, mahnbeleg_id, versand_kanal, status, notiz, firma_id, user_id)";
    /// <summary>
    /// Every name here must be added by AddParams, or the command fails for the missing parameter.
    /// </summary>
    private const string EinfuegeWerte = "(@beleg_id, @kunden_id, @kunden_name, @rechnungs_nr, @rechnungsdatum,\r\n   @faelligkeitsdatum, @offener_betrag, @mahn_gebuehr, @mahn_stufe,\r\n   @mahn_datum, @zahlungsfrist, @versand_datum, @mahnbeleg_id, @versand_kanal, @status, @notiz, @firma_id, @user_id)";

    private const string TblVersand = "mahnbeleg_versand";
    /// <summary>
    /// The column list for OUTPUT. It must cover every column MapVersand reads.
    /// </summary>
    private const string VersandAusgabe = "INSERTED.id, INSERTED.mahnbeleg_id, INSERTED.vorgang_id, INSERTED.status, INSERTED.zweck,\r\n       INSERTED.arbeitsplatz, INSERTED.bearbeitet_von, INSERTED.user_id, INSERTED.reserviert_am, INSERTED.geaendert_am, INSERTED.version";
    private const string VersandSpalten = "id, mahnbeleg_id, vorgang_id, status, zweck, arbeitsplatz, bearbeitet_von, user_id,\r\n       reserviert_am, geaendert_am, version";

    private const string TblStufen = "mahn_stufen_belegung";
    /// <summary>
    /// Must cover every column StufenBefehlAsync reads, because UPDATE and INSERT results go
    /// through the same mapping.
    /// </summary>
    private const string StufenAusgabe = "INSERTED.id, INSERTED.rechnung_id, INSERTED.stufe, INSERTED.mahnbeleg_id, INSERTED.version,\r\n       INSERTED.bearbeitet_von, INSERTED.geaendert_am";
    private const string StufenSpalten = "id, rechnung_id, stufe, mahnbeleg_id, version, bearbeitet_von, geaendert_am";

    /// <summary>
    /// Binds the full row for inserts. user_id is written unchanged, so Guid.Empty is stored as a
    /// value rather than as NULL.
    /// </summary>
    private static void AddParams(SqlCommand cmd, MahnungModel m, int firmaId, Guid userId)
    {
        cmd.Parameters.AddWithValue("@beleg_id", m.BelegId);
        cmd.Parameters.AddWithValue("@kunden_id", (object?)m.KundenId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kunden_name", m.KundenName);
        cmd.Parameters.AddWithValue("@rechnungs_nr", m.RechnungsNr);
        cmd.Parameters.AddWithValue("@rechnungsdatum", m.Rechnungsdatum);
        cmd.Parameters.AddWithValue("@faelligkeitsdatum", m.Faelligkeitsdatum);
        cmd.Parameters.AddWithValue("@offener_betrag", m.OffenerBetrag);
        cmd.Parameters.AddWithValue("@mahn_gebuehr", m.MahnGebuehr);
        cmd.Parameters.AddWithValue("@mahn_stufe", m.MahnStufe);
        cmd.Parameters.AddWithValue("@mahn_datum", m.MahnDatum);
        AddFrist(cmd, m);
        cmd.Parameters.AddWithValue("@versand_datum", (object?)m.VersandDatum ?? DBNull.Value);
        // Ohne Mahnbeleg → NULL, der Indexfilter hält diese Zeilen mehrfach erfassbar.
        cmd.Parameters.Add("@mahnbeleg_id", System.Data.SqlDbType.Int).Value
            = m.MahnbelegId is { } beleg && beleg > 0 ? beleg : DBNull.Value;
        // Blank text becomes NULL, and other text is stored trimmed. For example, " Post " is
        // stored as "Post".
        cmd.Parameters.Add("@versand_kanal", System.Data.SqlDbType.NVarChar, 20).Value
            = !string.IsNullOrWhiteSpace(m.VersandKanal) ? m.VersandKanal.Trim() : DBNull.Value;
        cmd.Parameters.AddWithValue("@status", m.Status.ToString());
        cmd.Parameters.AddWithValue("@notiz", m.Notiz ?? string.Empty);
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@user_id", userId);
    }

    /// <summary>
    /// Zahlungsfrist aus <c>MahnFrist.Bekannt</c>; NULL = unbekannt.
    /// </summary>
    private static void AddFrist(SqlCommand cmd, MahnungModel m)
    {
        // The parameter type Date stores the day only, without time.
        cmd.Parameters.Add("@zahlungsfrist", System.Data.SqlDbType.Date).Value
            = (object?)MahnFrist.Bekannt(m) ?? DBNull.Value;
    }

    /// <summary>
    /// NULL text columns become empty strings. A status text that names no MahnStatus member maps
    /// to MahnStatus.Offen.
    /// </summary>
    private static MahnungModel MapMahnung(SqlDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        BelegId = r.GetInt32(r.GetOrdinal("beleg_id")),
        KundenId = r.IsDBNull(r.GetOrdinal("kunden_id")) ? null : r.GetInt32(r.GetOrdinal("kunden_id")),
        KundenName = r.IsDBNull(r.GetOrdinal("kunden_name")) ? string.Empty : r.GetString(r.GetOrdinal("kunden_name")),
        RechnungsNr = r.IsDBNull(r.GetOrdinal("rechnungs_nr")) ? string.Empty : r.GetString(r.GetOrdinal("rechnungs_nr")),
        Rechnungsdatum = r.GetDateTime(r.GetOrdinal("rechnungsdatum")),
        Faelligkeitsdatum = r.GetDateTime(r.GetOrdinal("faelligkeitsdatum")),
        OffenerBetrag = r.GetDecimal(r.GetOrdinal("offener_betrag")),
        MahnGebuehr = r.GetDecimal(r.GetOrdinal("mahn_gebuehr")),
        MahnStufe = r.GetInt32(r.GetOrdinal("mahn_stufe")),
        MahnDatum = r.GetDateTime(r.GetOrdinal("mahn_datum")),
        Zahlungsfrist = r.IsDBNull(r.GetOrdinal("zahlungsfrist")) ? (DateTime?)null : r.GetDateTime(r.GetOrdinal("zahlungsfrist")),
        VersandDatum = r.IsDBNull(r.GetOrdinal("versand_datum")) ? (DateTime?)null : r.GetDateTime(r.GetOrdinal("versand_datum")),
        MahnbelegId = r.IsDBNull(r.GetOrdinal("mahnbeleg_id")) ? (int?)null : r.GetInt32(r.GetOrdinal("mahnbeleg_id")),
        VersandKanal = r.IsDBNull(r.GetOrdinal("versand_kanal")) ? null : r.GetString(r.GetOrdinal("versand_kanal")),
        Status = Enum.TryParse<MahnStatus>(r.GetString(r.GetOrdinal("status")), out var s) ? s : MahnStatus.Offen,
        Notiz = r.IsDBNull(r.GetOrdinal("notiz")) ? string.Empty : r.GetString(r.GetOrdinal("notiz")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        UserId = r.GetGuid(r.GetOrdinal("user_id")),
    };

    /// <summary>
    /// The probe's CASE expressions yield int, so the value is read with GetInt32, not as a
    /// boolean.
    /// </summary>
    private static bool LesBit(SqlDataReader r, string spalte)
        => r.GetInt32(r.GetOrdinal(spalte)) == 1;
}
