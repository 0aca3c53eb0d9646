/*
 * Complaint cases are stored and read in SQL Server, and every query is filtered by the company ID
 * that is fetched fresh on each call. Each public write opens its own connection and transaction,
 * changes the case tables and then adds a row to dbo.reklamation_historie in that same
 * transaction, so data and history commit or roll back together. After commit, the result is read
 * back on a new connection, so callers get database-filled values such as IDs, timestamps, numbers
 * and row versions. Creations that carry a request ID are deduplicated: cases through the history
 * table and contacts through their own request_id column. Reading goes through shared column lists
 * and small mapper helpers that resolve columns by name and turn NULL into null or "".
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Reklamationen;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Server-Umsetzung des gemeinsamen Reklamationsfall-Speichers.
///
/// Fall, Positionen, Verlauf und Anhänge liegen in den Tabellen
/// <c>dbo.reklamationen</c>, <c>dbo.reklamation_positionen</c>,
/// <c>dbo.reklamation_kontakt</c> und <c>dbo.reklamation_anhang</c>.
/// Positionen lassen sich über
/// <c>IFallRepository.PositionHinzufuegenAsync</c> nachtragen.
///
/// Jede schreibende Aktion läuft in einer Transaktion mit dem aktiven
/// Mandanten als Scoping-Schutz; schlägt ein Schritt fehl, wird die
/// Transaktion zurückgerollt, ohne einen unvollständigen Stand zu
/// hinterlassen.
/// </summary>
public sealed class SqlFallRepository : IFallRepository
{
    /// <summary>
    /// A new SqlConnection is produced for every operation, and each method disposes its own
    /// connection. The factory must return an unopened connection, because every caller calls
    /// OpenAsync on it.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// This is asked again on every call through AktiveFirma rather than cached, so a change of the
    /// active company takes effect on the next operation.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;

    // Vollständige Spaltenlisten je Tabelle. Jede Abfrage liest diese Namen
    // explizit; die Leser lösen die Spalten per Name auf.
    private const string KopfSpalten = """
        id, firma_id, reklamations_nr, richtung, kunde_id, lieferant_id,
        lieferant_kontakt_id, einkauf_bestellung_id, eingangsvorgang_id,
        ansprechpartner_id, art, vermutete_ursache, einordnung, status, prioritaet,
        verantwortlicher_mitarbeiter_id, naechster_schritt, faellig_am_utc,
        wiedervorlage_am_utc, gemeldet_am_utc, festgestellt_am_utc, lieferdatum_utc,
        schadenseintritt_am_utc, mangelbeschreibung, interne_bemerkung, kundentext,
        kundenforderung, kundenforderung_text, eigene_entscheidung,
        entscheidung_begruendung, entschieden_von_mitarbeiter_id, entschieden_am_utc,
        ist_kulanz, ablehnungsgrund, forderung_betrag, ausgleich_betrag,
        ausgleich_art, waehrung, abschluss_ergebnis, abgeschlossen_am_utc,
        erstellt_am_utc, geaendert_am_utc, row_version_nummer
        """;

    /// <summary>
    /// The readers below look up every name used in LiesPosition, so this list and the mapper must
    /// stay in step. A column missing here makes GetOrdinal throw at read time.
    /// </summary>
    private const string PositionSpalten = """
        id, firma_id, reklamation_id, positions_nr, quelle_dokument_id,
        quelle_dokument_position_id, eingangsposition_id, einkauf_position_id,
        produkt_id, bezeichnung, gelieferte_menge, reklamierte_menge,
        bereits_reklamierte_menge, eingegangene_menge, gepruefte_menge,
        anerkannte_menge, abgelehnte_menge, korrigierte_menge, seriennummer,
        charge, mangel_text, positions_entscheidung, erstellt_am_utc, geaendert_am_utc
        """;

    /// <summary>
    /// This list is shared by HoleAsync, KontakteAsync, KontakteZuFaellenAsync and
    /// LiesKontaktAsync, so any column added to LiesKontakt must be added here for all four.
    /// </summary>
    private const string KontaktSpalten = """
        id, firma_id, reklamation_id, kontakt_am_utc, kanal, richtung,
        lieferant_kontakt_id, ansprechpartner_name, betreff, inhalt,
        zusage, zusage_bis_utc, zusage_erfuellt, email_id,
        erstellt_von_mitarbeiter_id, erstellt_von_name,
        erstellt_am_utc, geaendert_am_utc, request_id
        """;

    /// <summary>
    /// This list is only used by the fourth result set in HoleAsync, and it feeds LiesAnhang.
    /// </summary>
    private const string AnhangSpalten = """
        id, firma_id, reklamation_id, kontakt_id, original_dateiname,
        speicher_name, content_type, dateigroesse_bytes, hinzugefuegt_am_utc,
        hinzugefuegt_von_mitarbeiter_id
        """;

    /// <summary>
    /// Both delegates are required. Nothing is called here, so a failing connection string or a
    /// missing company only shows up on the first operation.
    /// </summary>
    public SqlFallRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory
            ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider
            ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    // ------------------------------------------------------------------
    // Anlage
    // ------------------------------------------------------------------

    public async Task<FallAggregat> AnlegenAsync(
        FallAnlageRequest request,
        CancellationToken ct = default)
    {
        // Validation runs before any connection is opened. A request that breaks the partner rule
        // therefore costs no database round trip.
        ArgumentNullException.ThrowIfNull(request);
        PruefeAnlage(request);
        // The company is resolved once, and the same value is used for the duplicate lookup, the
        // inserts and the history row, so every row in this creation shares one firma_id.
        var firma = AktiveFirma();

        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);

        // Everything up to the commit runs in this transaction, so a failure in the number
        // procedure or in a position insert also removes the header row that was already inserted.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        try
        {
            // Vor dem Schreiben: eine Neuanlage unter derselben Kennung liefert
            // den vorhandenen Fall. Die History dient als Idempotenztabelle.
            var vorhanden = await FindeAnlageAsync(connection, tx, firma, request.RequestId, ct);
            // A hit means an earlier call with the same request ID already finished. Nothing new
            // is written, and the read-only transaction is committed before the stored case is
            // returned.
            if (vorhanden.HasValue)
            {
                await tx.CommitAsync(ct);
                // HoleAsync opens its own connection and filters by the active company, so the
                // returned aggregate is the committed state, not what this request would have
                // written.
                return await HoleAsync(vorhanden.Value, ct)
                       ?? throw new InvalidOperationException("Der bereits angelegte Fall ist nicht lesbar.");
            }

            // The header insert comes first because every later step needs the new case ID that it
            // returns.
            var fallId = await FuegeKopfEinAsync(connection, tx, firma, request, ct);

            // Die Nummer vergibt die gespeicherte Prozedur
            // dbo.ReklamationAllocateNummer.
            await VergebeNummerAsync(connection, tx, firma, fallId, ct);

            // Positions are numbered 1 to n in the order of request.Positionen, because the
            // pre-increment below gives the first item 1. For example, three positions get the
            // numbers 1, 2 and 3. An empty list inserts no positions.
            var positionsNr = 0;
            foreach (var position in request.Positionen)
            {
                await FuegePositionEinAsync(connection, tx, firma, fallId, ++positionsNr, position, ct);
            }

            // This row also carries request.RequestId, and that makes a repeated call with the
            // same ID find this case through FindeAnlageAsync. If this row were dropped, the
            // deduplication for creations would stop working.
            await SchreibeHistorieAsync(connection, tx, firma, fallId,
                ReklamationHistorieObjektTyp.Kopf, fallId,
                ReklamationHistorieEreignis.Angelegt, "", "", "", request.RequestId,
                request.VerantwortlicherMitarbeiterId,
                request.ErstelltVonName, ct);

            await tx.CommitAsync(ct);

            // The aggregate is read after the commit, so it includes the number that the procedure
            // assigned and the defaults that the table filled in.
            return await HoleAsync(fallId, ct)
                   ?? throw new InvalidOperationException("Der angelegte Fall ist nicht lesbar.");
        }
        catch
        {
            // The catch also covers a failing HoleAsync after the commit. In that case the
            // transaction is already finished, the rollback helper does nothing, and the original
            // exception is rethrown.
            await SicherZurueckrollenAsync(tx, ct);
            throw;
        }
    }

    /// <summary>
    /// Checks the partner rule in memory before writing. Only a positive ID counts as present, so
    /// an ID of 0 is treated like null. In a supplier case, LieferantId 7 with KundeId 0 passes,
    /// while LieferantId 7 with KundeId 3 throws. For any other direction, only a positive
    /// LieferantId is rejected, and no customer ID is required here.
    /// </summary>
    private static void PruefeAnlage(FallAnlageRequest request)
    {
        // Genau ein Gegenpartner passend zur Richtung
        // (CK_reklamationen_partner).
        if (request.Richtung == ReklamationRichtung.GegenLieferant)
        {
            // A supplier case without a positive supplier ID is rejected, for example LieferantId
            // null or 0.
            if (!request.LieferantId.HasValue || request.LieferantId.Value <= 0)
            {
                throw new InvalidOperationException(
                    "Ein Lieferantenfall braucht einen Lieferanten (CK_reklamationen_partner).");
            }
            // A supplier case must not carry a positive customer ID as well.
            if (request.KundeId.HasValue && request.KundeId.Value > 0)
            {
                throw new InvalidOperationException(
                    "Ein Lieferantenfall traegt keinen Kunden (CK_reklamationen_partner).");
            }
        }
        else if (request.LieferantId.HasValue && request.LieferantId.Value > 0)
        {
            // This branch covers every direction other than GegenLieferant, and it only forbids a
            // positive supplier ID.
            throw new InvalidOperationException(
                "Ein Kundenfall traegt keinen Lieferanten (CK_reklamationen_partner).");
        }
    }

    /// <summary>
    /// Returns the ID of a case that was already created in this company with the given request ID,
    /// or null. The lookup runs inside the caller's transaction.
    /// </summary>
    private static async Task<int?> FindeAnlageAsync(
        SqlConnection connection,
        SqlTransaction tx,
        int firma,
        Guid requestId,
        CancellationToken ct)
    {
        // Requests carrying Guid.Empty skip the lookup, so such requests are never deduplicated
        // and each one inserts a new case.
        if (requestId == Guid.Empty)
        {
            return null;
        }

        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // Only history rows whose ereignis column is 0 count as a match, and TOP (1) keeps the
        // result to a single value even if several rows share the request ID.
        cmd.CommandText = """
            SELECT TOP (1) reklamation_id
            FROM dbo.reklamation_historie
            WHERE firma_id = @firma AND request_id = @request AND ereignis = 0;
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@request", requestId);
        var ergebnis = await cmd.ExecuteScalarAsync(ct);
        // ExecuteScalarAsync gives null when no row exists, and the pattern match turns anything
        // that is not an int into null.
        return ergebnis is int id ? id : null;
    }

    /// <summary>
    /// Inserts the header row and returns its identity through OUTPUT INSERTED.id. Columns not
    /// listed here take whatever the table supplies on insert, and the reader later reads those
    /// values back.
    /// </summary>
    private static async Task<int> FuegeKopfEinAsync(
        SqlConnection connection,
        SqlTransaction tx,
        int firma,
        FallAnlageRequest request,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO dbo.reklamationen (
                firma_id, richtung, kunde_id, lieferant_id, lieferant_kontakt_id,
                einkauf_bestellung_id, eingangsvorgang_id,
                art, prioritaet, mangelbeschreibung, verantwortlicher_mitarbeiter_id)
            OUTPUT INSERTED.id
            VALUES (
                @firma, @richtung, @kunde, @lieferant, @lieferantKontakt,
                @bestellung, @eingang,
                @art, @prio, @mangel, @verantwortlich);
            """;
        // Optional IDs are sent as DBNull when absent, and enums are sent as their integer value.
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@richtung", (int)request.Richtung);
        cmd.Parameters.AddWithValue("@kunde", (object?)request.KundeId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@lieferant", (object?)request.LieferantId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@lieferantKontakt", (object?)request.LieferantKontaktId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bestellung", (object?)request.EinkaufBestellungId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@eingang", (object?)request.EingangsvorgangId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@art", (int)request.Art);
        cmd.Parameters.AddWithValue("@prio", (int)request.Prioritaet);
        // A null description is stored as an empty string, not as NULL.
        cmd.Parameters.AddWithValue("@mangel", request.Mangelbeschreibung ?? "");
        cmd.Parameters.AddWithValue("@verantwortlich",
            (object?)request.VerantwortlicherMitarbeiterId ?? DBNull.Value);

        var ergebnis = await cmd.ExecuteScalarAsync(ct);
        // The cast assumes OUTPUT INSERTED.id always returns one int row for this single-row
        // insert.
        return (int)ergebnis!;
    }

    /// <summary>
    /// Calls the stored procedure with the company, the new case ID and the current UTC year. It
    /// must run after the header insert because it needs the case ID, and it runs inside the
    /// transaction so a later rollback also discards the assigned number.
    /// </summary>
    private static async Task VergebeNummerAsync(
        SqlConnection connection,
        SqlTransaction tx,
        int firma,
        int fallId,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = "dbo.ReklamationAllocateNummer";
        cmd.Parameters.AddWithValue("@firma_id", firma);
        cmd.Parameters.AddWithValue("@reklamation_id", fallId);
        // The year comes from the application clock in UTC, so a creation that spans New Year's
        // night uses the year of this call.
        cmd.Parameters.AddWithValue("@jahr", DateTime.UtcNow.Year);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Inserts one position row with the given number. It is shared by case creation and by
    /// PositionHinzufuegenAsync, and the caller is responsible for the number being unique within
    /// the case.
    /// </summary>
    private static async Task FuegePositionEinAsync(
        SqlConnection connection,
        SqlTransaction tx,
        int firma,
        int fallId,
        int positionsNr,
        FallPositionRequest position,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // Only the columns filled at intake are set. Quantities such as received, checked,
        // accepted or rejected take whatever the table supplies, and LiesPosition later reads them
        // back.
        cmd.CommandText = """
            INSERT INTO dbo.reklamation_positionen (
                firma_id, reklamation_id, positions_nr,
                eingangsposition_id, einkauf_position_id, produkt_id, bezeichnung,
                gelieferte_menge, reklamierte_menge, seriennummer, mangel_text)
            VALUES (
                @firma, @fall, @nr,
                @eingangsposition, @einkaufposition, @produkt, @bezeichnung,
                @geliefert, @reklamiert, @seriennummer, @mangel);
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@fall", fallId);
        // The number comes from the caller: either the loop counter in AnlegenAsync or
        // NaechstePositionsNrAsync.
        cmd.Parameters.AddWithValue("@nr", positionsNr);
        cmd.Parameters.AddWithValue("@eingangsposition", (object?)position.EingangspositionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@einkaufposition", (object?)position.EinkaufPositionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@produkt", (object?)position.ProduktId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bezeichnung", position.Bezeichnung ?? "");
        // Quantities are sent as they are, with no check in this method on their range or on the
        // claimed quantity compared with the delivered one.
        cmd.Parameters.AddWithValue("@geliefert", position.GelieferteMenge);
        cmd.Parameters.AddWithValue("@reklamiert", position.ReklamierteMenge);
        cmd.Parameters.AddWithValue("@seriennummer", position.Seriennummer ?? "");
        cmd.Parameters.AddWithValue("@mangel", position.MangelText ?? "");
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ------------------------------------------------------------------
    // Lesen
    // ------------------------------------------------------------------

    public async Task<FallAggregat?> HoleAsync(int fallId, CancellationToken ct = default)
    {
        // A non-positive ID returns null without touching the database. It is treated the same as
        // a case that does not exist.
        if (fallId <= 0)
        {
            return null;
        }

        // The case is only found if it belongs to the active company. An ID from another company
        // also gives null.
        var firma = AktiveFirma();
        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);

        await using var cmd = connection.CreateCommand();
        // Four result sets come back in one round trip, and they must be read in exactly this
        // order: header, positions by number, contacts newest first with ID as tie-breaker, and
        // attachments oldest first.
        cmd.CommandText = $"""
            SELECT {KopfSpalten} FROM dbo.reklamationen
            WHERE firma_id = @firma AND id = @id;

            SELECT {PositionSpalten} FROM dbo.reklamation_positionen
            WHERE firma_id = @firma AND reklamation_id = @id
            ORDER BY positions_nr;

            SELECT {KontaktSpalten} FROM dbo.reklamation_kontakt
            WHERE firma_id = @firma AND reklamation_id = @id
            ORDER BY kontakt_am_utc DESC, id DESC;

            SELECT {AnhangSpalten} FROM dbo.reklamation_anhang
            WHERE firma_id = @firma AND reklamation_id = @id
            ORDER BY hinzugefuegt_am_utc;
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@id", fallId);

        // Every later SELECT also filters by company and case, so if the header is missing, the
        // other three sets would be empty as well.
        await using var leser = await cmd.ExecuteReaderAsync(ct);
        if (!await leser.ReadAsync(ct))
        {
            return null;
        }
        // LiesKopf reads the current row. The reader then moves past the header set with
        // NextResultAsync, so a second header row would be ignored.
        var kopf = LiesKopf(leser);

        var positionen = new List<ReklamationPosition>();
        // Each NextResultAsync call moves to the next SELECT in the batch. Skipping one would map
        // contact rows with the position reader and fail on the column names.
        await leser.NextResultAsync(ct);
        while (await leser.ReadAsync(ct))
        {
            positionen.Add(LiesPosition(leser));
        }

        var kontakte = new List<ReklamationKontakt>();
        await leser.NextResultAsync(ct);
        while (await leser.ReadAsync(ct))
        {
            kontakte.Add(LiesKontakt(leser));
        }

        var anhaenge = new List<ReklamationAnhang>();
        await leser.NextResultAsync(ct);
        while (await leser.ReadAsync(ct))
        {
            anhaenge.Add(LiesAnhang(leser));
        }

        // The lists are the mutable List instances built above, assigned to the aggregate's
        // properties.
        return new FallAggregat
        {
            Kopf = kopf,
            Positionen = positionen,
            Kontakte = kontakte,
            Anhaenge = anhaenge
        };
    }

    /// <summary>
    /// Returns case headers for the active company, newest first, filtered by the optional criteria
    /// in FallFilter. No positions, contacts or attachments are loaded.
    /// </summary>
    public async Task<IReadOnlyList<Reklamation>> ListeAsync(
        FallFilter filter,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        var firma = AktiveFirma();
        // A non-positive MaxAnzahl falls back to 500. For example, MaxAnzahl 0 reads at most 500
        // rows, and MaxAnzahl 20 reads at most 20.
        var max = filter.MaxAnzahl > 0 ? filter.MaxAnzahl : 500;

        // Only fixed condition strings are collected, and all values travel as parameters. The
        // company condition is always present, so the WHERE clause is never empty.
        var bedingungen = new List<string> { "firma_id = @firma" };
        if (filter.Richtung.HasValue)
        {
            bedingungen.Add("richtung = @richtung");
        }
        if (filter.NurOffene)
        {
            // This filter excludes rows whose status is 16 or 17. The numbers are literals in the
            // SQL, not parameters.
            bedingungen.Add("status NOT IN (16, 17)");
        }
        if (filter.LieferantId.HasValue)
        {
            bedingungen.Add("lieferant_id = @lieferant");
        }
        if (filter.EinkaufBestellungId.HasValue)
        {
            bedingungen.Add("einkauf_bestellung_id = @bestellung");
        }
        if (filter.EingangsvorgangId.HasValue)
        {
            bedingungen.Add("eingangsvorgang_id = @eingang");
        }

        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);

        await using var cmd = connection.CreateCommand();
        // TOP takes the row limit as a parameter. The conditions are joined with AND, so all
        // filters that are set must match at once.
        cmd.CommandText = $"""
            SELECT TOP (@max) {KopfSpalten} FROM dbo.reklamationen
            WHERE {string.Join(" AND ", bedingungen)}
            ORDER BY erstellt_am_utc DESC, id DESC;
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        // Each optional parameter is only added when its condition was added above. The two
        // if-chains must stay paired, or the SQL would reference an undeclared parameter.
        cmd.Parameters.AddWithValue("@max", max);
        if (filter.Richtung.HasValue)
        {
            cmd.Parameters.AddWithValue("@richtung", (int)filter.Richtung.Value);
        }
        if (filter.LieferantId.HasValue)
        {
            cmd.Parameters.AddWithValue("@lieferant", filter.LieferantId.Value);
        }
        if (filter.EinkaufBestellungId.HasValue)
        {
            cmd.Parameters.AddWithValue("@bestellung", filter.EinkaufBestellungId.Value);
        }
        if (filter.EingangsvorgangId.HasValue)
        {
            cmd.Parameters.AddWithValue("@eingang", filter.EingangsvorgangId.Value);
        }

        var liste = new List<Reklamation>();
        await using var leser = await cmd.ExecuteReaderAsync(ct);
        while (await leser.ReadAsync(ct))
        {
            liste.Add(LiesKopf(leser));
        }
        return liste;
    }

    // ------------------------------------------------------------------
    // Kopf ändern
    // ------------------------------------------------------------------

    public async Task<Reklamation> AendereKopfAsync(
        Reklamation kopf,
        long erwarteteVersion,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(kopf);
        var firma = AktiveFirma();

        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);

        // The update and the history row share this transaction, so a concurrency failure also
        // discards the history row.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        try
        {
            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Only the editable header fields are overwritten. Partner, direction, number,
                // decision details and creation data stay as they are. The row-version check is
                // skipped when the expected version is 0.
                cmd.CommandText = """
                    UPDATE dbo.reklamationen SET
                        status = @status,
                        prioritaet = @prio,
                        art = @art,
                        vermutete_ursache = @ursache,
                        verantwortlicher_mitarbeiter_id = @verantwortlich,
                        naechster_schritt = @schritt,
                        faellig_am_utc = @faellig,
                        wiedervorlage_am_utc = @wiedervorlage,
                        mangelbeschreibung = @mangel,
                        interne_bemerkung = @intern,
                        kundentext = @gegenseitentext,
                        kundenforderung = @forderung,
                        eigene_entscheidung = @entscheidung,
                        lieferant_kontakt_id = @lieferantKontakt,
                        forderung_betrag = @betrag,
                        ausgleich_betrag = @ausgleich,
                        ausgleich_art = @ausgleichArt,
                        abschluss_ergebnis = @abschluss,
                        abgeschlossen_am_utc = @abgeschlossen,
                        geaendert_am_utc = SYSUTCDATETIME()
                    WHERE firma_id = @firma AND id = @id
                      AND (@erwartet = 0 OR CONVERT(BIGINT, row_version) = @erwartet);
                    """;
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.AddWithValue("@id", kopf.Id);
                // Optimistic concurrency: with erwarteteVersion 0 the update always applies. With
                // a non-zero value it only applies if the stored row_version, converted to BIGINT,
                // still equals that value.
                cmd.Parameters.AddWithValue("@erwartet", erwarteteVersion);
                cmd.Parameters.AddWithValue("@status", (int)kopf.Status);
                cmd.Parameters.AddWithValue("@prio", (int)kopf.Prioritaet);
                cmd.Parameters.AddWithValue("@art", (int)kopf.Art);
                cmd.Parameters.AddWithValue("@ursache", (int)kopf.VermuteteUrsache);
                cmd.Parameters.AddWithValue("@verantwortlich",
                    (object?)kopf.VerantwortlicherMitarbeiterId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@schritt", kopf.NaechsterSchritt ?? "");
                cmd.Parameters.AddWithValue("@faellig", (object?)kopf.FaelligAmUtc ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@wiedervorlage",
                    (object?)kopf.WiedervorlageAmUtc ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@mangel", kopf.Mangelbeschreibung ?? "");
                cmd.Parameters.AddWithValue("@intern", kopf.InterneBemerkung ?? "");
                cmd.Parameters.AddWithValue("@gegenseitentext", kopf.Kundentext ?? "");
                // Nullable enums are written as their integer value or as DBNull, matching how
                // LiesKopf reads them back.
                cmd.Parameters.AddWithValue("@forderung",
                    kopf.GeforderteLoesung.HasValue ? (int)kopf.GeforderteLoesung.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@entscheidung",
                    kopf.EigeneEntscheidung.HasValue ? (int)kopf.EigeneEntscheidung.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@lieferantKontakt",
                    (object?)kopf.LieferantKontaktId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@betrag", (object?)kopf.ForderungBetrag ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ausgleich", (object?)kopf.AusgleichBetrag ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ausgleichArt",
                    kopf.AusgleichArt.HasValue ? (int)kopf.AusgleichArt.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@abschluss", kopf.AbschlussErgebnis ?? "");
                cmd.Parameters.AddWithValue("@abgeschlossen",
                    (object?)kopf.AbgeschlossenAmUtc ?? DBNull.Value);

                // The affected row count decides success. Zero rows result from a stale version,
                // and equally from a wrong ID or a case of another company, and all three raise
                // the same concurrency exception.
                var betroffen = await cmd.ExecuteNonQueryAsync(ct);
                if (betroffen == 0)
                {
                    throw new FallConcurrencyException(
                        "Der Fall wurde zwischenzeitlich von jemand anderem geändert.");
                }
            }

            // This status history row is written after every successful update, with an empty old
            // value and the new status as its integer text. For example, status value 5 is stored
            // as "5".
            await SchreibeHistorieAsync(connection, tx, firma, kopf.Id,
                ReklamationHistorieObjektTyp.Kopf, kopf.Id,
                ReklamationHistorieEreignis.Statuswechsel,
                feld: "status", alt: "", neu: ((int)kopf.Status).ToString(),
                requestId: null,
                mitarbeiterId: kopf.VerantwortlicherMitarbeiterId,
                mitarbeiterName: "", ct: ct);

            await tx.CommitAsync(ct);
        }
        catch
        {
            await SicherZurueckrollenAsync(tx, ct);
            throw;
        }

        // The header is read again after the commit, so the caller gets the new row version to
        // pass as erwarteteVersion on the next change.
        var gut = await HoleAsync(kopf.Id, ct);
        return gut?.Kopf
               ?? throw new InvalidOperationException("Der geänderte Fall ist nicht lesbar.");
    }

    // ------------------------------------------------------------------
    // Position nachtragen
    // ------------------------------------------------------------------

    public async Task<ReklamationPosition> PositionHinzufuegenAsync(
        int fallId,
        FallPositionRequest position,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(position);
        // Unlike HoleAsync, a non-positive case ID raises an exception here instead of returning
        // an empty result.
        if (fallId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fallId),
                "Ohne bestehenden Fall laesst sich keine Position nachtragen.");
        }
        var firma = AktiveFirma();

        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);

        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        // The number is declared outside the try block because the read-back after the commit
        // needs it.
        int positionsNr;
        try
        {
            // The number is read under an update range lock, so a parallel call for the same case
            // waits until this transaction ends instead of getting the same number.
            positionsNr = await NaechstePositionsNrAsync(connection, tx, firma, fallId, ct);
            await FuegePositionEinAsync(connection, tx, firma, fallId, positionsNr, position, ct);

            // The insert does not return the new ID, so the row is looked up again through its
            // unique triple of company, case and number to attach the history entry.
            var positionsId = await FindePositionsIdAsync(connection, tx, firma, fallId, positionsNr, ct);
            await SchreibeHistorieAsync(connection, tx, firma, fallId,
                ReklamationHistorieObjektTyp.Position, positionsId,
                ReklamationHistorieEreignis.PositionEingang, "", "", "", null, null, "", ct);

            await tx.CommitAsync(ct);
        }
        catch
        {
            await SicherZurueckrollenAsync(tx, ct);
            throw;
        }

        // The position is read on a new connection after the commit, through the number assigned
        // above.
        return await LiesPositionAsync(fallId, positionsNr, ct);
    }

    /// <summary>
    /// Returns the highest position number of the case plus one. With positions 1, 2 and 3 it
    /// returns 4, and a case without positions gives 1 through COALESCE.
    /// </summary>
    private static async Task<int> NaechstePositionsNrAsync(
        SqlConnection connection,
        SqlTransaction tx,
        int firma,
        int fallId,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // UPDLOCK with HOLDLOCK keeps the scanned range locked until the transaction ends, which
        // makes number assignment per case serial across concurrent callers.
        cmd.CommandText = """
            SELECT COALESCE(MAX(positions_nr), 0) + 1
            FROM dbo.reklamation_positionen WITH (UPDLOCK, HOLDLOCK)
            WHERE firma_id = @firma AND reklamation_id = @fall;
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@fall", fallId);
        var ergebnis = await cmd.ExecuteScalarAsync(ct);
        // An aggregate without GROUP BY always returns exactly one row, so the cast never sees
        // null.
        return (int)ergebnis!;
    }

    /// <summary>
    /// Looks up the ID of a position that was just inserted in the same transaction. It must be
    /// called before the commit, because the insert is not yet visible to other connections.
    /// </summary>
    private static async Task<int> FindePositionsIdAsync(
        SqlConnection connection,
        SqlTransaction tx,
        int firma,
        int fallId,
        int positionsNr,
        CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT id FROM dbo.reklamation_positionen
            WHERE firma_id = @firma AND reklamation_id = @fall AND positions_nr = @nr;
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@fall", fallId);
        cmd.Parameters.AddWithValue("@nr", positionsNr);
        var ergebnis = await cmd.ExecuteScalarAsync(ct);
        return (int)ergebnis!;
    }

    /// <summary>
    /// Reads one position of the active company by case and number, and throws if it is missing. It
    /// runs outside any transaction.
    /// </summary>
    private async Task<ReklamationPosition> LiesPositionAsync(
        int fallId,
        int positionsNr,
        CancellationToken ct)
    {
        var firma = AktiveFirma();
        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = $"""
            SELECT {PositionSpalten} FROM dbo.reklamation_positionen
            WHERE firma_id = @firma AND reklamation_id = @fall AND positions_nr = @nr;
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@fall", fallId);
        cmd.Parameters.AddWithValue("@nr", positionsNr);

        await using var leser = await cmd.ExecuteReaderAsync(ct);
        if (!await leser.ReadAsync(ct))
        {
            throw new InvalidOperationException(
                $"Position {positionsNr} des Falls {fallId} ist nicht lesbar.");
        }
        return LiesPosition(leser);
    }

    // ------------------------------------------------------------------
    // Verlauf
    // ------------------------------------------------------------------

    public async Task<ReklamationKontakt> KontaktAnlegenAsync(
        ReklamationKontakt kontakt,
        CancellationToken ct = default)
    {
        // The same rule about a deadline without a commitment is enforced before the database so
        // that the caller gets a readable message instead of a constraint error.
        ArgumentNullException.ThrowIfNull(kontakt);
        // Keine Frist ohne Zusage.
        if (kontakt.ZusageBisUtc.HasValue && string.IsNullOrWhiteSpace(kontakt.Zusage))
        {
            throw new InvalidOperationException(
                "Eine Frist ohne Zusage ist nicht zulässig (CK_rekla_kontakt_zusage).");
        }
        var firma = AktiveFirma();

        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);

        // The duplicate check and the insert share this transaction, so both see the same state
        // for the request ID.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        // The result is assigned inside the using block and returned after the catch, so the
        // transaction is disposed before the method returns.
        ReklamationKontakt ergebnis;
        try
        {
            // Dieselbe request_id legt den Eintrag nicht doppelt an.
            if (kontakt.RequestId.HasValue)
            {
                // The lookup is scoped to the company only, not to the case, so a request ID
                // already used for a contact on any case of this company returns that existing
                // contact.
                await using var pruefung = connection.CreateCommand();
                pruefung.Transaction = tx;
                pruefung.CommandText = """
                    SELECT TOP (1) id FROM dbo.reklamation_kontakt
                    WHERE firma_id = @firma AND request_id = @request;
                    """;
                pruefung.Parameters.AddWithValue("@firma", firma);
                pruefung.Parameters.AddWithValue("@request", kontakt.RequestId.Value);
                var vorhanden = await pruefung.ExecuteScalarAsync(ct);
                // On a hit, the contact stored first is read back and returned unchanged. The
                // fields of the new request are ignored.
                if (vorhanden is int vorhandeneId)
                {
                    await tx.CommitAsync(ct);
                    return await LiesKontaktAsync(vorhandeneId, ct);
                }
            }

            // Contact timestamps for creation and change are not in the column list, so the table
            // supplies them.
            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO dbo.reklamation_kontakt (
                        firma_id, reklamation_id, kontakt_am_utc, kanal, richtung,
                        lieferant_kontakt_id, ansprechpartner_name, betreff, inhalt,
                        zusage, zusage_bis_utc, zusage_erfuellt, email_id,
                        erstellt_von_mitarbeiter_id, erstellt_von_name, request_id)
                    OUTPUT INSERTED.id
                    VALUES (
                        @firma, @fall, @am, @kanal, @richtung,
                        @lieferantKontakt, @ansprechpartner, @betreff, @inhalt,
                        @zusage, @zusageBis, @erfuellt, @email,
                        @vonId, @vonName, @request);
                    """;
                // The helper adds every contact parameter that this INSERT references, including
                // the case and request ID.
                FuelleKontaktparameter(cmd, firma, kontakt);
                // The new ID from OUTPUT INSERTED.id is needed as the history object ID and for
                // the read-back.
                var id = (int)(await cmd.ExecuteScalarAsync(ct))!;

                // The request ID is also copied into the history row, alongside the contact's own
                // request_id column.
                await SchreibeHistorieAsync(connection, tx, firma, kontakt.ReklamationId,
                    ReklamationHistorieObjektTyp.Kontakt, id,
                    ReklamationHistorieEreignis.PositionEingang,
                    "", "", "", kontakt.RequestId,
                    kontakt.ErstelltVonMitarbeiterId,
                    kontakt.ErstelltVonName, ct);

                await tx.CommitAsync(ct);
                // The read-back runs after the commit on its own connection. If it fails, the
                // catch finds the transaction finished and only rethrows.
                ergebnis = await LiesKontaktAsync(id, ct);
            }
        }
        catch
        {
            await SicherZurueckrollenAsync(tx, ct);
            throw;
        }
        return ergebnis;
    }

    /// <summary>
    /// Updates one contact of the active company and returns the stored state. It uses the same
    /// validation as creation and requires that the row exists.
    /// </summary>
    public async Task<ReklamationKontakt> KontaktAendernAsync(
        ReklamationKontakt kontakt,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(kontakt);
        // Same check as in KontaktAnlegenAsync, done before any connection is opened.
        if (kontakt.ZusageBisUtc.HasValue && string.IsNullOrWhiteSpace(kontakt.Zusage))
        {
            throw new InvalidOperationException(
                "Eine Frist ohne Zusage ist nicht zulässig (CK_rekla_kontakt_zusage).");
        }
        var firma = AktiveFirma();

        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);

        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        try
        {
            // Case, request ID and creator fields are not in the SET list, so a change never moves
            // a contact to another case or changes who created it.
            await using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    UPDATE dbo.reklamation_kontakt SET
                        kontakt_am_utc = @am,
                        kanal = @kanal,
                        richtung = @richtung,
                        lieferant_kontakt_id = @lieferantKontakt,
                        ansprechpartner_name = @ansprechpartner,
                        betreff = @betreff,
                        inhalt = @inhalt,
                        zusage = @zusage,
                        zusage_bis_utc = @zusageBis,
                        zusage_erfuellt = @erfuellt,
                        email_id = @email,
                        geaendert_am_utc = SYSUTCDATETIME()
                    WHERE firma_id = @firma AND id = @id;
                    """;
                // The helper also adds parameters that this UPDATE does not use. Only the ID is
                // added separately, because the INSERT does not need it.
                FuelleKontaktparameter(cmd, firma, kontakt);
                cmd.Parameters.AddWithValue("@id", kontakt.Id);
                var betroffen = await cmd.ExecuteNonQueryAsync(ct);
                // Zero affected rows means no contact with this ID exists in the active company,
                // and the transaction is rolled back with no history row.
                if (betroffen == 0)
                {
                    throw new InvalidOperationException($"Verlaufseintrag {kontakt.Id} nicht gefunden.");
                }
            }

            // The history row records the new state of ZusageErfuellt through bool.ToString, for
            // example "True" or "False". The case ID comes from the caller's object, not from the
            // stored row.
            await SchreibeHistorieAsync(connection, tx, firma, kontakt.ReklamationId,
                ReklamationHistorieObjektTyp.Kontakt, kontakt.Id,
                ReklamationHistorieEreignis.PositionEingang,
                feld: "zusage_erfuellt", alt: "", neu: kontakt.ZusageErfuellt.ToString(),
                requestId: null,
                mitarbeiterId: kontakt.ErstelltVonMitarbeiterId,
                mitarbeiterName: kontakt.ErstelltVonName, ct: ct);

            await tx.CommitAsync(ct);
        }
        catch
        {
            await SicherZurueckrollenAsync(tx, ct);
            throw;
        }

        // The returned contact is read from the database, so values the caller sent for fields
        // outside the SET list are replaced by the stored ones.
        return await LiesKontaktAsync(kontakt.Id, ct);
    }

    public async Task<IReadOnlyList<ReklamationKontakt>> KontakteAsync(
        int fallId,
        CancellationToken ct = default)
    {
        // A non-positive ID returns an empty list without a database call.
        if (fallId <= 0)
        {
            return Array.Empty<ReklamationKontakt>();
        }
        var firma = AktiveFirma();

        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);

        await using var cmd = connection.CreateCommand();
        // The sort order matches the contact set in HoleAsync, newest contact first and the higher
        // ID first on equal times.
        cmd.CommandText = $"""
            SELECT {KontaktSpalten} FROM dbo.reklamation_kontakt
            WHERE firma_id = @firma AND reklamation_id = @fall
            ORDER BY kontakt_am_utc DESC, id DESC;
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@fall", fallId);

        var liste = new List<ReklamationKontakt>();
        await using var leser = await cmd.ExecuteReaderAsync(ct);
        while (await leser.ReadAsync(ct))
        {
            liste.Add(LiesKontakt(leser));
        }
        return liste;
    }

    // ------------------------------------------------------------------
    // Stapellesen
    // ------------------------------------------------------------------

    public async Task<IReadOnlyDictionary<int, IReadOnlyList<ReklamationKontakt>>> KontakteZuFaellenAsync(
        IReadOnlyCollection<int> fallIds,
        CancellationToken ct = default)
    {
        // A null collection is treated as empty, and non-positive or repeated IDs are dropped. For
        // example, {5, 0, 5, -2, 9} becomes [5, 9].
        var ids = (fallIds ?? Array.Empty<int>()).Where(i => i > 0).Distinct().ToArray();
        // With no usable ID, an empty dictionary is returned without a database call.
        if (ids.Length == 0)
        {
            return new Dictionary<int, IReadOnlyList<ReklamationKontakt>>();
        }
        var firma = AktiveFirma();

        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);

        await using var cmd = connection.CreateCommand();
        // The IDs travel as one JSON array parameter and are unpacked with OPENJSON into a table
        // variable, so any number of IDs needs only one parameter. Values that do not convert to
        // INT are skipped.
        cmd.CommandText = $"""
            DECLARE @ids TABLE (id INT NOT NULL PRIMARY KEY);
            INSERT INTO @ids (id)
            SELECT DISTINCT TRY_CONVERT(INT, [value])
            FROM OPENJSON(@ids_json)
            WHERE TRY_CONVERT(INT, [value]) IS NOT NULL;

            SELECT {KontaktSpalten} FROM dbo.reklamation_kontakt k
            WHERE k.firma_id = @firma AND k.reklamation_id IN (SELECT id FROM @ids)
            ORDER BY k.reklamation_id, k.kontakt_am_utc DESC, k.id DESC;
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        // For [5, 9], the parameter text is the JSON array [5,9].
        cmd.Parameters.AddWithValue("@ids_json", JsonConvert.SerializeObject(ids));

        // Every requested ID gets a key up front, so a case without contacts still appears with an
        // empty list instead of being missing.
        var ergebnis = ids.ToDictionary(id => id, _ => new List<ReklamationKontakt>());
        await using var leser = await cmd.ExecuteReaderAsync(ct);
        while (await leser.ReadAsync(ct))
        {
            var kontakt = LiesKontakt(leser);
            // Only rows for requested IDs are kept. Within each list the order is newest first,
            // because of the ORDER BY.
            if (ergebnis.TryGetValue(kontakt.ReklamationId, out var liste))
            {
                liste.Add(kontakt);
            }
        }

        // The lists are exposed as IReadOnlyList in a new dictionary, and the underlying List
        // instances stay the same.
        return ergebnis.ToDictionary(
            paar => paar.Key,
            paar => (IReadOnlyList<ReklamationKontakt>)paar.Value);
    }

    /// <summary>
    /// Reads one contact of the active company by ID on its own connection. A missing row raises an
    /// exception, so callers never get null.
    /// </summary>
    private async Task<ReklamationKontakt> LiesKontaktAsync(int id, CancellationToken ct)
    {
        var firma = AktiveFirma();

        await using var connection = _connectionFactory();
        await connection.OpenAsync(ct);

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = $"""
            SELECT {KontaktSpalten} FROM dbo.reklamation_kontakt
            WHERE firma_id = @firma AND id = @id;
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@id", id);

        await using var leser = await cmd.ExecuteReaderAsync(ct);
        if (!await leser.ReadAsync(ct))
        {
            throw new InvalidOperationException($"Verlaufseintrag {id} nicht gefunden.");
        }
        return LiesKontakt(leser);
    }

    /// <summary>
    /// Fills the contact parameters shared by KontaktAnlegenAsync and KontaktAendernAsync. The
    /// parameter names must match both statements. Optional IDs and dates become DBNull, and
    /// optional texts become "".
    /// </summary>
    private static void FuelleKontaktparameter(
        SqlCommand cmd,
        int firma,
        ReklamationKontakt kontakt)
    {
        // The company comes from the caller's AktiveFirma value, not from kontakt.FirmaId, so a
        // contact object cannot write into another company.
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@fall", kontakt.ReklamationId);
        cmd.Parameters.AddWithValue("@am", kontakt.KontaktAmUtc);
        cmd.Parameters.AddWithValue("@kanal", (int)kontakt.Kanal);
        cmd.Parameters.AddWithValue("@richtung", (int)kontakt.Richtung);
        cmd.Parameters.AddWithValue("@lieferantKontakt",
            (object?)kontakt.LieferantKontaktId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ansprechpartner", kontakt.AnsprechpartnerName ?? "");
        cmd.Parameters.AddWithValue("@betreff", kontakt.Betreff ?? "");
        cmd.Parameters.AddWithValue("@inhalt", kontakt.Inhalt ?? "");
        cmd.Parameters.AddWithValue("@zusage", kontakt.Zusage ?? "");
        cmd.Parameters.AddWithValue("@zusageBis", (object?)kontakt.ZusageBisUtc ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@erfuellt", kontakt.ZusageErfuellt);
        cmd.Parameters.AddWithValue("@email", (object?)kontakt.EmailId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@vonId",
            (object?)kontakt.ErstelltVonMitarbeiterId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@vonName", kontakt.ErstelltVonName ?? "");
        cmd.Parameters.AddWithValue("@request", (object?)kontakt.RequestId ?? DBNull.Value);
    }

    // ------------------------------------------------------------------
    // History
    // ------------------------------------------------------------------

    private static async Task SchreibeHistorieAsync(
        SqlConnection connection,
        SqlTransaction tx,
        int firma,
        int fallId,
        ReklamationHistorieObjektTyp objektTyp,
        int objektId,
        ReklamationHistorieEreignis ereignis,
        string? feld,
        string? alt,
        string? neu,
        Guid? requestId,
        int? mitarbeiterId,
        string mitarbeiterName,
        CancellationToken ct)
    {
        // Writes one history row inside the caller's transaction, which is why it takes the
        // connection and transaction instead of opening its own. Null field texts are stored as
        // "", while missing request or employee IDs are stored as NULL.
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO dbo.reklamation_historie (
                firma_id, reklamation_id, objekt_typ, objekt_id, ereignis,
                feld, alter_wert, neuer_wert, request_id,
                erstellt_von_mitarbeiter_id, erstellt_von_name)
            VALUES (
                @firma, @fall, @objektTyp, @objektId, @ereignis,
                @feld, @alt, @neu, @request,
                @vonId, @vonName);
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.AddWithValue("@fall", fallId);
        cmd.Parameters.AddWithValue("@objektTyp", (int)objektTyp);
        cmd.Parameters.AddWithValue("@objektId", objektId);
        cmd.Parameters.AddWithValue("@ereignis", (int)ereignis);
        // Empty strings for feld, alt and neu stand for "not recorded", as in the creation and
        // position events.
        cmd.Parameters.AddWithValue("@feld", feld ?? "");
        cmd.Parameters.AddWithValue("@alt", alt ?? "");
        cmd.Parameters.AddWithValue("@neu", neu ?? "");
        cmd.Parameters.AddWithValue("@request", (object?)requestId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@vonId", (object?)mitarbeiterId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@vonName", mitarbeiterName ?? "");
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ------------------------------------------------------------------
    // Leser
    // ------------------------------------------------------------------

    // Alle Spalten werden per Name aufgelöst, nicht über ihre Position.
    private static Reklamation LiesKopf(SqlDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        ReklamationsNr = Text(r, "reklamations_nr"),
        Richtung = (ReklamationRichtung)r.GetInt32(r.GetOrdinal("richtung")),
        KundeId = NullbareZahl(r, "kunde_id"),
        LieferantId = NullbareZahl(r, "lieferant_id"),
        LieferantKontaktId = NullbareZahl(r, "lieferant_kontakt_id"),
        EinkaufBestellungId = NullbareZahl(r, "einkauf_bestellung_id"),
        EingangsvorgangId = NullbareZahl(r, "eingangsvorgang_id"),
        AnsprechpartnerId = NullbareZahl(r, "ansprechpartner_id"),
        Art = (ReklamationsArt)r.GetInt32(r.GetOrdinal("art")),
        VermuteteUrsache = (ReklamationUrsache)r.GetInt32(r.GetOrdinal("vermutete_ursache")),
        Einordnung = (ReklamationEinordnung)r.GetInt32(r.GetOrdinal("einordnung")),
        Status = (ReklamationStatus)r.GetInt32(r.GetOrdinal("status")),
        Prioritaet = (ReklamationPrioritaet)r.GetInt32(r.GetOrdinal("prioritaet")),
        VerantwortlicherMitarbeiterId = NullbareZahl(r, "verantwortlicher_mitarbeiter_id"),
        NaechsterSchritt = Text(r, "naechster_schritt"),
        FaelligAmUtc = NullbaresDatum(r, "faellig_am_utc"),
        WiedervorlageAmUtc = NullbaresDatum(r, "wiedervorlage_am_utc"),
        GemeldetAmUtc = r.GetDateTime(r.GetOrdinal("gemeldet_am_utc")),
        FestgestelltAmUtc = NullbaresDatum(r, "festgestellt_am_utc"),
        LieferdatumUtc = NullbaresDatum(r, "lieferdatum_utc"),
        SchadenseintrittAmUtc = NullbaresDatum(r, "schadenseintritt_am_utc"),
        Mangelbeschreibung = Text(r, "mangelbeschreibung"),
        InterneBemerkung = Text(r, "interne_bemerkung"),
        Kundentext = Text(r, "kundentext"),
        GeforderteLoesung = NullbareZahl(r, "kundenforderung") is int forderung
            ? (Kundenforderung)forderung : null,
        KundenforderungText = Text(r, "kundenforderung_text"),
        EigeneEntscheidung = NullbareZahl(r, "eigene_entscheidung") is int entscheidung
            ? (ReklamationEntscheidung)entscheidung : null,
        EntscheidungBegruendung = Text(r, "entscheidung_begruendung"),
        EntschiedenVonMitarbeiterId = NullbareZahl(r, "entschieden_von_mitarbeiter_id"),
        EntschiedenAmUtc = NullbaresDatum(r, "entschieden_am_utc"),
        IstKulanz = r.GetBoolean(r.GetOrdinal("ist_kulanz")),
        Ablehnungsgrund = NullbareZahl(r, "ablehnungsgrund") is int grund
            ? (ReklamationAblehnungsgrund)grund : null,
        ForderungBetrag = NullbarerBetrag(r, "forderung_betrag"),
        AusgleichBetrag = NullbarerBetrag(r, "ausgleich_betrag"),
        AusgleichArt = NullbareZahl(r, "ausgleich_art") is int art
            ? (FallAusgleichArt)art : null,
        Waehrung = Text(r, "waehrung"),
        AbschlussErgebnis = Text(r, "abschluss_ergebnis"),
        AbgeschlossenAmUtc = NullbaresDatum(r, "abgeschlossen_am_utc"),
        ErstelltAmUtc = r.GetDateTime(r.GetOrdinal("erstellt_am_utc")),
        GeaendertAmUtc = r.GetDateTime(r.GetOrdinal("geaendert_am_utc")),
        RowVersion = r.GetInt64(r.GetOrdinal("row_version_nummer"))
    };

    /// <summary>
    /// Maps a position row. The source position reference is the only column read with
    /// TextOderNull, so it stays null when empty in the database, while other texts become "".
    /// </summary>
    private static ReklamationPosition LiesPosition(SqlDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        ReklamationId = r.GetInt32(r.GetOrdinal("reklamation_id")),
        PositionsNr = r.GetInt32(r.GetOrdinal("positions_nr")),
        QuelleDokumentId = NullbareZahl(r, "quelle_dokument_id"),
        QuelleDokumentPositionId = TextOderNull(r, "quelle_dokument_position_id"),
        EingangspositionId = NullbareZahl(r, "eingangsposition_id"),
        EinkaufPositionId = NullbareZahl(r, "einkauf_position_id"),
        ProduktId = NullbareZahl(r, "produkt_id"),
        Bezeichnung = Text(r, "bezeichnung"),
        GelieferteMenge = r.GetDecimal(r.GetOrdinal("gelieferte_menge")),
        ReklamierteMenge = r.GetDecimal(r.GetOrdinal("reklamierte_menge")),
        BereitsReklamierteMenge = r.GetDecimal(r.GetOrdinal("bereits_reklamierte_menge")),
        EingegangeneMenge = r.GetDecimal(r.GetOrdinal("eingegangene_menge")),
        GepruefteMenge = r.GetDecimal(r.GetOrdinal("gepruefte_menge")),
        AnerkannteMenge = r.GetDecimal(r.GetOrdinal("anerkannte_menge")),
        AbgelehnteMenge = r.GetDecimal(r.GetOrdinal("abgelehnte_menge")),
        KorrigierteMenge = r.GetDecimal(r.GetOrdinal("korrigierte_menge")),
        Seriennummer = Text(r, "seriennummer"),
        Charge = Text(r, "charge"),
        MangelText = Text(r, "mangel_text"),
        PositionsEntscheidung = NullbareZahl(r, "positions_entscheidung") is int entscheidung
            ? (ReklamationEntscheidung)entscheidung : null,
        ErstelltAmUtc = r.GetDateTime(r.GetOrdinal("erstellt_am_utc")),
        GeaendertAmUtc = r.GetDateTime(r.GetOrdinal("geaendert_am_utc"))
    };

    /// <summary>
    /// Maps a contact row. The request ID is read back as a nullable Guid, matching the DBNull
    /// written by FuelleKontaktparameter.
    /// </summary>
    private static ReklamationKontakt LiesKontakt(SqlDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        ReklamationId = r.GetInt32(r.GetOrdinal("reklamation_id")),
        KontaktAmUtc = r.GetDateTime(r.GetOrdinal("kontakt_am_utc")),
        Kanal = (FallKontaktKanal)r.GetInt32(r.GetOrdinal("kanal")),
        Richtung = (FallKontaktRichtung)r.GetInt32(r.GetOrdinal("richtung")),
        LieferantKontaktId = NullbareZahl(r, "lieferant_kontakt_id"),
        AnsprechpartnerName = Text(r, "ansprechpartner_name"),
        Betreff = Text(r, "betreff"),
        Inhalt = Text(r, "inhalt"),
        Zusage = Text(r, "zusage"),
        ZusageBisUtc = NullbaresDatum(r, "zusage_bis_utc"),
        ZusageErfuellt = r.GetBoolean(r.GetOrdinal("zusage_erfuellt")),
        EmailId = NullbareZahl(r, "email_id"),
        ErstelltVonMitarbeiterId = NullbareZahl(r, "erstellt_von_mitarbeiter_id"),
        ErstelltVonName = Text(r, "erstellt_von_name"),
        ErstelltAmUtc = r.GetDateTime(r.GetOrdinal("erstellt_am_utc")),
        GeaendertAmUtc = r.GetDateTime(r.GetOrdinal("geaendert_am_utc")),
        RequestId = NullbareKennung(r, "request_id")
    };

    /// <summary>
    /// Maps an attachment row. The file size is read as Int64, so that column must be BIGINT or
    /// GetInt64 throws.
    /// </summary>
    private static ReklamationAnhang LiesAnhang(SqlDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        ReklamationId = r.GetInt32(r.GetOrdinal("reklamation_id")),
        KontaktId = NullbareZahl(r, "kontakt_id"),
        OriginalDateiname = Text(r, "original_dateiname"),
        SpeicherName = Text(r, "speicher_name"),
        ContentType = Text(r, "content_type"),
        DateigroesseBytes = r.GetInt64(r.GetOrdinal("dateigroesse_bytes")),
        HinzugefuegtAmUtc = r.GetDateTime(r.GetOrdinal("hinzugefuegt_am_utc")),
        HinzugefuegtVonMitarbeiterId = NullbareZahl(r, "hinzugefuegt_von_mitarbeiter_id")
    };

    /// <summary>
    /// Returns "" for NULL, so mapped text properties are never null. GetString throws if the
    /// column is not a string type.
    /// </summary>
    private static string Text(SqlDataReader r, string spalte)
    {
        var wert = r.GetOrdinal(spalte);
        return r.IsDBNull(wert) ? "" : r.GetString(wert);
    }

    /// <summary>
    /// The same as Text, except that NULL stays null for callers that need to tell missing apart
    /// from empty.
    /// </summary>
    private static string? TextOderNull(SqlDataReader r, string spalte)
    {
        var wert = r.GetOrdinal(spalte);
        return r.IsDBNull(wert) ? null : r.GetString(wert);
    }

    /// <summary>
    /// The nullable readers share one pattern: find the column by name, return null on DBNull, and
    /// otherwise read it with the typed getter, which throws on a type mismatch.
    /// </summary>
    private static int? NullbareZahl(SqlDataReader r, string spalte)
    {
        var wert = r.GetOrdinal(spalte);
        return r.IsDBNull(wert) ? null : r.GetInt32(wert);
    }

    private static decimal? NullbarerBetrag(SqlDataReader r, string spalte)
    {
        var wert = r.GetOrdinal(spalte);
        return r.IsDBNull(wert) ? null : r.GetDecimal(wert);
    }

    private static DateTime? NullbaresDatum(SqlDataReader r, string spalte)
    {
        var wert = r.GetOrdinal(spalte);
        return r.IsDBNull(wert) ? null : r.GetDateTime(wert);
    }

    private static Guid? NullbareKennung(SqlDataReader r, string spalte)
    {
        var wert = r.GetOrdinal(spalte);
        return r.IsDBNull(wert) ? null : r.GetGuid(wert);
    }

    /// <summary>
    /// Rolls back while keeping the caller's exception intact. A rollback error of type
    /// InvalidOperationException is swallowed so that the throw in the catch block rethrows the
    /// original failure.
    /// </summary>
    private static async Task SicherZurueckrollenAsync(SqlTransaction tx, CancellationToken ct)
    {
        try
        {
            // After a commit or a rollback, the transaction no longer reports a connection, so
            // failures after a successful commit skip the rollback here.
            if (tx.Connection is not null)
            {
                await tx.RollbackAsync(ct);
            }
        }
        catch (InvalidOperationException)
        {
            // Transaktion bereits beendet – das eigentliche Ergebnis bleibt erhalten.
        }
    }

    /// <summary>
    /// Every public operation calls this before touching the database. A provider value of 0 or
    /// below stops the call before any connection is opened.
    /// </summary>
    private int AktiveFirma()
    {
        var firma = _firmaIdProvider();
        if (firma <= 0)
        {
            throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt.");
        }
        return firma;
    }
}
