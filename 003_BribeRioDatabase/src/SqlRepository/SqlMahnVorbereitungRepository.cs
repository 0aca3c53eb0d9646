/*
 * Stores and reads payment reminder preparations (one row per company, invoice and stage) and
 * per-company reminder settings in SQL Server through ADO.NET. Every public method opens its own
 * connection from the factory, takes the company id from the provider and filters each statement
 * by it. Before reading or writing, the methods probe whether optional columns (the one-time lock
 * column and the fee and deadline block) exist, and cache that answer per server and database in
 * two concurrent dictionaries. The select lists, SQL text and reader mapping then follow that
 * answer. Writes either run an update-or-insert in a serializable transaction and then read the
 * row back, or use an optimistic version check whose OUTPUT row is mapped back.
 */
using System.Collections.Concurrent;
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Mahnwesen;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Ausgehende Zahlungserinnerungen je offener Rechnung, Stufe und Firma.
/// </summary>
public sealed class SqlMahnVorbereitungRepository : IMahnVorbereitungRepository
{
    /// <summary>
    /// Gemeinsame Spalten des Vorbereitungsdatensatzes, stabil in Datenbankreihenfolge gelesen.
    /// </summary>
    private const string GrundSpalten =
        "id, firma_id, rechnung_id, stufe, aktiv, status, grund, vorbereitet_am, spaeter_bis, " +
        "mahnung_dokument_id, versendet_am, abgeschlossen_am, bearbeitet_von, user_id, angelegt_am, geaendert_am, version";

    /// <summary>
    /// Übergangssicher auch ohne die neue Sperrspalte lesbar.
    /// </summary>
    private static string Spalten(bool einmalig) => einmalig ? GrundSpalten + ", einmalig" : GrundSpalten;

    /// <summary>
    /// Prefixes every column of Spalten with INSERTED. for OUTPUT clauses. Splitting on commas and
    /// trimming keeps the order, so Lies can map an OUTPUT row by position exactly like a SELECT
    /// row. Example: "id, firma_id" becomes "INSERTED.id, INSERTED.firma_id".
    /// </summary>
    private static string GeaenderteSpalten(bool einmalig) =>
        string.Join(", ", Spalten(einmalig).Split(',').Select(s => "INSERTED." + s.Trim()));

    /// <summary>
    /// Gemeinsame Spalten der Firmeneinstellungen, stabil in Datenbankreihenfolge gelesen.
    /// Gebühren- und Fristspalten sind ein zweiter, optionaler Block.
    /// </summary>
    private const string EinstellungenGrundSpalten =
        "firma_id, tage_bis_erinnerung, abstand_mahnung_2, abstand_mahnung_3, version, geaendert_am, geaendert_von";

    /// <summary>
    /// These six columns are read at positions 7 to 12 by LiesEinstellungen: three fees as
    /// decimals, then three deadlines as integers. This order must match that mapping and the
    /// fragments built in SpeichereEinstellungenAsync.
    /// </summary>
    private const string EinstellungenGebuehrenSpalten =
        "gebuehr_erinnerung, gebuehr_mahnung_2, gebuehr_mahnung_3, frist_erinnerung, frist_mahnung_2, frist_mahnung_3";

    /// <summary>
    /// Übergangssicher auch ohne die Gebühren- und Fristspalten lesbar und schreibbar.
    /// </summary>
    private static string EinstellungenSpalten(bool mitGebuehren) =>
        mitGebuehren ? EinstellungenGrundSpalten + ", " + EinstellungenGebuehrenSpalten : EinstellungenGrundSpalten;

    /// <summary>
    /// Applies the same INSERTED. prefixing to the settings columns. It is used in the OUTPUT
    /// clause of both the INSERT and the UPDATE in SpeichereEinstellungenAsync.
    /// </summary>
    private static string GeaenderteEinstellungenSpalten(bool mitGebuehren) =>
        string.Join(", ", EinstellungenSpalten(mitGebuehren).Split(',').Select(s => "INSERTED." + s.Trim()));

    /// <summary>SQL-Fehlernummer für einen ungültigen Objektnamen (fehlende Tabelle).</summary>
    private const int UngueltigerObjektname = 208;

    // Je Datenbank zwischengespeichert: ein ausstehendes Skript legt die Tabelle nachträglich
    // an, nach einem Neustart darf die Zuordnung neu gelesen werden.
    private readonly ConcurrentDictionary<string, bool> _einmaligJeDatenbank =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Cache for HatGebuehrenSpaltenAsync, keyed by server and database name and compared
    /// case-insensitively. Like the cache above, it only holds answers read while the table
    /// existed. Entries are never removed, so columns added later are seen only by a new instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _gebuehrenJeDatenbank =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each public method calls this once, opens the result and disposes it when done, so every
    /// call must hand out a connection that is not yet open.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Read at the start of each public method; the value scopes every WHERE clause and every
    /// inserted row to one company.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    /// <summary>
    /// Read on each write; a null result is stored as NULL in user_id.
    /// </summary>
    private readonly Func<Guid?> _userIdProvider;

    /// <summary>
    /// Legt das Repository an.
    /// </summary>
    public SqlMahnVorbereitungRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        // Only null checks happen here; the delegates are not called, so company and user are
        // resolved per operation rather than at construction.
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <inheritdoc />
    public async Task<bool> IstBereitAsync(CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // Checks for the table only; OBJECT_ID with type U matches user tables. The column caches
        // are neither read nor filled here.
        cmd.CommandText =
            "SELECT CASE WHEN OBJECT_ID(N'dbo.mahn_vorbereitungen', N'U') IS NULL THEN 0 ELSE 1 END;";
        var c = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(c) == 1;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<MahnVorbereitung>> GetAlleAsync(CancellationToken ct = default)
    {
        var firma = _firmaIdProvider();
        var liste = new List<MahnVorbereitung>();

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        // The column probe runs on the same connection before the query, so the select list and
        // Lies agree on whether column 17 exists.
        var einmalig = await HatEinmaligAsync(con, null, ct);

        await using var cmd = con.CreateCommand();
        // Ordering by id keeps the list stable between calls.
        cmd.CommandText = "SELECT " + Spalten(einmalig) + " FROM dbo.mahn_vorbereitungen WHERE firma_id = @firma ORDER BY id;";
        cmd.Parameters.AddWithValue("@firma", firma);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Lies returns null for rows whose status text is not a defined status, so the list
            // can be shorter than the number of rows read.
            var gelesen = Lies(r);
            if (gelesen != null) liste.Add(gelesen);
        }
        return liste;
    }

    /// <inheritdoc />
    public async Task<MahnVorbereitung?> GetAsync(int rechnungId, int stufe, CancellationToken ct = default)
    {
        var firma = _firmaIdProvider();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        // Returns null when no row exists for this company, invoice and stage.
        return await LiesEineAsync(con, null, await HatEinmaligAsync(con, null, ct), firma, rechnungId, stufe, ct);
    }

    /// <inheritdoc />
    public async Task<MahnVorbereitung> SetzeAktivAsync(int rechnungId, int stufe, bool aktiv,
        string? bearbeitetVon, CancellationToken ct = default)
    {
        // The invoice id must be positive and stage 0 is allowed; invalid input is rejected before
        // any connection is opened.
        if (rechnungId <= 0) throw new ArgumentOutOfRangeException(nameof(rechnungId));
        if (stufe < 0) throw new ArgumentOutOfRangeException(nameof(stufe));

        var firma = _firmaIdProvider();
        var user = _userIdProvider();

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        // The probe runs before BeginTransactionAsync because SqlClient rejects commands without
        // an assigned transaction while a local transaction is pending on the connection.
        var einmalig = await HatEinmaligAsync(con, null, ct);
        // Serializable isolation together with UPDLOCK, HOLDLOCK keeps the key range locked, so
        // two callers for the same invoice and stage cannot both see zero rows and both insert.
        await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.Serializable, ct);

        await using (var cmd = con.CreateCommand())
        {
            cmd.Transaction = tx;
            // Aktivieren hebt die Einmalig-Sperre zugleich auf; fehlt die Zeile, wird sie angelegt.
            var einmaligSql = einmalig
                ? "einmalig = CASE WHEN @aktiv = 1 THEN 0 ELSE einmalig END, "
                : string.Empty;
            // Update-or-insert in one batch: if no row matched, @@ROWCOUNT is 0 and a row with
            // status Geplant is inserted, and any column not listed takes its default or NULL.
            // Example: activating a row with einmalig = 1 sets aktiv = 1 and einmalig = 0 and
            // raises version by one; deactivating leaves einmalig unchanged.
            cmd.CommandText = $@"
UPDATE dbo.mahn_vorbereitungen WITH (UPDLOCK, HOLDLOCK)
   SET aktiv = @aktiv, {einmaligSql}bearbeitet_von = @wer, user_id = @user, geaendert_am = SYSDATETIME(), version = version + 1
 WHERE firma_id = @firma AND rechnung_id = @rechnung AND stufe = @stufe;
IF @@ROWCOUNT = 0
    INSERT INTO dbo.mahn_vorbereitungen (firma_id, rechnung_id, stufe, aktiv, status, bearbeitet_von, user_id)
    VALUES (@firma, @rechnung, @stufe, @aktiv, N'Geplant', @wer, @user);";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@rechnung", rechnungId);
            cmd.Parameters.AddWithValue("@stufe", stufe);
            cmd.Parameters.AddWithValue("@aktiv", aktiv);
            // Kurz turns blank names into NULL and cuts long ones.
            cmd.Parameters.AddWithValue("@wer", (object?)Kurz(bearbeitetVon) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@user", (object?)user ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Reading the row back inside the same transaction returns the new version and timestamps
        // before the commit. If Lies rejects the status, the null becomes an exception, the
        // transaction is disposed without a commit and is rolled back.
        var frisch = (await LiesEineAsync(con, tx, einmalig, firma, rechnungId, stufe, ct))
                     ?? throw new InvalidOperationException(
                         "Die Vorbereitung der Zahlungserinnerung ist nach dem Speichern nicht lesbar.");
        await tx.CommitAsync(ct);
        return frisch;
    }

    /// <inheritdoc />
    public async Task<MahnVorbereitung?> AendereAsync(MahnVorbereitung neu, int erwarteteVersion,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(neu);
        var firma = _firmaIdProvider();

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        var einmalig = await HatEinmaligAsync(con, null, ct);

        await using var cmd = con.CreateCommand();
        // The WHERE clause requires id, company and the expected version, so a row changed in the
        // meantime matches nothing, OUTPUT yields no row and the method returns null. Example:
        // expected version 3 with stored version 3 writes and returns version 4, while stored
        // version 4 returns null. This statement does not change aktiv, einmalig, invoice or
        // stage.
        cmd.CommandText = $@"
UPDATE dbo.mahn_vorbereitungen
   SET status = @status, grund = @grund, vorbereitet_am = @vorbereitet, spaeter_bis = @spaeter,
       mahnung_dokument_id = @mahnung, versendet_am = @versendet, abgeschlossen_am = @abgeschlossen,
       bearbeitet_von = @wer, user_id = @user, geaendert_am = SYSDATETIME(), version = version + 1
OUTPUT {GeaenderteSpalten(einmalig)}
 WHERE id = @id AND firma_id = @firma AND version = @version;";
        // The status is sent as its enum name, which is the same text Lies parses back.
        cmd.Parameters.AddWithValue("@status", neu.Status.ToString());
        cmd.Parameters.AddWithValue("@grund", (object?)neu.Grund ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@vorbereitet", (object?)neu.VorbereitetAm ?? DBNull.Value);
        // Only the date part of SpaeterBis is stored; any time of day is dropped.
        cmd.Parameters.AddWithValue("@spaeter", (object?)neu.SpaeterBis?.Date ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@mahnung", (object?)neu.MahnungDokumentId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@versendet", (object?)neu.VersendetAm ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@abgeschlossen", (object?)neu.AbgeschlossenAm ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@wer", (object?)Kurz(neu.BearbeitetVon) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@user", (object?)_userIdProvider() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", neu.Id);
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@version", erwarteteVersion);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // A row that was updated but whose status Lies rejects also yields null.
        return await r.ReadAsync(ct) ? Lies(r) : null;
    }

    /// <inheritdoc />
    public async Task<MahnVorbereitung?> LegeEinmaligAnAsync(int rechnungId, int stufe,
        bool aktivFuerNeueZeile, string? bearbeitetVon, CancellationToken ct = default)
    {
        // The preconditions are the same as in SetzeAktivAsync and are checked before connecting.
        if (rechnungId <= 0) throw new ArgumentOutOfRangeException(nameof(rechnungId));
        if (stufe < 0) throw new ArgumentOutOfRangeException(nameof(stufe));

        var firma = _firmaIdProvider();
        var user = _userIdProvider();

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        // Ohne das Ausstehende-Aenderungen-Skript gibt es die Sperre nicht: das Uebersehen
        // muss eine Meldung an der Stelle des Nutzers sein, nicht ein SQL-Fehler.
        if (!await HatEinmaligAsync(con, null, ct)) return null;

        // The transaction starts only after the probe, for the same SqlClient reason as in
        // SetzeAktivAsync.
        await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.Serializable, ct);

        await using (var cmd = con.CreateCommand())
        {
            cmd.Transaction = tx;
            // Reads the current row under update and range locks, then takes one of three paths.
            // With no row, it inserts one with aktiv and einmalig set opposite to each other. An
            // inactive, unlocked row gets einmalig = 1 and a new version. An active or already
            // locked row is left unchanged. Example: aktivFuerNeueZeile = false on a missing row
            // inserts aktiv 0 and einmalig 1.
            cmd.CommandText = @"
DECLARE @id INT, @aktivAlt BIT, @einmaligAlt BIT;
SELECT @id = id, @aktivAlt = aktiv, @einmaligAlt = einmalig
  FROM dbo.mahn_vorbereitungen WITH (UPDLOCK, HOLDLOCK)
 WHERE firma_id = @firma AND rechnung_id = @rechnung AND stufe = @stufe;
IF @id IS NULL
    INSERT INTO dbo.mahn_vorbereitungen (firma_id, rechnung_id, stufe, aktiv, einmalig, status, bearbeitet_von, user_id)
    VALUES (@firma, @rechnung, @stufe, @aktivNeu, @einmaligNeu, N'Geplant', @wer, @user);
ELSE IF @aktivAlt = 0 AND @einmaligAlt = 0
    UPDATE dbo.mahn_vorbereitungen
       SET einmalig = 1, bearbeitet_von = @wer, user_id = @user, geaendert_am = SYSDATETIME(), version = version + 1
     WHERE id = @id AND firma_id = @firma;";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@rechnung", rechnungId);
            cmd.Parameters.AddWithValue("@stufe", stufe);
            cmd.Parameters.AddWithValue("@aktivNeu", aktivFuerNeueZeile);
            // einmalig for a new row is the negation of aktiv, so a new row is either active or
            // locked, never both.
            cmd.Parameters.AddWithValue("@einmaligNeu", !aktivFuerNeueZeile);
            cmd.Parameters.AddWithValue("@wer", (object?)Kurz(bearbeitetVon) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@user", (object?)user ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // true is passed directly because the probe above already returned true. The row is read
        // back whether it was inserted, updated or left unchanged.
        var frisch = (await LiesEineAsync(con, tx, true, firma, rechnungId, stufe, ct))
                     ?? throw new InvalidOperationException(
                         "Die einmalige Vorbereitung der Zahlungserinnerung ist nach dem Speichern nicht lesbar.");
        await tx.CommitAsync(ct);
        return frisch;
    }

    /// <summary>
    /// Prüft, ob die Sperrspalte <c>einmalig</c> bereits vorhanden ist, je Datenbank zwischengespeichert.
    /// </summary>
    private async Task<bool> HatEinmaligAsync(SqlConnection con, SqlTransaction? tx, CancellationToken ct)
    {
        // DataSource und Database, nicht nur DataSource: ein SQL-Server-Exemplar hostet beide Umgebungen.
        var schluessel = con.DataSource + "|" + con.Database;
        // A cache hit returns without any query.
        if (_einmaligJeDatenbank.TryGetValue(schluessel, out var zwischengespeichert))
            return zwischengespeichert;

        await using var cmd = con.CreateCommand();
        // This lets the probe run inside a transaction; in this class it is only called before one
        // begins.
        cmd.Transaction = tx;
        // Returns NULL when the table is missing, 0 when the table exists but the column does not
        // (COL_LENGTH yields NULL for a missing column), and 1 otherwise.
        cmd.CommandText = @"
SELECT CASE WHEN OBJECT_ID(N'dbo.mahn_vorbereitungen', N'U') IS NULL THEN NULL
            WHEN COL_LENGTH(N'dbo.mahn_vorbereitungen', N'einmalig') IS NULL THEN 0
            ELSE 1 END;";
        var c = await cmd.ExecuteScalarAsync(ct);
        // DBNull zählt wie fehlend: solange die Tabelle fehlt, wird nichts zwischengespeichert.
        // Der Wert wird später erneut gelesen, sobald sie besteht, und danach bleibt er.
        if (c == null || c is DBNull)
            return false;

        // Example: 1 caches true and 0 caches false; later calls for the same server and database
        // return the cached value without a query.
        var hat = Convert.ToInt32(c) == 1;
        _einmaligJeDatenbank[schluessel] = hat;
        return hat;
    }

    /// <inheritdoc />
    public async Task<MahnEinstellungen?> LiesEinstellungenAsync(CancellationToken ct = default)
    {
        var firma = _firmaIdProvider();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            // The switch passes the three probe results through unchanged; null means the table is
            // missing, and the method returns null before querying.
            var mitGebuehren = await HatGebuehrenSpaltenAsync(con, ct) switch
            {
                true => true,
                false => false,
                null => (bool?)null, // Tabelle fehlt → ungespeichert
            };
            if (mitGebuehren is null)
                return null;
            // Calls the private static overload, which reads with the column list matching the
            // probe.
            return await LiesEinstellungenAsync(con, firma, mitGebuehren.Value, ct);
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            // Ohne die Tabelle ist kein Stand gespeichert.
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<MahnEinstellungenSpeicherErgebnis> SpeichereEinstellungenAsync(
        MahnEinstellungen neu, int erwarteteVersion, string? wer, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(neu);
        // Version 0 means no stored row yet and selects the INSERT; negative versions are
        // rejected.
        if (erwarteteVersion < 0) throw new ArgumentOutOfRangeException(nameof(erwarteteVersion));

        // Hier nur die Geschäftsregel.
        if (!neu.IstGueltig())
            return new(MahnEinstellungenSpeicherArt.Ungueltig);

        var firma = _firmaIdProvider();
        var user = _userIdProvider();

        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            // Die Gebühren- und Fristspalten sind ein zweiter Schritt desselben Skripts: ohne sie
            // wird der Abstandsblock wie bisher gespeichert, abweichende Gebühren oder Fristen aber
            // nicht, statt sie stillschweigend zu verwerfen.
            var mitGebuehren = await HatGebuehrenSpaltenAsync(con, ct) switch
            {
                true => true,
                false => false,
                null => (bool?)null,
            };
            if (mitGebuehren is null)
                return new(MahnEinstellungenSpeicherArt.NichtVerfuegbar);
            // Without the fee columns, saving is allowed only when fees and deadlines equal the
            // standard values; otherwise the result is GebuehrenNichtVerfuegbar and nothing is
            // written.
            if (!mitGebuehren.Value && !neu.GebuehrenUndFristenSindStandard)
                return new(MahnEinstellungenSpeicherArt.GebuehrenNichtVerfuegbar);

            // Three SQL fragments are spliced in only when the fee columns exist. Their leading or
            // trailing commas fit the INSERT column list, the VALUES list and the SET list. With
            // the fee columns absent, the SET list ends at "abstand_mahnung_3 = @abstand3," and
            // continues with geaendert_von.
            var gebuehrenInsert = mitGebuehren.Value
                ? ", gebuehr_erinnerung, gebuehr_mahnung_2, gebuehr_mahnung_3, frist_erinnerung, frist_mahnung_2, frist_mahnung_3"
                : string.Empty;
            var gebuehrenWerte = mitGebuehren.Value
                ? ", @gebuehr0, @gebuehr2, @gebuehr3, @frist0, @frist2, @frist3"
                : string.Empty;
            var gebuehrenUpdate = mitGebuehren.Value
                ? " gebuehr_erinnerung = @gebuehr0, gebuehr_mahnung_2 = @gebuehr2, gebuehr_mahnung_3 = @gebuehr3," +
                  " frist_erinnerung = @frist0, frist_mahnung_2 = @frist2, frist_mahnung_3 = @frist3,"
                : string.Empty;

            MahnEinstellungen? geschrieben;
            await using (var cmd = con.CreateCommand())
            {
                // Version 0 inserts a new row; any other version updates only the company's row
                // that still has that version. Both statements return the written row through
                // OUTPUT, so an empty result means nothing was written.
                cmd.CommandText = erwarteteVersion == 0
                    ? $@"
INSERT INTO dbo.mahn_einstellungen (firma_id, tage_bis_erinnerung, abstand_mahnung_2, abstand_mahnung_3{gebuehrenInsert}, geaendert_von, user_id)
OUTPUT {GeaenderteEinstellungenSpalten(mitGebuehren.Value)}
VALUES (@firma, @erinnerung, @abstand2, @abstand3{gebuehrenWerte}, @wer, @user);"
                    : $@"
UPDATE dbo.mahn_einstellungen
   SET tage_bis_erinnerung = @erinnerung, abstand_mahnung_2 = @abstand2, abstand_mahnung_3 = @abstand3,{gebuehrenUpdate}
       geaendert_von = @wer, user_id = @user, geaendert_am = SYSDATETIME(), version = version + 1
OUTPUT {GeaenderteEinstellungenSpalten(mitGebuehren.Value)}
 WHERE firma_id = @firma AND version = @version;";
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.AddWithValue("@erinnerung", neu.TageBisErinnerung);
                cmd.Parameters.AddWithValue("@abstand2", neu.AbstandMahnung2);
                cmd.Parameters.AddWithValue("@abstand3", neu.AbstandMahnung3);
                if (mitGebuehren.Value)
                {
                    // Fees go through Betrag with an explicit decimal type, while the deadlines
                    // are sent as plain integers.
                    Betrag(cmd, "@gebuehr0", neu.GebuehrErinnerung);
                    Betrag(cmd, "@gebuehr2", neu.GebuehrMahnung2);
                    Betrag(cmd, "@gebuehr3", neu.GebuehrMahnung3);
                    cmd.Parameters.AddWithValue("@frist0", neu.FristErinnerung);
                    cmd.Parameters.AddWithValue("@frist2", neu.FristMahnung2);
                    cmd.Parameters.AddWithValue("@frist3", neu.FristMahnung3);
                }
                cmd.Parameters.AddWithValue("@wer", (object?)Kurz(wer) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@user", (object?)user ?? DBNull.Value);
                // @version is added only for the UPDATE, because the INSERT text does not
                // reference it.
                if (erwarteteVersion != 0) cmd.Parameters.AddWithValue("@version", erwarteteVersion);

                try
                {
                    // The catch below turns a unique-key violation on the INSERT, as judged by
                    // DbUniqueViolation.IstSqlNummer, into the same null result as an update that
                    // matched no row.
                    await using var r = await cmd.ExecuteReaderAsync(ct);
                    geschrieben = await r.ReadAsync(ct) ? LiesEinstellungen(r) : null;
                }
                catch (SqlException ex) when (erwarteteVersion == 0 && DbUniqueViolation.IstSqlNummer(ex.Number))
                {
                    geschrieben = null;
                }
            }

            if (geschrieben is not null)
                return new(MahnEinstellungenSpeicherArt.Gespeichert, geschrieben);

            // On a conflict, the settings currently stored are read and returned with the result.
            // They can be null if the UPDATE found no row for the company at all.
            var vorhandene = await LiesEinstellungenAsync(con, firma, mitGebuehren.Value, ct);
            return new(MahnEinstellungenSpeicherArt.Konflikt, vorhandene);
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            // Error 208 from any statement in the block, not only the probe, is reported as
            // NichtVerfuegbar.
            return new(MahnEinstellungenSpeicherArt.NichtVerfuegbar);
        }
    }

    /// <summary>
    /// Fees are sent with an explicit decimal type of precision 9 and scale 2, not with a type
    /// inferred from the value by AddWithValue.
    /// </summary>
    private static void Betrag(SqlCommand cmd, string name, decimal wert) =>
        cmd.Parameters.Add(new SqlParameter(name, SqlDbType.Decimal) { Precision = 9, Scale = 2, Value = wert });

    /// <summary>
    /// Prüft Tabelle und Gebühren- und Fristspalten der Firmeneinstellungen, je Datenbank zwischengespeichert.
    /// </summary>
    /// <param name="con">Geöffnete Verbindung.</param>
    /// <param name="ct">Abbruchsignal.</param>
    /// <returns>
    /// <see langword="true"/>, wenn auch die Gebühren- und Fristspalten schon da sind; <see langword="false"/>, wenn
    /// nur die Abstandsspalten da sind; <see langword="null"/>, wenn die Tabelle selbst fehlt.
    /// </returns>
    private async Task<bool?> HatGebuehrenSpaltenAsync(SqlConnection con, CancellationToken ct)
    {
        // DataSource und Database, nicht nur DataSource: ein SQL-Server-Exemplar hostet beide Umgebungen.
        var schluessel = con.DataSource + "|" + con.Database;
        // A cache hit returns without any query; the key is the same server-and-database form used
        // by HatEinmaligAsync.
        if (_gebuehrenJeDatenbank.TryGetValue(schluessel, out var zwischengespeichert))
            return zwischengespeichert;

        // No transaction is assigned; both callers run this before any transaction exists.
        await using var cmd = con.CreateCommand();
        // The result is 1 only if all six columns exist. Any single missing column gives 0, so a
        // partly extended table is treated as having no fee columns.
        cmd.CommandText = @"
SELECT CASE WHEN OBJECT_ID(N'dbo.mahn_einstellungen', N'U') IS NULL THEN NULL
            WHEN COL_LENGTH(N'dbo.mahn_einstellungen', N'gebuehr_erinnerung') IS NULL
              OR COL_LENGTH(N'dbo.mahn_einstellungen', N'gebuehr_mahnung_2') IS NULL
              OR COL_LENGTH(N'dbo.mahn_einstellungen', N'gebuehr_mahnung_3') IS NULL
              OR COL_LENGTH(N'dbo.mahn_einstellungen', N'frist_erinnerung') IS NULL
              OR COL_LENGTH(N'dbo.mahn_einstellungen', N'frist_mahnung_2') IS NULL
              OR COL_LENGTH(N'dbo.mahn_einstellungen', N'frist_mahnung_3') IS NULL THEN 0
            ELSE 1 END;";
        var c = await cmd.ExecuteScalarAsync(ct);
        // DBNull zählt wie fehlend: solange die Tabelle fehlt, wird nichts zwischengespeichert.
        // Der Wert wird später erneut gelesen, sobald sie besteht, und danach bleibt er.
        if (c == null || c is DBNull)
            return null;

        // Only a real 0 or 1 reaches the cache; the table-missing case returned null above.
        var hat = Convert.ToInt32(c) == 1;
        _gebuehrenJeDatenbank[schluessel] = hat;
        return hat;
    }

    /// <summary>
    /// Reads the company's settings row, or null if there is none. mitGebuehren must match the
    /// probe, because the select list decides whether LiesEinstellungen maps positions 7 to 12.
    /// </summary>
    private static async Task<MahnEinstellungen?> LiesEinstellungenAsync(
        SqlConnection con, int firma, bool mitGebuehren, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT " + EinstellungenSpalten(mitGebuehren) +
                          " FROM dbo.mahn_einstellungen WHERE firma_id = @firma;";
        cmd.Parameters.AddWithValue("@firma", firma);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? LiesEinstellungen(r) : null;
    }

    /// <summary>
    /// Maps by position in the order of EinstellungenGrundSpalten, for SELECT and OUTPUT rows
    /// alike.
    /// </summary>
    private static MahnEinstellungen LiesEinstellungen(SqlDataReader r)
    {
        var einstellungen = new MahnEinstellungen
        {
            FirmaId = r.GetInt32(0),
            TageBisErinnerung = r.GetInt32(1),
            AbstandMahnung2 = r.GetInt32(2),
            AbstandMahnung3 = r.GetInt32(3),
            Version = r.GetInt32(4),
            GeaendertAm = r.GetDateTime(5),
            GeaendertVon = r.IsDBNull(6) ? null : r.GetString(6),
        };
        // The reader has 7 columns without the fee block and 13 with it. Without the block, the
        // fee and deadline properties keep whatever MahnEinstellungen gives them.
        if (r.FieldCount > 7) // mit den Gebühren- und Fristspalten; übergangssicher ohne sie
        {
            einstellungen.GebuehrErinnerung = r.GetDecimal(7);
            einstellungen.GebuehrMahnung2 = r.GetDecimal(8);
            einstellungen.GebuehrMahnung3 = r.GetDecimal(9);
            einstellungen.FristErinnerung = r.GetInt32(10);
            einstellungen.FristMahnung2 = r.GetInt32(11);
            einstellungen.FristMahnung3 = r.GetInt32(12);
        }
        return einstellungen;
    }

    /// <summary>
    /// Accepts the caller's transaction so it can read back a row inside the serializable
    /// transactions of the two write methods. einmalig decides whether column 17 is selected.
    /// </summary>
    private static async Task<MahnVorbereitung?> LiesEineAsync(SqlConnection con, SqlTransaction? tx, bool einmalig,
        int firma, int rechnungId, int stufe, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT " + Spalten(einmalig) +
                          " FROM dbo.mahn_vorbereitungen WHERE firma_id = @firma AND rechnung_id = @rechnung AND stufe = @stufe;";
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@rechnung", rechnungId);
        cmd.Parameters.AddWithValue("@stufe", stufe);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? Lies(r) : null;
    }

    // Ein unbekannter Status wird nie übersetzt: die Zeile wird übergangen statt mit
    // einem Wert außerhalb des erlaubten Bereichs gelesen.
    private static MahnVorbereitung? Lies(SqlDataReader r)
    {
        // The parse is case-sensitive. IsDefined also rejects numeric strings such as "7", which
        // Enum.TryParse would accept as a value outside the named members.
        if (!Enum.TryParse(r.GetString(5), ignoreCase: false, out MahnVorbereitungStatus status) ||
            !Enum.IsDefined(status))
            return null;
        // Positions 0 to 16 follow GrundSpalten exactly, so a change to that constant must be
        // mirrored here.
        return new MahnVorbereitung
        {
            Id = r.GetInt32(0),
            FirmaId = r.GetInt32(1),
            RechnungId = r.GetInt32(2),
            Stufe = r.GetInt32(3),
            Aktiv = r.GetBoolean(4),
            Status = status,
            Grund = r.IsDBNull(6) ? null : r.GetString(6),
            VorbereitetAm = r.IsDBNull(7) ? null : r.GetDateTime(7),
            SpaeterBis = r.IsDBNull(8) ? null : r.GetDateTime(8),
            MahnungDokumentId = r.IsDBNull(9) ? null : r.GetInt32(9),
            VersendetAm = r.IsDBNull(10) ? null : r.GetDateTime(10),
            AbgeschlossenAm = r.IsDBNull(11) ? null : r.GetDateTime(11),
            BearbeitetVon = r.IsDBNull(12) ? null : r.GetString(12),
            UserId = r.IsDBNull(13) ? null : r.GetGuid(13),
            AngelegtAm = r.GetDateTime(14),
            GeaendertAm = r.GetDateTime(15),
            Version = r.GetInt32(16),
            // Ohne die Sperrspalte ist keine Zeile gesperrt.
            Einmalig = r.FieldCount > 17 && r.GetBoolean(17),
        };
    }

    /// <summary>
    /// Blank or whitespace-only names become null. Names longer than 120 characters keep only their
    /// first 120; for example, a 150-character name is stored as its first 120 characters.
    /// </summary>
    private static string? Kurz(string? wer)
    {
        if (string.IsNullOrWhiteSpace(wer)) return null;
        return wer.Length <= 120 ? wer : wer[..120];
    }
}
