/*
 * Stores and reads receivables-analysis sessions, their per-invoice cases, cached document
 * extracts and notes in SQL Server. Each public operation opens its own connection from the
 * factory, and every query is scoped to the firm id the provider returns at call time. Updates of
 * sessions, cases and notes use optimistic concurrency: the UPDATE matches only when the stored
 * version equals the expected one, raises it by one and returns the new row through OUTPUT
 * INSERTED; otherwise the current row comes back as Konflikt. Sessions by key, cases per invoice,
 * extracts per hash and version, and proposed notes are first looked up, and an existing row is
 * returned or kept instead of a second one. On SQL error 208 (invalid object name, as for a
 * missing table), reads return null or empty results and most writes return NichtVerfuegbar. Rows
 * are mapped by column name in the Lies* helpers, and small typed helpers bind parameters, turning
 * null into DBNull.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Forderungsanalyse;
using VermerkL = BribeRio.SharedModels.Forderungsanalyse.ForderungVermerk;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Server-Fassung von <see cref="IForderungsanalyseRepository"/>.
/// </summary>
public sealed class SqlForderungsanalyseRepository : IForderungsanalyseRepository
{
    /// <summary>
    /// Column list shared by every session SELECT and, through Ausgabe, by the OUTPUT clauses of
    /// the session INSERT and UPDATE. LiesSitzung reads each of these columns by name, so a column
    /// dropped from here makes that mapping throw at read time. The order of the names does not
    /// matter.
    /// </summary>
    private const string SitzungSpalten =
        "id, firma_id, schluessel, titel, auswahlart, auswahl_json, stichtag, status, erwartet, ocr_erlaubt, "
        + "zusammenfassung_json, daten_stand, lease_bis, lease_von, angelegt_von, user_id, angelegt_am, geaendert_am, geaendert_von, version";

    /// <summary>
    /// Columns for every case SELECT and for the case UPDATE's OUTPUT, matched by name in LiesFall.
    /// The INSERT in LegeFaelleAnAsync lists its own columns and returns no row, so id, angelegt_am
    /// and geaendert_am are left to the table there.
    /// </summary>
    private const string FallSpalten =
        "id, firma_id, sitzung_id, rechnung_id, rechnung_nr, kunde_id, kunde_name, waehrung, bearbeitungsstand, grund, offen, offen_liste, faellig,"
        + " tage_ueberfaellig, einteilung, naechste_aktion, stufe, fallgruppe, prioritaet, quellenstand, veraltet, eingaben_hash, ausgewertet_am,"
        + " beleg_geprueft_am, daten_json, version, angelegt_am, geaendert_am";

    /// <summary>
    /// Extract columns read back by LiesExtrakt; id and erzeugt_am are not written by
    /// SpeichereExtraktAsync and come from the table.
    /// </summary>
    private const string ExtraktSpalten =
        "id, firma_id, sha256, extraktor_version, seiten, gelesene_seiten, textschicht, ocr, felder_json, text, erzeugt_am";

    /// <summary>
    /// Note columns used by every note SELECT and, via Ausgabe, by the OUTPUT of the note INSERT
    /// and UPDATE; LiesVermerk needs each of them.
    /// </summary>
    private const string VermerkSpalten =
        "id, firma_id, rechnung_id, kunde_id, art, unterart, status, betrag, datum, zustaendig_user_id, zustaendig_name, text, quelle_art, quelle_id,"
        + " quelle_datum, quelle_seite, quelle_auszug, herkunft, sitzung_id, angelegt_von, user_id, angelegt_am, geaendert_von, geaendert_am, version";

    /// <summary>SQL Server 208: Objekt (Tabelle oder Index) ist ungültig.</summary>
    private const int UngueltigerObjektname = 208;

    private const int IdsJeAbfrage = 1000;

    /// <summary>
    /// Called once per public operation. The connection it returns is opened and disposed inside
    /// that operation, so no connection is shared between calls.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Read at the start of each operation. Every SELECT, INSERT and UPDATE filters on or stamps
    /// firma_id with this value, so a row of another firm is neither seen nor changed, and an id
    /// from another firm behaves like a missing id.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    /// <summary>
    /// Supplies user_id for newly created sessions and notes; a null result is stored as SQL NULL.
    /// It is not consulted on updates.
    /// </summary>
    private readonly Func<Guid?> _userIdProvider;
    /// <summary>
    /// Optional source of the signed-in user's name, which Wer prefers over the name carried in the
    /// model. When it is null, Wer uses the model value alone.
    /// </summary>
    private readonly Func<string?>? _benutzerName;

    /// <summary>
    /// The three required delegates are checked here, so a missing one fails at construction
    /// instead of on the first database call; benutzerName may be left out.
    /// </summary>
    public SqlForderungsanalyseRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider,
        Func<string?>? benutzerName = null)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        _benutzerName = benutzerName;
    }

    /// <summary>
    /// Asks SQL Server whether all four tables exist as user tables (OBJECT_ID with type U) and
    /// returns true only when each one does; a missing table yields false, not an exception. This
    /// method catches no SqlException, so a failing connection reaches the caller.
    /// </summary>
    public async Task<bool> IstBereitAsync(CancellationToken ct = default)
    {
        await using SqlConnection con = _connectionFactory();
        await con.OpenAsync(ct);
        await using SqlCommand cmd = con.CreateCommand();
        cmd.CommandText = """
SELECT CASE WHEN OBJECT_ID(N'dbo.forderungsanalyse_sitzungen', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.forderungsanalyse_faelle', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.forderungsanalyse_extrakte', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.forderung_vermerke', N'U') IS NOT NULL
            THEN 1 ELSE 0 END;
""";
        object? wert = await cmd.ExecuteScalarAsync(ct);
        // The CASE yields only 0 or 1, so converting the scalar and comparing it with 1 is enough.
        return Convert.ToInt32(wert) == 1;
    }

    /// <summary>
    /// Creates a session unless the firm already has one with the same Schluessel; that stored
    /// session is then returned unchanged as Geschrieben, without a second row. A new session
    /// starts at version 1, with creator and last editor both taken from Wer.
    /// </summary>
    public async Task<ForderungsSchreibergebnis<ForderungsSitzung>> LegeSitzungAnAsync(
        ForderungsSitzung neu,
        CancellationToken ct = default)
    {
        try
        {
            int firma = _firmaIdProvider();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);

            // Derselbe Schlüssel liefert die bestehende Sitzung.
            ForderungsSitzung? vorhanden = await LiesSitzungNachSchluesselAsync(con, firma, neu.Schluessel, ct);
            if (vorhanden is not null)
                return Geschrieben(vorhanden);

            // The key lookup has already disposed its reader, so the connection has only one open
            // reader when this command runs.
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText =
$"""
INSERT INTO dbo.forderungsanalyse_sitzungen
       (firma_id, schluessel, titel, auswahlart, auswahl_json, stichtag, status, erwartet, ocr_erlaubt,
        zusammenfassung_json, daten_stand, lease_bis, lease_von, angelegt_von, user_id, geaendert_von, version)
OUTPUT {Ausgabe(SitzungSpalten)}
VALUES (@firma, @schluessel, @titel, @auswahlart, @auswahl, @stichtag, @status, @erwartet, @ocr, @zusammenfassung,
        @datenStand, @leaseBis, @leaseVon, @wer, @user, @wer, 1);
""";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@schluessel", neu.Schluessel);
            // Kurz cuts the title to its first 200 characters; a null title is stored as an empty
            // string, not as NULL.
            cmd.Parameters.AddWithValue("@titel", Kurz(neu.Titel, 200) ?? string.Empty);
            cmd.Parameters.AddWithValue("@auswahlart", neu.Auswahlart ?? string.Empty);
            cmd.Parameters.AddWithValue("@auswahl", neu.AuswahlJson ?? "{}");
            // Only the calendar date of Stichtag is sent; the time of day is dropped.
            cmd.Parameters.AddWithValue("@stichtag", neu.Stichtag.Date);
            // A blank or whitespace-only status falls back to ForderungsSitzungStatus.Erstellt.
            cmd.Parameters.AddWithValue("@status", string.IsNullOrWhiteSpace(neu.Status) ? ForderungsSitzungStatus.Erstellt : neu.Status);
            cmd.Parameters.AddWithValue("@erwartet", neu.Erwartet);
            cmd.Parameters.AddWithValue("@ocr", neu.OcrErlaubt);
            Text(cmd, "@zusammenfassung", neu.ZusammenfassungJson);
            Zeit(cmd, "@datenStand", neu.DatenStand);
            Zeit(cmd, "@leaseBis", neu.LeaseBis);
            Text(cmd, "@leaseVon", Kurz(neu.LeaseVon, 200));
            // The same @wer value fills both angelegt_von and geaendert_von in the VALUES list, so
            // a new session shows its creator as its last editor.
            Text(cmd, "@wer", Kurz(Wer(neu.AngelegtVon), 200));
            // A null user id from the provider is sent as DBNull, so user_id stays NULL.
            if (_userIdProvider() is { } u) cmd.Parameters.AddWithValue("@user", u); else cmd.Parameters.AddWithValue("@user", DBNull.Value);

            await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
            // OUTPUT INSERTED returns the new row with the values the table fills in, such as id
            // and angelegt_am.
            if (!await r.ReadAsync(ct))
                throw new InvalidOperationException("Die Forderungssitzung wurde angelegt, aber nicht zurückgeliefert.");
            return Geschrieben(LiesSitzung(r));
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            // Error 208 means an object named in the command does not exist; the caller gets
            // NichtVerfuegbar with no value instead of an exception.
            return NichtVerfuegbar<ForderungsSitzung>();
        }
    }

    /// <summary>
    /// Returns the session with this id in the current firm, or null when it does not exist,
    /// belongs to another firm or the table is missing.
    /// </summary>
    public async Task<ForderungsSitzung?> SitzungAsync(long id, CancellationToken ct = default)
    {
        int firma = _firmaIdProvider();
        try
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            return await LiesSitzungAsync(con, firma, id, ct);
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            // A missing table looks the same to the caller as an unknown session.
            return null;
        }
    }

    /// <summary>
    /// Returns the newest sessions first, by descending id, limited to hoechstens rows. A limit of
    /// zero or less returns an empty list without touching the database.
    /// </summary>
    public async Task<IReadOnlyList<ForderungsSitzung>> SitzungenAsync(int hoechstens, CancellationToken ct = default)
    {
        if (hoechstens <= 0)
            return [];
        int firma = _firmaIdProvider();
        try
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            await using SqlCommand cmd = con.CreateCommand();
            // TOP takes a parameter here, so the limit is bound as a value and not formatted into
            // the SQL text.
            cmd.CommandText = $"SELECT TOP (@n) {SitzungSpalten} FROM dbo.forderungsanalyse_sitzungen WHERE firma_id = @firma ORDER BY id DESC;";
            cmd.Parameters.AddWithValue("@n", hoechstens);
            cmd.Parameters.AddWithValue("@firma", firma);
            var liste = new List<ForderungsSitzung>();
            await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                liste.Add(LiesSitzung(r));
            return liste;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return [];
        }
    }

    /// <summary>
    /// Optimistic update of a session: the row changes only when its stored version equals
    /// erwarteteVersion, and version then rises by one. Only titel, status, erwartet,
    /// zusammenfassung_json, daten_stand, lease_bis and lease_von change; schluessel, the
    /// selection, stichtag, ocr_erlaubt, angelegt_von and user_id keep their stored values.
    /// Example: with the stored version 4 and 4 passed, the row is saved as version 5 and returned
    /// as Geschrieben; with 3 passed, the result is Konflikt with the stored version 4 row.
    /// </summary>
    public async Task<ForderungsSchreibergebnis<ForderungsSitzung>> SchreibeSitzungAsync(
        ForderungsSitzung neu,
        int erwarteteVersion,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(neu);
        int firma = _firmaIdProvider();
        try
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            // The command and its reader sit in their own block, so both are disposed before the
            // conflict read below runs a second command on the same connection.
            await using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.CommandText =
$"""
UPDATE dbo.forderungsanalyse_sitzungen
   SET titel = @titel, status = @status, erwartet = @erwartet, zusammenfassung_json = @zusammenfassung,
       daten_stand = @datenStand, lease_bis = @leaseBis, lease_von = @leaseVon,
       geaendert_von = @wer, geaendert_am = SYSDATETIME(), version = version + 1
OUTPUT {Ausgabe(SitzungSpalten)}
 WHERE id = @id AND firma_id = @firma AND version = @version;
""";
                cmd.Parameters.AddWithValue("@titel", Kurz(neu.Titel, 200) ?? string.Empty);
                // Unlike creation, a null status is written as an empty string and not replaced by
                // a default.
                cmd.Parameters.AddWithValue("@status", neu.Status ?? string.Empty);
                cmd.Parameters.AddWithValue("@erwartet", neu.Erwartet);
                Text(cmd, "@zusammenfassung", neu.ZusammenfassungJson);
                Zeit(cmd, "@datenStand", neu.DatenStand);
                Zeit(cmd, "@leaseBis", neu.LeaseBis);
                Text(cmd, "@leaseVon", Kurz(neu.LeaseVon, 200));
                // geaendert_von comes from Wer(GeaendertVon), so the signed-in name wins over the
                // model's; geaendert_am is set from the server clock inside the statement.
                Text(cmd, "@wer", Kurz(Wer(neu.GeaendertVon), 200));
                cmd.Parameters.AddWithValue("@id", neu.Id);
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.AddWithValue("@version", erwarteteVersion);

                await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
                // The OUTPUT row holds the values after the update, including the new version.
                if (await r.ReadAsync(ct))
                    return Geschrieben(LiesSitzung(r));
            }

            // No row came back. Either the version moved on, or the id does not exist in this
            // firm. The caller gets Konflikt with the current row, or with null when the row does
            // not exist.
            return new ForderungsSchreibergebnis<ForderungsSitzung>(
                ForderungsSchreibart.Konflikt,
                await LiesSitzungAsync(con, firma, neu.Id, ct));
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return NichtVerfuegbar<ForderungsSitzung>();
        }
    }

    /// <summary>
    /// Returns all cases of one session in the firm, in ascending id order; an unknown session
    /// gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ForderungsFall>> FaelleAsync(long sitzungId, CancellationToken ct = default)
    {
        int firma = _firmaIdProvider();
        try
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = $"SELECT {FallSpalten} FROM dbo.forderungsanalyse_faelle WHERE firma_id = @firma AND sitzung_id = @sitzung ORDER BY id;";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@sitzung", sitzungId);
            var liste = new List<ForderungsFall>();
            await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                liste.Add(LiesFall(r));
            return liste;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return [];
        }
    }

    /// <summary>
    /// Adds cases to an existing session inside one serializable transaction and returns how many
    /// rows were actually inserted. A case whose invoice already has a row in this session is
    /// skipped, so rerunning with the same list inserts nothing and returns 0. An empty list or a
    /// missing table also gives 0. If the session is missing, a case is null or an insert fails,
    /// the exception leaves the transaction uncommitted, and disposing it rolls back every insert
    /// of this call.
    /// </summary>
    public async Task<int> LegeFaelleAnAsync(long sitzungId, IReadOnlyList<ForderungsFall> neue, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(neue);
        if (neue.Count == 0)
            return 0;
        int firma = _firmaIdProvider();
        try
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            // Serializable isolation keeps the locks of the existence checks until commit. Two
            // concurrent calls for the same session and invoice therefore run one after the other,
            // and the later one sees the earlier one's row.
            await using SqlTransaction tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.Serializable, ct);

            // Den festen Bestand zugleich anlegen und gegen das Löschen der Sitzung verriegeln.
            await using (SqlCommand pruefen = con.CreateCommand())
            {
                pruefen.Transaction = tx;
                // COUNT(*) is 1 for an existing session of this firm and 0 otherwise, including
                // when the id belongs to another firm. Any value other than 1 aborts before a case
                // is written.
                pruefen.CommandText = "SELECT COUNT(*) FROM dbo.forderungsanalyse_sitzungen WITH (UPDLOCK, HOLDLOCK) WHERE id = @id AND firma_id = @firma;";
                pruefen.Parameters.AddWithValue("@id", sitzungId);
                pruefen.Parameters.AddWithValue("@firma", firma);
                if (Convert.ToInt32(await pruefen.ExecuteScalarAsync(ct)) != 1)
                    throw new InvalidOperationException($"Die Sitzung {sitzungId} gibt es in dieser Firma nicht.");
            }

            // Sum of the 0 or 1 that each insert batch reports. Example: five cases of which two
            // invoices already exist in the session give 3.
            int angelegt = 0;
            foreach (ForderungsFall fall in neue)
            {
                // A null entry throws in the middle of the loop; the earlier inserts of this call
                // are then rolled back with the uncommitted transaction.
                ArgumentNullException.ThrowIfNull(fall);
                await using SqlCommand anlegen = con.CreateCommand();
                anlegen.Transaction = tx;
                // The batch checks under a range lock for a row with the same firm, session and
                // invoice and inserts only when none exists. @neu takes @@ROWCOUNT of the insert,
                // so SELECT @neu returns 1 for an insert and 0 for a skip. Two cases in one list
                // with the same RechnungId therefore insert one row, because the second check sees
                // the first insert inside the same transaction.
                anlegen.CommandText =
$"""
DECLARE @neu INT = 0;
IF NOT EXISTS (SELECT 1 FROM dbo.forderungsanalyse_faelle WITH (UPDLOCK, HOLDLOCK)
                WHERE firma_id = @firma AND sitzung_id = @sitzung AND rechnung_id = @rechnung)
BEGIN
    INSERT INTO dbo.forderungsanalyse_faelle
           (firma_id, sitzung_id, rechnung_id, rechnung_nr, kunde_id, kunde_name, waehrung, bearbeitungsstand, grund,
            offen, offen_liste, faellig, tage_ueberfaellig, einteilung, naechste_aktion, stufe, fallgruppe, prioritaet,
            quellenstand, veraltet, eingaben_hash, ausgewertet_am, beleg_geprueft_am, daten_json, version)
    VALUES (@firma, @sitzung, @rechnung, @nr, @kunde, @kundeName, @waehrung, @stand, @grund,
            @offen, @offenListe, @faellig, @tage, @einteilung, @aktion, @stufe, @gruppe, @prioritaet,
            @quellen, @veraltet, @hash, @ausgewertet, @belegGeprueft, @daten, 1);
    SET @neu = @@ROWCOUNT;
END
SELECT @neu;
""";
                anlegen.Parameters.AddWithValue("@firma", firma);
                anlegen.Parameters.AddWithValue("@sitzung", sitzungId);
                anlegen.Parameters.AddWithValue("@rechnung", fall.RechnungId);
                // FallWerte binds all remaining values; its parameter names must match both this
                // INSERT and the UPDATE in SchreibeFallAsync.
                FallWerte(anlegen, fall);
                angelegt += Convert.ToInt32(await anlegen.ExecuteScalarAsync(ct));
            }

            // Without this commit nothing from the loop persists. The transaction is disposed when
            // the method ends, and an uncommitted one rolls back.
            await tx.CommitAsync(ct);
            return angelegt;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return 0;
        }
    }

    /// <summary>
    /// Optimistic update of one case, following the same pattern as SchreibeSitzungAsync: the
    /// stored version must equal erwarteteVersion, which then rises by one. firma_id, sitzung_id
    /// and rechnung_id are not in the SET list, so a case stays bound to its session and invoice.
    /// </summary>
    public async Task<ForderungsSchreibergebnis<ForderungsFall>> SchreibeFallAsync(
        ForderungsFall neu,
        int erwarteteVersion,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(neu);
        int firma = _firmaIdProvider();
        try
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            // The block closes the reader before LiesFallAsync reuses the connection.
            await using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.CommandText =
$"""
UPDATE dbo.forderungsanalyse_faelle
   SET rechnung_nr = @nr, kunde_id = @kunde, kunde_name = @kundeName, waehrung = @waehrung, bearbeitungsstand = @stand,
       grund = @grund, offen = @offen, offen_liste = @offenListe, faellig = @faellig, tage_ueberfaellig = @tage,
       einteilung = @einteilung, naechste_aktion = @aktion, stufe = @stufe, fallgruppe = @gruppe, prioritaet = @prioritaet,
       quellenstand = @quellen, veraltet = @veraltet, eingaben_hash = @hash, ausgewertet_am = @ausgewertet,
       beleg_geprueft_am = @belegGeprueft, daten_json = @daten, geaendert_am = SYSDATETIME(), version = version + 1
OUTPUT {Ausgabe(FallSpalten)}
 WHERE id = @id AND firma_id = @firma AND version = @version;
""";
                FallWerte(cmd, neu);
                cmd.Parameters.AddWithValue("@id", neu.Id);
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.AddWithValue("@version", erwarteteVersion);

                await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
                if (await r.ReadAsync(ct))
                    return Geschrieben(LiesFall(r));
            }

            // A stale version or an id unknown in this firm gives Konflikt with the stored case,
            // or with null when no such case exists.
            return new ForderungsSchreibergebnis<ForderungsFall>(
                ForderungsSchreibart.Konflikt,
                await LiesFallAsync(con, firma, neu.Id, ct));
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return NichtVerfuegbar<ForderungsFall>();
        }
    }

    /// <summary>
    /// Looks up a cached extract by firm, normalized hash and extractor version; a blank hash
    /// returns null without a query. Each extractor version is a separate entry, so a lookup with a
    /// higher version misses extracts stored under an earlier one.
    /// </summary>
    public async Task<ForderungsExtrakt?> ExtraktAsync(string sha256, int extraktorVersion, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sha256))
            return null;
        int firma = _firmaIdProvider();
        try
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = $"SELECT {ExtraktSpalten} FROM dbo.forderungsanalyse_extrakte WHERE firma_id = @firma AND sha256 = @sha AND extraktor_version = @version;";
            cmd.Parameters.AddWithValue("@firma", firma);
            // The hash is normalized here the same way as in SpeichereExtraktAsync, so an
            // upper-case hash finds the row that was written in lower case.
            cmd.Parameters.AddWithValue("@sha", Kennung(sha256));
            cmd.Parameters.AddWithValue("@version", extraktorVersion);
            await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
            return await r.ReadAsync(ct) ? LiesExtrakt(r) : null;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return null;
        }
    }

    /// <summary>
    /// Stores an extract only when no row with the same firm, normalized hash and extractor version
    /// exists. An existing entry is left untouched, so the first stored result for a key stays. An
    /// error that DbUniqueViolation.IstSqlNummer matches, and a missing table, are both swallowed,
    /// so the method returns normally in either case.
    /// </summary>
    public async Task SpeichereExtraktAsync(ForderungsExtrakt eintrag, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(eintrag);
        int firma = _firmaIdProvider();
        try
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText =
"""
IF NOT EXISTS (SELECT 1 FROM dbo.forderungsanalyse_extrakte WITH (UPDLOCK, HOLDLOCK)
                WHERE firma_id = @firma AND sha256 = @sha AND extraktor_version = @version)
    INSERT INTO dbo.forderungsanalyse_extrakte
           (firma_id, sha256, extraktor_version, seiten, gelesene_seiten, textschicht, ocr, felder_json, text)
    VALUES (@firma, @sha, @version, @seiten, @gelesen, @textschicht, @ocr, @felder, @text);
""";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@sha", Kennung(eintrag.Sha256));
            cmd.Parameters.AddWithValue("@version", eintrag.ExtraktorVersion);
            cmd.Parameters.AddWithValue("@seiten", eintrag.Seiten);
            cmd.Parameters.AddWithValue("@gelesen", eintrag.GeleseneSeiten);
            cmd.Parameters.AddWithValue("@textschicht", eintrag.Textschicht);
            cmd.Parameters.AddWithValue("@ocr", eintrag.Ocr);
            Text(cmd, "@felder", eintrag.FelderJson);
            // Text longer than 60000 characters is cut to its first 60000.
            Text(cmd, "@text", Kurz(eintrag.Text, 60000));
            // The statement returns no row, so the caller cannot tell a stored entry from a
            // skipped duplicate.
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException ex) when (DbUniqueViolation.IstSqlNummer(ex.Number))
        {
            // Ein anderer Aufruf war schneller; der Eintrag zu diesem Schlüssel liegt bereits vor.
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
        }
    }

    /// <summary>
    /// Returns notes of the firm filtered by invoice ids, customer ids or both. With both arguments
    /// null it returns every note of the firm. With an empty collection and the other argument null
    /// it returns an empty list, since no chunk is queried. A note that matches through both its
    /// invoice and its customer appears once, and the result is ordered by id.
    /// </summary>
    public async Task<IReadOnlyList<ForderungVermerk>> VermerkeAsync(
        IReadOnlyCollection<int>? rechnungIds,
        IReadOnlyCollection<int>? kundeIds,
        CancellationToken ct = default)
    {
        int firma = _firmaIdProvider();
        try
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            // Both null means no filter at all, which differs from passing two empty collections.
            if (rechnungIds is null && kundeIds is null)
                return await LiesVermerkeAsync(con, firma, null, null, ct);

            // Keyed by note id, so hits from the invoice pass and the customer pass merge without
            // duplicates; a later hit for the same id replaces the earlier one.
            var gefunden = new Dictionary<long, ForderungVermerk>();
            // The column name comes only from these two literals; LiesVermerkeAsync splices it
            // into the SQL text as it stands.
            foreach ((string spalte, IReadOnlyCollection<int>? ids) in new[]
                     {
                         ("rechnung_id", rechnungIds),
                         ("kunde_id", kundeIds)
                     })
            {
                if (ids is null)
                    continue;
                // Distinct drops repeated ids before chunking, so a list holding 1500 copies of
                // one id becomes a single query with one id parameter.
                foreach (int[] chunk in ids.Distinct().Chunk(IdsJeAbfrage))
                {
                    // Each chunk runs as its own query on the same connection; the previous reader
                    // is already closed, because LiesVermerkeAsync disposes it before returning.
                    IReadOnlyList<ForderungVermerk> treffer = await LiesVermerkeAsync(con, firma, spalte, chunk, ct);
                    foreach (ForderungVermerk treffer2 in treffer)
                        gefunden[treffer2.Id] = treffer2;
                }
            }

            // Sorting by id gives the merged result a fixed order, since the dictionary's order is
            // not defined.
            return gefunden.Values.OrderBy(v => v.Id).ToList();
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return [];
        }
    }

    /// <summary>
    /// Records a proposed note only once. If a note with the same firm, invoice, customer, art,
    /// unterart, quelle_art and quelle_id exists, that stored note is returned unchanged as
    /// Geschrieben, whatever its status. Otherwise a copy of the input is inserted with status
    /// "vorschlag". Betrag, text, datum and the other fields play no part in the match. Both steps
    /// run in one serializable transaction, so a concurrent proposal with the same key waits and
    /// then finds the row.
    /// </summary>
    public async Task<ForderungsSchreibergebnis<ForderungVermerk>> SchlageVermerkVorAsync(
        ForderungVermerk neu,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(neu);
        int firma = _firmaIdProvider();
        try
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            await using SqlTransaction tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.Serializable, ct);

            // Derselbe Vorschlag – zugleich dieselbe Empfehlung, offene Information oder Konsolidierung
            // – kommt bei jedem erneuten Lauf wieder. Er liegt darum nur einmal in der Leitung.
            ForderungVermerk? vorhanden;
            await using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                // Each nullable key part uses "equal or both NULL", because a plain = never
                // matches NULL; a proposal without an invoice id thus matches a note without one.
                // UPDLOCK with HOLDLOCK locks the searched range until commit, even when no row is
                // found. TOP (1) with ORDER BY id picks the lowest id when several notes match.
                cmd.CommandText =
$"""
SELECT TOP (1) {VermerkSpalten}
  FROM dbo.forderung_vermerke WITH (UPDLOCK, HOLDLOCK)
 WHERE firma_id = @firma
   AND (rechnung_id = @rechnung OR (rechnung_id IS NULL AND @rechnung IS NULL))
   AND (kunde_id = @kunde OR (kunde_id IS NULL AND @kunde IS NULL))
   AND art = @art
   AND (unterart = @unterart OR (unterart IS NULL AND @unterart IS NULL))
   AND (quelle_art = @quelleArt OR (quelle_art IS NULL AND @quelleArt IS NULL))
   AND (quelle_id = @quelleId OR (quelle_id IS NULL AND @quelleId IS NULL))
 ORDER BY id;
""";
                cmd.Parameters.AddWithValue("@firma", firma);
                Zahl(cmd, "@rechnung", neu.RechnungId);
                Zahl(cmd, "@kunde", neu.KundeId);
                // A null Art is matched as an empty string, the same value FuegeVermerkEinAsync
                // writes for a null Art.
                cmd.Parameters.Add("@art", SqlDbType.NVarChar, 20).Value = neu.Art ?? string.Empty;
                cmd.Parameters.Add("@unterart", SqlDbType.NVarChar, 40).Value = (object?)neu.Unterart ?? DBNull.Value;
                cmd.Parameters.Add("@quelleArt", SqlDbType.NVarChar, 20).Value = (object?)neu.QuelleArt ?? DBNull.Value;
                cmd.Parameters.Add("@quelleId", SqlDbType.NVarChar, 64).Value = (object?)neu.QuelleId ?? DBNull.Value;

                await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
                vorhanden = await r.ReadAsync(ct) ? LiesVermerk(r) : null;
            }

            if (vorhanden is not null)
            {
                // Committing releases the lock even though nothing was written; the existing row
                // is the result.
                await tx.CommitAsync(ct);
                return Geschrieben(vorhanden);
            }

            // The insert works on a copy, so the caller's object keeps its own status. The copy
            // goes through FuegeVermerkEinAsync with the same transaction, so the insert is
            // covered by the range lock taken above.
            VermerkL kopie = neu.Kopie();
            kopie.Status = "vorschlag";
            ForderungVermerk eingefuegt = await FuegeVermerkEinAsync(con, tx, firma, kopie, ct);
            await tx.CommitAsync(ct);
            return Geschrieben(eingefuegt);
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return NichtVerfuegbar<ForderungVermerk>();
        }
    }

    /// <summary>
    /// Inserts a note with no duplicate check and no transaction, so each call adds a new row; the
    /// status is stored as given.
    /// </summary>
    public async Task<ForderungsSchreibergebnis<ForderungVermerk>> LegeVermerkAnAsync(
        ForderungVermerk neu,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(neu);
        int firma = _firmaIdProvider();
        try
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            // Passing null as the transaction runs the insert on its own.
            ForderungVermerk eingefuegt = await FuegeVermerkEinAsync(con, null, firma, neu, ct);
            return Geschrieben(eingefuegt);
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return NichtVerfuegbar<ForderungVermerk>();
        }
    }

    /// <summary>
    /// Optimistic update of a note: only status, betrag, datum, the assignee fields and text
    /// change, together with geaendert_von, geaendert_am and version. The invoice, customer, art,
    /// source fields, herkunft and sitzung_id stay as inserted.
    /// </summary>
    public async Task<ForderungsSchreibergebnis<ForderungVermerk>> SchreibeVermerkAsync(
        ForderungVermerk neu,
        int erwarteteVersion,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(neu);
        int firma = _firmaIdProvider();
        try
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            await using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.CommandText =
$"""
UPDATE dbo.forderung_vermerke
   SET status = @status, betrag = @betrag, datum = @datum, zustaendig_user_id = @zustaendigId,
       zustaendig_name = @zustaendigName, text = @text, geaendert_von = @wer, geaendert_am = SYSDATETIME(),
       version = version + 1
OUTPUT {Ausgabe(VermerkSpalten)}
 WHERE id = @id AND firma_id = @firma AND version = @version;
""";
                cmd.Parameters.AddWithValue("@status", neu.Status ?? string.Empty);
                // Betrag rounds to two decimal places before binding, so 10.005 is stored as
                // 10.01.
                Betrag(cmd, "@betrag", neu.Betrag);
                Tag(cmd, "@datum", neu.Datum);
                GuidWert(cmd, "@zustaendigId", neu.ZustaendigUserId);
                Text(cmd, "@zustaendigName", Kurz(neu.ZustaendigName, 200));
                // Text longer than 1000 characters is cut to 1000, the same limit as on insert.
                Text(cmd, "@text", Kurz(neu.Text, 1000));
                Text(cmd, "@wer", Kurz(Wer(neu.GeaendertVon), 200));
                cmd.Parameters.AddWithValue("@id", neu.Id);
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.AddWithValue("@version", erwarteteVersion);

                await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
                if (await r.ReadAsync(ct))
                    return Geschrieben(LiesVermerk(r));
            }

            // A stale version or unknown id gives Konflikt with the current note, or with null
            // when the id does not exist in this firm.
            return new ForderungsSchreibergebnis<ForderungVermerk>(
                ForderungsSchreibart.Konflikt,
                await LiesVermerkAsync(con, firma, neu.Id, ct));
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return NichtVerfuegbar<ForderungVermerk>();
        }
    }

    /// <summary>
    /// Shared insert for LegeVermerkAnAsync, which passes no transaction, and
    /// SchlageVermerkVorAsync, which passes its serializable one. The stored row is returned from
    /// OUTPUT INSERTED, with id and timestamps filled by the table and version 1. The creator name
    /// comes from Wer, and user_id comes from the provider rather than from the model's UserId.
    /// </summary>
    private async Task<ForderungVermerk> FuegeVermerkEinAsync(
        SqlConnection con,
        SqlTransaction? tx,
        int firma,
        ForderungVermerk neu,
        CancellationToken ct)
    {
        string? wer = Kurz(Wer(neu.AngelegtVon), 200);
        await using SqlCommand cmd = con.CreateCommand();
        // A null transaction leaves the command outside any transaction, which fits the connection
        // LegeVermerkAnAsync opens without one.
        cmd.Transaction = tx;
        cmd.CommandText =
$"""
INSERT INTO dbo.forderung_vermerke
       (firma_id, rechnung_id, kunde_id, art, unterart, status, betrag, datum, zustaendig_user_id, zustaendig_name, text,
        quelle_art, quelle_id, quelle_datum, quelle_seite, quelle_auszug, herkunft, sitzung_id, angelegt_von, user_id,
        geaendert_von, version)
OUTPUT {Ausgabe(VermerkSpalten)}
VALUES (@firma, @rechnung, @kunde, @art, @unterart, @status, @betrag, @datum, @zustaendigId, @zustaendigName, @text,
        @quelleArt, @quelleId, @quelleDatum, @quelleSeite, @quelleAuszug, @herkunft, @sitzung, @wer, @user, @wer, 1);
""";
        cmd.Parameters.AddWithValue("@firma", firma);
        Zahl(cmd, "@rechnung", neu.RechnungId);
        Zahl(cmd, "@kunde", neu.KundeId);
        cmd.Parameters.AddWithValue("@art", neu.Art ?? string.Empty);
        Text(cmd, "@unterart", neu.Unterart);
        cmd.Parameters.AddWithValue("@status", neu.Status ?? string.Empty);
        Betrag(cmd, "@betrag", neu.Betrag);
        Tag(cmd, "@datum", neu.Datum);
        GuidWert(cmd, "@zustaendigId", neu.ZustaendigUserId);
        Text(cmd, "@zustaendigName", Kurz(neu.ZustaendigName, 200));
        Text(cmd, "@text", Kurz(neu.Text, 1000));
        Text(cmd, "@quelleArt", neu.QuelleArt);
        Text(cmd, "@quelleId", neu.QuelleId);
        Tag(cmd, "@quelleDatum", neu.QuelleDatum);
        Zahl(cmd, "@quelleSeite", neu.QuelleSeite);
        // The source excerpt is limited to 300 characters, the assignee name to 200 and the text
        // to 1000.
        Text(cmd, "@quelleAuszug", Kurz(neu.QuelleAuszug, 300));
        // A blank herkunft is stored as "manuell".
        cmd.Parameters.AddWithValue("@herkunft", string.IsNullOrWhiteSpace(neu.Herkunft) ? "manuell" : neu.Herkunft);
        // SitzungId is a nullable long, so it is bound as BigInt or NULL here; Zahl takes only
        // int.
        cmd.Parameters.Add("@sitzung", SqlDbType.BigInt).Value = (object?)neu.SitzungId ?? DBNull.Value;
        Text(cmd, "@wer", wer);
        GuidWert(cmd, "@user", _userIdProvider());

        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        if (await r.ReadAsync(ct))
            return LiesVermerk(r);

        // Jede Einfügung meldet die neue Zeile zurück.
        throw new InvalidOperationException("Der Vermerk wurde angelegt, aber nicht zurückgeliefert.");
    }

    private static async Task<IReadOnlyList<ForderungVermerk>> LiesVermerkeAsync(
        SqlConnection con,
        int firma,
        string? spalte,
        IReadOnlyList<int>? ids,
        CancellationToken ct)
    {
        await using SqlCommand cmd = con.CreateCommand();
        string beschraenkung = string.Empty;
        if (spalte is not null && ids is not null)
        {
            if (ids.Count == 0)
                return [];
            var platzhalter = new List<string>(ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                string name = "@id" + i.ToString(CultureInfo.InvariantCulture);
                platzhalter.Add(name);
                cmd.Parameters.AddWithValue(name, ids[i]);
            }

            beschraenkung = $" AND {spalte} IN ({string.Join(", ", platzhalter)})";
        }

        // spalte goes in as text because a column name cannot be bound as a parameter; only the id
        // values are parameters.
        cmd.CommandText = $"SELECT {VermerkSpalten} FROM dbo.forderung_vermerke WHERE firma_id = @firma{beschraenkung} ORDER BY id;";
        cmd.Parameters.AddWithValue("@firma", firma);
        var liste = new List<ForderungVermerk>();
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            liste.Add(LiesVermerk(r));
        return liste;
    }

    /// <summary>
    /// Reads one note by id within the firm, or null when it is absent; SchreibeVermerkAsync uses
    /// it for its conflict result.
    /// </summary>
    private static async Task<ForderungVermerk?> LiesVermerkAsync(SqlConnection con, int firma, long id, CancellationToken ct)
    {
        await using SqlCommand cmd = con.CreateCommand();
        cmd.CommandText = $"SELECT {VermerkSpalten} FROM dbo.forderung_vermerke WHERE id = @id AND firma_id = @firma;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma", firma);
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? LiesVermerk(r) : null;
    }

    /// <summary>
    /// Reads one session by id within the firm; SitzungAsync uses it, and so does the conflict
    /// result of SchreibeSitzungAsync.
    /// </summary>
    private static async Task<ForderungsSitzung?> LiesSitzungAsync(SqlConnection con, int firma, long id, CancellationToken ct)
    {
        await using SqlCommand cmd = con.CreateCommand();
        cmd.CommandText = $"SELECT {SitzungSpalten} FROM dbo.forderungsanalyse_sitzungen WHERE id = @id AND firma_id = @firma;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma", firma);
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? LiesSitzung(r) : null;
    }

    /// <summary>
    /// Finds this firm's session with the given key; LegeSitzungAnAsync returns it instead of
    /// inserting a new one.
    /// </summary>
    private static async Task<ForderungsSitzung?> LiesSitzungNachSchluesselAsync(SqlConnection con, int firma, Guid schluessel, CancellationToken ct)
    {
        await using SqlCommand cmd = con.CreateCommand();
        cmd.CommandText = $"SELECT {SitzungSpalten} FROM dbo.forderungsanalyse_sitzungen WHERE firma_id = @firma AND schluessel = @schluessel;";
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@schluessel", schluessel);
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? LiesSitzung(r) : null;
    }

    /// <summary>
    /// Reads one case by id within the firm for the conflict result of SchreibeFallAsync.
    /// </summary>
    private static async Task<ForderungsFall?> LiesFallAsync(SqlConnection con, int firma, long id, CancellationToken ct)
    {
        await using SqlCommand cmd = con.CreateCommand();
        cmd.CommandText = $"SELECT {FallSpalten} FROM dbo.forderungsanalyse_faelle WHERE id = @id AND firma_id = @firma;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma", firma);
        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? LiesFall(r) : null;
    }

    private static void FallWerte(SqlCommand cmd, ForderungsFall f)
    {
        // The invoice number is cut to 50 characters and the customer name below it to 300.
        cmd.Parameters.AddWithValue("@nr", Kurz(f.RechnungNr, 50) ?? string.Empty);
        Zahl(cmd, "@kunde", f.KundeId);
        Text(cmd, "@kundeName", Kurz(f.KundeName, 300));
        cmd.Parameters.AddWithValue("@waehrung", string.IsNullOrWhiteSpace(f.Waehrung) ? "EUR" : f.Waehrung);
        cmd.Parameters.AddWithValue("@stand", f.Bearbeitungsstand ?? string.Empty);
        Text(cmd, "@grund", f.Grund);
        Betrag(cmd, "@offen", f.Offen);
        Betrag(cmd, "@offenListe", f.OffenLautListe);
        Tag(cmd, "@faellig", f.Faellig);
        Zahl(cmd, "@tage", f.TageUeberfaellig);
        Text(cmd, "@einteilung", f.Einteilung);
        Text(cmd, "@aktion", f.NaechsteAktion);
        Zahl(cmd, "@stufe", f.Stufe);
        cmd.Parameters.AddWithValue("@gruppe", f.Fallgruppe ?? string.Empty);
        cmd.Parameters.AddWithValue("@prioritaet", f.Prioritaet);
        cmd.Parameters.AddWithValue("@quellen", f.Quellenstand ?? string.Empty);
        cmd.Parameters.AddWithValue("@veraltet", f.Veraltet);
        Text(cmd, "@hash", f.EingabenHash);
        Zeit(cmd, "@ausgewertet", f.AusgewertetAm);
        Zeit(cmd, "@belegGeprueft", f.BelegGeprueftAm);
        Text(cmd, "@daten", f.DatenJson);
    }

    /// <summary>
    /// Maps a session row by column name, so the order of SELECT columns does not matter. Nullable
    /// columns go through the ...OderNull helpers; the others throw if the database returns NULL.
    /// </summary>
    private static ForderungsSitzung LiesSitzung(SqlDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        Schluessel = r.GetGuid(r.GetOrdinal("schluessel")),
        Titel = r.GetString(r.GetOrdinal("titel")),
        Auswahlart = r.GetString(r.GetOrdinal("auswahlart")),
        AuswahlJson = r.GetString(r.GetOrdinal("auswahl_json")),
        Stichtag = r.GetDateTime(r.GetOrdinal("stichtag")),
        Status = r.GetString(r.GetOrdinal("status")),
        Erwartet = r.GetInt32(r.GetOrdinal("erwartet")),
        OcrErlaubt = r.GetBoolean(r.GetOrdinal("ocr_erlaubt")),
        ZusammenfassungJson = TextOderNull(r, "zusammenfassung_json"),
        DatenStand = ZeitOderNull(r, "daten_stand"),
        LeaseBis = ZeitOderNull(r, "lease_bis"),
        LeaseVon = TextOderNull(r, "lease_von"),
        AngelegtVon = TextOderNull(r, "angelegt_von"),
        UserId = GuidOderNull(r, "user_id"),
        AngelegtAm = r.GetDateTime(r.GetOrdinal("angelegt_am")),
        GeaendertAm = r.GetDateTime(r.GetOrdinal("geaendert_am")),
        GeaendertVon = TextOderNull(r, "geaendert_von"),
        Version = r.GetInt32(r.GetOrdinal("version"))
    };

    /// <summary>
    /// Maps a case row. Waehrung is trimmed, so a value padded with trailing spaces such as "EUR  "
    /// comes back as "EUR". Faellig is stored as a date and read back as a DateTime at midnight.
    /// </summary>
    private static ForderungsFall LiesFall(SqlDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        SitzungId = r.GetInt64(r.GetOrdinal("sitzung_id")),
        RechnungId = r.GetInt32(r.GetOrdinal("rechnung_id")),
        RechnungNr = r.GetString(r.GetOrdinal("rechnung_nr")),
        KundeId = ZahlOderNull(r, "kunde_id"),
        KundeName = TextOderNull(r, "kunde_name"),
        Waehrung = r.GetString(r.GetOrdinal("waehrung")).Trim(),
        Bearbeitungsstand = r.GetString(r.GetOrdinal("bearbeitungsstand")),
        Grund = TextOderNull(r, "grund"),
        Offen = BetragOderNull(r, "offen"),
        OffenLautListe = BetragOderNull(r, "offen_liste"),
        Faellig = ZeitOderNull(r, "faellig"),
        TageUeberfaellig = ZahlOderNull(r, "tage_ueberfaellig"),
        Einteilung = TextOderNull(r, "einteilung"),
        NaechsteAktion = TextOderNull(r, "naechste_aktion"),
        Stufe = ZahlOderNull(r, "stufe"),
        Fallgruppe = r.GetString(r.GetOrdinal("fallgruppe")),
        Prioritaet = r.GetInt32(r.GetOrdinal("prioritaet")),
        Quellenstand = r.GetString(r.GetOrdinal("quellenstand")),
        Veraltet = r.GetBoolean(r.GetOrdinal("veraltet")),
        EingabenHash = TextOderNull(r, "eingaben_hash"),
        AusgewertetAm = ZeitOderNull(r, "ausgewertet_am"),
        BelegGeprueftAm = ZeitOderNull(r, "beleg_geprueft_am"),
        DatenJson = TextOderNull(r, "daten_json"),
        Version = r.GetInt32(r.GetOrdinal("version")),
        AngelegtAm = r.GetDateTime(r.GetOrdinal("angelegt_am")),
        GeaendertAm = r.GetDateTime(r.GetOrdinal("geaendert_am"))
    };

    /// <summary>
    /// Maps an extract row; only felder_json and text may be NULL here.
    /// </summary>
    private static ForderungsExtrakt LiesExtrakt(SqlDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        Sha256 = r.GetString(r.GetOrdinal("sha256")),
        ExtraktorVersion = r.GetInt32(r.GetOrdinal("extraktor_version")),
        Seiten = r.GetInt32(r.GetOrdinal("seiten")),
        GeleseneSeiten = r.GetInt32(r.GetOrdinal("gelesene_seiten")),
        Textschicht = r.GetBoolean(r.GetOrdinal("textschicht")),
        Ocr = r.GetBoolean(r.GetOrdinal("ocr")),
        FelderJson = TextOderNull(r, "felder_json"),
        Text = TextOderNull(r, "text"),
        ErzeugtAm = r.GetDateTime(r.GetOrdinal("erzeugt_am"))
    };

    /// <summary>
    /// Maps a note row; sitzung_id is read inline as a nullable long, because ZahlOderNull handles
    /// only int.
    /// </summary>
    private static ForderungVermerk LiesVermerk(SqlDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        RechnungId = ZahlOderNull(r, "rechnung_id"),
        KundeId = ZahlOderNull(r, "kunde_id"),
        Art = r.GetString(r.GetOrdinal("art")),
        Unterart = TextOderNull(r, "unterart"),
        Status = r.GetString(r.GetOrdinal("status")),
        Betrag = BetragOderNull(r, "betrag"),
        Datum = ZeitOderNull(r, "datum"),
        ZustaendigUserId = GuidOderNull(r, "zustaendig_user_id"),
        ZustaendigName = TextOderNull(r, "zustaendig_name"),
        Text = TextOderNull(r, "text"),
        QuelleArt = TextOderNull(r, "quelle_art"),
        QuelleId = TextOderNull(r, "quelle_id"),
        QuelleDatum = ZeitOderNull(r, "quelle_datum"),
        QuelleSeite = ZahlOderNull(r, "quelle_seite"),
        QuelleAuszug = TextOderNull(r, "quelle_auszug"),
        Herkunft = r.GetString(r.GetOrdinal("herkunft")),
        SitzungId = r.IsDBNull(r.GetOrdinal("sitzung_id")) ? null : r.GetInt64(r.GetOrdinal("sitzung_id")),
        AngelegtVon = TextOderNull(r, "angelegt_von"),
        UserId = GuidOderNull(r, "user_id"),
        AngelegtAm = r.GetDateTime(r.GetOrdinal("angelegt_am")),
        GeaendertVon = TextOderNull(r, "geaendert_von"),
        GeaendertAm = r.GetDateTime(r.GetOrdinal("geaendert_am")),
        Version = r.GetInt32(r.GetOrdinal("version"))
    };

    /// <summary>Spalten für OUTPUT, jede mit vorangestelltem INSERTED.</summary>
    private static string Ausgabe(string spalten)
        => string.Join(", ", spalten.Split(',').Select(s => "INSERTED." + s.Trim()));

    /// <summary>
    /// Der angemeldete Name hat Vorrang vor dem im Modell mitgegebenen.
    /// </summary>
    private string? Wer(string? ausModell)
    {
        // Example: a signed-in name of "  " and a model value of " ab " give "ab"; when both are
        // blank the result is null, which Text stores as NULL.
        string? vonAnmeldung = _benutzerName?.Invoke();
        string? wert = string.IsNullOrWhiteSpace(vonAnmeldung) ? ausModell : vonAnmeldung;
        return string.IsNullOrWhiteSpace(wert) ? null : wert.Trim();
    }

    /// <summary>
    /// Normalizes a hash for both lookup and storage by removing surrounding spaces and lowercasing
    /// letters, so " AB12 " and "ab12" address the same entry; null becomes an empty string.
    /// </summary>
    private static string Kennung(string sha256) => (sha256 ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Keeps the first hoechstens characters and leaves shorter strings and null unchanged;
    /// Kurz("abcdef", 3) gives "abc".
    /// </summary>
    private static string? Kurz(string? text, int hoechstens)
        => text is not null && text.Length > hoechstens ? text[..hoechstens] : text;

    /// <summary>
    /// Wraps a row as a successful write; it is also used when an existing row is returned
    /// unchanged.
    /// </summary>
    private static ForderungsSchreibergebnis<T> Geschrieben<T>(T stand) where T : class
        => new(ForderungsSchreibart.Geschrieben, stand);

    /// <summary>
    /// Result for a missing object: NichtVerfuegbar with no row.
    /// </summary>
    private static ForderungsSchreibergebnis<T> NichtVerfuegbar<T>() where T : class
        => new(ForderungsSchreibart.NichtVerfuegbar, null);

    /// <summary>
    /// Binds a string with its type inferred from the value, or DBNull for null, so the column
    /// receives NULL.
    /// </summary>
    private static void Text(SqlCommand cmd, string name, string? wert)
        => cmd.Parameters.AddWithValue(name, (object?)wert ?? DBNull.Value);

    /// <summary>
    /// An Int parameter with an explicit type, so a null value still has a SQL type when it is
    /// compared or inserted.
    /// </summary>
    private static void Zahl(SqlCommand cmd, string name, int? wert)
        => cmd.Parameters.Add(name, SqlDbType.Int).Value = (object?)wert ?? DBNull.Value;

    private static void Betrag(SqlCommand cmd, string name, decimal? wert)
    {
        // Binds as decimal(18,2) after rounding half away from zero to two places, so 2.345
        // becomes 2.35 and -2.345 becomes -2.35.
        SqlParameter p = cmd.Parameters.Add(name, SqlDbType.Decimal);
        p.Precision = 18;
        p.Scale = 2;
        p.Value = wert.HasValue ? Math.Round(wert.Value, 2, MidpointRounding.AwayFromZero) : DBNull.Value;
    }

    /// <summary>
    /// Sends only the date part as a SQL date; the time of day is dropped.
    /// </summary>
    private static void Tag(SqlCommand cmd, string name, DateTime? wert)
        => cmd.Parameters.Add(name, SqlDbType.Date).Value = (object?)wert?.Date ?? DBNull.Value;

    /// <summary>
    /// Sends the full timestamp as datetime2, keeping the time of day.
    /// </summary>
    private static void Zeit(SqlCommand cmd, string name, DateTime? wert)
        => cmd.Parameters.Add(name, SqlDbType.DateTime2).Value = (object?)wert ?? DBNull.Value;

    /// <summary>
    /// Binds a Guid as uniqueidentifier, or NULL when no value is given.
    /// </summary>
    private static void GuidWert(SqlCommand cmd, string name, Guid? wert)
        => cmd.Parameters.Add(name, SqlDbType.UniqueIdentifier).Value = (object?)wert ?? DBNull.Value;

    /// <summary>
    /// The ...OderNull readers look up the column once and return null for SQL NULL, where the
    /// typed getters would throw.
    /// </summary>
    private static string? TextOderNull(SqlDataReader r, string spalte)
    {
        int i = r.GetOrdinal(spalte);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }

    private static int? ZahlOderNull(SqlDataReader r, string spalte)
    {
        int i = r.GetOrdinal(spalte);
        return r.IsDBNull(i) ? null : r.GetInt32(i);
    }

    private static decimal? BetragOderNull(SqlDataReader r, string spalte)
    {
        int i = r.GetOrdinal(spalte);
        return r.IsDBNull(i) ? null : r.GetDecimal(i);
    }

    private static DateTime? ZeitOderNull(SqlDataReader r, string spalte)
    {
        int i = r.GetOrdinal(spalte);
        return r.IsDBNull(i) ? null : r.GetDateTime(i);
    }

    private static Guid? GuidOderNull(SqlDataReader r, string spalte)
    {
        int i = r.GetOrdinal(spalte);
        return r.IsDBNull(i) ? null : r.GetGuid(i);
    }
}
