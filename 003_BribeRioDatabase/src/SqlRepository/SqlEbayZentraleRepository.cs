/*
 * Keeps the eBay data of the session's current firm in three SQL Server tables: fetched records,
 * one fetch state per area, and a log of actions. Every public method opens its own connection
 * from the factory, reads the current firm id, and limits each statement to that firm through the
 * @firma parameter. Input first passes through EbayZentraleRegeln, which checks or prepares it
 * before any SQL runs. When a table is missing (error 208), writing methods raise an
 * InvalidOperationException, while reading methods return null or an empty result. IstBereitAsync
 * lets callers test for all three tables up front.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Ebay;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Serverspiegel der eBay-Zentrale (Migration <c>315</c>). Eine Abfrage anderer
/// Fachbereiche an die Zentrale ist eine Abfrage an die eigene Datenbank.
/// </summary>
public sealed class SqlEbayZentraleRepository : IEbayZentraleRepository
{
    /// <summary>
    /// Invoked anew for each operation, so one repository instance follows whichever firm the
    /// session holds at that moment.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    /// <summary>
    /// Read only when an action is logged; its value becomes the user_id column.
    /// </summary>
    private readonly Func<Guid?> _userIdProvider;
    /// <summary>Fehlercode: ungültiger Objektname. Im SQL-Server-Zweig das <c>42P01</c> je Datenbankart
    /// (<c>docs/database-product-strategy.md</c>): die Ablage ist nicht eingespielt.</summary>
    private const int UngueltigerObjektname = 208;

    /// <summary>Zeilen je Befehl.</summary>
    private const int ZeilenJeBefehl = 100;

    /// <summary>
    /// The column order here fixes the reader indexes in LiesDatensatz, so reordering or inserting
    /// a column means shifting every index there. The same holds for the next two lists, read in
    /// AbrufstaendeAsync and AktionenAsync.
    /// </summary>
    private const string DatensatzSpalten =
        "id, firma_id, bereich, schluessel, titel, status, datum_utc, betrag, waehrung, bezug, kunde, daten_json, abgerufen_utc, geaendert_utc, version";
    private const string AbrufstandSpalten =
        "id, firma_id, bereich, beginn_utc, ende_utc, erfolg, anzahl, fortsetzung, fehler, geaendert_utc";
    private const string AktionSpalten =
        "id, firma_id, zeit_utc, bereich, aktion, risiko, ziel, erfolg, ergebnis, meldungen, benutzer, quelle, argumente_json, user_id";

    /// <summary>
    /// Each delegate is required, but none is invoked here, so a missing firm only shows up when an
    /// operation runs.
    /// </summary>
    public SqlEbayZentraleRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <inheritdoc />
    public int? AngemeldeteFirmaId
    {
        get
        {
            try
            {
                // Returns null instead of throwing when no firm is set. An id of 0 or below and a
                // provider that throws InvalidOperationException both read as "no firm".
                var id = _firmaIdProvider();
                return id > 0 ? id : null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Strict counterpart to AngemeldeteFirmaId, used by the data methods: a non-positive id aborts
    /// the call before a connection is opened. Any exception from the provider itself propagates
    /// unchanged.
    /// </summary>
    private int Firma()
    {
        var id = _firmaIdProvider();
        if (id <= 0)
            throw new InvalidOperationException("Bitte zuerst eine Firma auswählen.");
        return id;
    }

    /// <inheritdoc />
    public async Task<bool> IstBereitAsync(CancellationToken ct = default)
    {
        // Needs no selected firm, and errors from opening the connection reach the caller
        // unchanged.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        // OBJECT_ID with type U matches only user tables. The result is 1 only if all three exist,
        // so a partly applied schema counts as not ready. No 208 handling is needed here, because
        // OBJECT_ID yields NULL instead of raising an error.
        cmd.CommandText = """
SELECT CASE WHEN OBJECT_ID(N'dbo.ebay_datensaetze', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.ebay_abrufstand', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.ebay_aktionen', N'U') IS NOT NULL
            THEN 1 ELSE 0 END;
""";
        var wert = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(wert) == 1;
    }

    // ------------------------------------------------------------------ Datensaetze

    /// <inheritdoc />
    public async Task DatensaetzeSchreibenAsync(
        IReadOnlyList<EbayDatensatzModel> zeilen, CancellationToken ct = default)
    {
        var firma = Firma();
        // The rules turn the caller's rows into the final list for this firm; an empty result
        // returns before any connection is opened.
        var vorbereitet = EbayZentraleRegeln.ZeilenVorbereiten(zeilen, firma);
        if (vorbereitet.Count == 0)
            return;

        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            // One transaction spans every batch. If any batch fails, CommitAsync is never reached,
            // and disposing the uncommitted transaction rolls back the batches already sent.
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync(
                IsolationLevel.ReadCommitted, ct);

            // One timestamp serves the whole call, so every row it inserts or changes gets the
            // same geaendert_utc.
            var jetzt = DateTime.UtcNow;
            // Each row binds 11 parameters, so a batch of 100 holds 1100 plus @firma and @jetzt,
            // 1102 in all, below SQL Server's limit of 2100 per request. For example, 250 rows run
            // as three commands with 100, 100 and 50 rows.
            for (var start = 0; start < vorbereitet.Count; start += ZeilenJeBefehl)
            {
                var charge = vorbereitet.Skip(start).Take(ZeilenJeBefehl).ToList();
                await using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                // The text is built for this batch's size, so the last, smaller batch gets exactly
                // as many VALUES tuples as it has rows.
                cmd.CommandText = MergeText(charge.Count);
                cmd.Parameters.AddWithValue("@firma", firma);
                Zeit(cmd, "@jetzt", jetzt);
                for (var i = 0; i < charge.Count; i++)
                {
                    // Index i is the suffix MergeText used for tuple i; the fourth row, for
                    // example, binds @b3, @s3 and so on up to @a3.
                    ZeileParameter(cmd, i, charge[i]);
                }
                await cmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            throw new InvalidOperationException(
                "Die Ablage der eBay-Zentrale (Migration 315) ist in dieser Datenbank nicht eingespielt.", ex);
        }
    }

    /// <summary>
    /// <c>MERGE</c> je Charge. <c>id</c>, <c>version</c> und <c>geaendert_utc</c> setzt allein der
    /// Server: Versionszaehler und Aenderungszeitpunkt sind Bestandteil der Aenderung, nicht Eingabe.
    /// Der Versionszaehler zaehlt NUR eine echte Aenderung (Inhaltsvergleich) - ein Wiederholungslauf
    /// desselben Bestandes aendert ihn nicht.
    /// </summary>
    private static string MergeText(int zeilen)
    {
        // Builds one VALUES tuple per row, with placeholders carrying the row index. Date, amount
        // and fetch time are cast so the source columns have the same types as the table columns.
        var werte = new System.Text.StringBuilder();
        for (var i = 0; i < zeilen; i++)
        {
            if (i > 0) werte.Append(",\n       ");
            werte.Append($"(@b{i}, @s{i}, @ti{i}, @st{i}, CAST(@d{i} AS DATETIME2(3)), " +
                         $"CAST(@be{i} AS DECIMAL(18,4)), @w{i}, @bz{i}, @k{i}, @j{i}, CAST(@a{i} AS DATETIME2(3)))");
        }

        // Inhaltsvergleich mit binaerer Sortierung, damit auch eine Aenderung nur der
        // Gross-/Kleinschreibung zaehlt. EXCEPT statt = / <> : EXCEPT behandelt zwei NULL als gleich,
        // ein Vergleich mit <> liefert bei NULL nur UNKNOWN.
        var gleichWenn =
            "EXISTS (SELECT s.titel COLLATE Latin1_General_100_BIN2, s.status COLLATE Latin1_General_100_BIN2, s.datum_utc, s.betrag, s.waehrung COLLATE Latin1_General_100_BIN2, s.bezug COLLATE Latin1_General_100_BIN2, s.kunde COLLATE Latin1_General_100_BIN2, s.daten_json COLLATE Latin1_General_100_BIN2 EXCEPT SELECT t.titel COLLATE Latin1_General_100_BIN2, t.status COLLATE Latin1_General_100_BIN2, t.datum_utc, t.betrag, t.waehrung COLLATE Latin1_General_100_BIN2, t.bezug COLLATE Latin1_General_100_BIN2, t.kunde COLLATE Latin1_General_100_BIN2, t.daten_json COLLATE Latin1_General_100_BIN2)";

        // HOLDLOCK keeps the key range locked from the match check to the insert, so two
        // concurrent writers cannot both miss and insert the same firm, area and key. The EXISTS
        // test is true when the incoming compared columns differ from the stored ones. Both CASE
        // expressions read the row's values from before this update, so version and geaendert_utc
        // always move together. abgerufen_utc is overwritten on every match but is not compared,
        // so a repeated fetch only refreshes it. New rows start at version 1.
        return $"""
MERGE dbo.ebay_datensaetze WITH (HOLDLOCK) AS t
USING (VALUES {werte}) AS s (bereich, schluessel, titel, status, datum_utc, betrag, waehrung, bezug, kunde, daten_json, abgerufen_utc)
   ON t.firma_id = @firma AND t.bereich = s.bereich AND t.schluessel = s.schluessel
WHEN MATCHED THEN UPDATE SET
     t.version = CASE WHEN {gleichWenn} THEN t.version + 1 ELSE t.version END,
     t.geaendert_utc = CASE WHEN {gleichWenn} THEN @jetzt ELSE t.geaendert_utc END,
     t.titel = s.titel, t.status = s.status, t.datum_utc = s.datum_utc, t.betrag = s.betrag, t.waehrung = s.waehrung,
     t.bezug = s.bezug, t.kunde = s.kunde, t.daten_json = s.daten_json, t.abgerufen_utc = s.abgerufen_utc
WHEN NOT MATCHED BY TARGET THEN
     INSERT (firma_id, bereich, schluessel, titel, status, datum_utc, betrag, waehrung, bezug, kunde, daten_json, abgerufen_utc, geaendert_utc, version)
     VALUES (@firma, s.bereich, s.schluessel, s.titel, s.status, s.datum_utc, s.betrag, s.waehrung, s.bezug, s.kunde, s.daten_json,
             s.abgerufen_utc, @jetzt, 1);
""";
    }

    /// <summary>
    /// Binds one row under the names MergeText generated for index i. Both must use the same
    /// prefixes (b, s, ti, st, d, be, w, bz, k, j, a), or the command fails on an undeclared
    /// variable.
    /// </summary>
    private static void ZeileParameter(SqlCommand cmd, int i, EbayDatensatzModel z)
    {
        Text(cmd, "@b" + i, z.Bereich, 100);
        Text(cmd, "@s" + i, z.Schluessel, 400);
        Text(cmd, "@ti" + i, z.Titel, 500);
        Text(cmd, "@st" + i, z.Status, 100);
        Zeit(cmd, "@d" + i, z.DatumUtc);
        // The amount gets precision 18 and scale 4, matching the CAST in the VALUES tuple; a null
        // amount is sent as DBNull.
        var betrag = cmd.Parameters.Add("@be" + i, SqlDbType.Decimal);
        betrag.Precision = 18;
        betrag.Scale = 4;
        betrag.Value = (object?)z.Betrag ?? DBNull.Value;
        Text(cmd, "@w" + i, z.Waehrung, 10);
        Text(cmd, "@bz" + i, z.Bezug, 200);
        Text(cmd, "@k" + i, z.Kunde, 200);
        // Size -1 binds NVARCHAR(MAX), so the parameter puts no length cap on the JSON.
        Text(cmd, "@j" + i, z.DatenJson, -1);
        Zeit(cmd, "@a" + i, z.AbgerufenUtc);
    }

    /// <inheritdoc />
    public async Task DatensaetzeAusduennenAsync(
        string bereich, IReadOnlyCollection<string> behalten, CancellationToken ct = default)
    {
        // Both checks run before the firm lookup, so invalid arguments fail even when no firm is
        // selected.
        EbayZentraleRegeln.DatensatzBereichPruefen(bereich, nameof(bereich));
        var liste = EbayZentraleRegeln.BehaltenPruefen(behalten, nameof(behalten));
        var firma = Firma();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            // Behalten-Liste als ein JSON-Parameter: die Zahl der Parameter je Befehl ist begrenzt,
            // die Liste kann lang sein.
            cmd.CommandText = """
DELETE FROM dbo.ebay_datensaetze
 WHERE firma_id = @firma
   AND bereich = @bereich
   AND schluessel NOT IN (SELECT [value] COLLATE Latin1_General_100_BIN2 FROM OPENJSON(@behalten));
""";
            cmd.Parameters.AddWithValue("@firma", firma);
            Text(cmd, "@bereich", bereich, 100);
            // The list is sent as a JSON array of strings and expanded by OPENJSON. The binary
            // collation makes the NOT IN match exact, so a stored key that differs only in case is
            // deleted. If the list serializes to an empty array, the subquery yields no rows and
            // every row of the area for this firm is deleted.
            Text(cmd, "@behalten", System.Text.Json.JsonSerializer.Serialize(liste), -1);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            throw new InvalidOperationException(
                "Die Ablage der eBay-Zentrale (Migration 315) ist in dieser Datenbank nicht eingespielt.", ex);
        }
    }

    /// <inheritdoc />
    public async Task<int> DatensaetzeAufraeumenAsync(
        string bereich, DateTime aelterAlsUtc, CancellationToken ct = default)
    {
        // Uses the filter check rather than the record check, so here the area may also be a
        // prefix.
        EbayZentraleRegeln.FilterBereichPruefen(bereich, nameof(bereich));
        var firma = Firma();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            // Datum, ersatzweise Abrufzeit: ein Eintrag ohne Datum zaehlt nach seinem letzten Abruf.
            var bedingung = EbayZentraleRegeln.IstPraefix(bereich)
                ? "LEFT(bereich, LEN(@bereich)) = @bereich"
                : "bereich = @bereich";
            // For a prefix, LEFT compares the first LEN(@bereich) characters, so every area
            // starting with the given text is cleaned up; otherwise only the exact area is.
            cmd.CommandText = $"""
DELETE FROM dbo.ebay_datensaetze
 WHERE firma_id = @firma
   AND {bedingung}
   AND COALESCE(datum_utc, abgerufen_utc) < @grenze;
""";
            cmd.Parameters.AddWithValue("@firma", firma);
            Text(cmd, "@bereich", bereich, 100);
            // The cutoff passes through the rules' Utc conversion. Rows whose date (or fetch time,
            // when no date is set) is strictly earlier are removed.
            Zeit(cmd, "@grenze", EbayZentraleRegeln.Utc(aelterAlsUtc));
            // Returns the number of deleted rows, 0 when none matched.
            return await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            throw new InvalidOperationException(
                "Die Ablage der eBay-Zentrale (Migration 315) ist in dieser Datenbank nicht eingespielt.", ex);
        }
    }

    /// <inheritdoc />
    public async Task<bool> DatensatzEntfernenAsync(
        string bereich, string schluessel, CancellationToken ct = default)
    {
        // Both arguments are checked before the firm, so invalid input fails even when no firm is
        // selected.
        EbayZentraleRegeln.DatensatzBereichPruefen(bereich, nameof(bereich));
        EbayZentraleRegeln.SchluesselPruefen(schluessel, nameof(schluessel));
        var firma = Firma();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
DELETE FROM dbo.ebay_datensaetze
 WHERE firma_id = @firma
   AND bereich = @bereich
   AND schluessel = @schluessel;
""";
            cmd.Parameters.AddWithValue("@firma", firma);
            Text(cmd, "@bereich", bereich, 100);
            Text(cmd, "@schluessel", schluessel, 400);
            var anzahl = await cmd.ExecuteNonQueryAsync(ct);
            // True only if a row was deleted; an unknown key gives false rather than an exception.
            return anzahl > 0;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            throw new InvalidOperationException(
                "Die Ablage der eBay-Zentrale (Migration 315) ist in dieser Datenbank nicht eingespielt.", ex);
        }
    }

    /// <inheritdoc />
    public async Task<(IReadOnlyList<EbayDatensatzModel> Zeilen, int Gesamt)> DatensaetzeLesenAsync(
        EbayDatensatzFilter filter, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        EbayZentraleRegeln.FilterBereichPruefen(filter.Bereich, nameof(filter));
        var firma = Firma();
        // Offset and page size come from the rules and are bound as parameters, not written into
        // the text.
        var (versatz, groesse) = EbayZentraleRegeln.Seite(filter);
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            // Bedingung adds its parameters to this command, so it must be called on the same
            // command that executes the text.
            var bedingung = Bedingung(cmd, filter, firma);
            // Both statements share one WHERE text and one parameter set, so the count and the
            // page see the same filter. Descending datum_utc puts rows without a date last. Using
            // id as the final key gives a total order, so consecutive pages neither overlap nor
            // skip rows.
            cmd.CommandText = $"""
SELECT COUNT(*) FROM dbo.ebay_datensaetze WHERE {bedingung};
SELECT {DatensatzSpalten} FROM dbo.ebay_datensaetze WHERE {bedingung}
 ORDER BY datum_utc DESC, abgerufen_utc DESC, schluessel ASC, id ASC
 OFFSET @versatz ROWS FETCH NEXT @groesse ROWS ONLY;
""";
            cmd.Parameters.AddWithValue("@versatz", versatz);
            cmd.Parameters.AddWithValue("@groesse", groesse);

            await using var r = await cmd.ExecuteReaderAsync(ct);
            // The first result set holds the total for the whole filter, independent of paging.
            // NextResultAsync then moves on to the page rows.
            var gesamt = await r.ReadAsync(ct) ? r.GetInt32(0) : 0;
            await r.NextResultAsync(ct);
            var zeilen = new List<EbayDatensatzModel>();
            while (await r.ReadAsync(ct))
            {
                zeilen.Add(LiesDatensatz(r));
            }
            return ((IReadOnlyList<EbayDatensatzModel>)zeilen, gesamt);
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            // A missing table reads as an empty page with total 0, not as an error.
            return ((IReadOnlyList<EbayDatensatzModel>)Array.Empty<EbayDatensatzModel>(), 0);
        }
    }

    /// <summary>
    /// WHERE-Bedingung zum Filter; alle Filter-Werte gehen als Parameter, nicht im Befehlstext.
    /// </summary>
    private static string Bedingung(SqlCommand cmd, EbayDatensatzFilter f, int firma)
    {
        // The firm condition always comes first, so every query built here is limited to one firm.
        var teile = new List<string> { "firma_id = @firma" };
        cmd.Parameters.AddWithValue("@firma", firma);

        if (EbayZentraleRegeln.IstPraefix(f.Bereich))
        {
            // Praefix als LIKE-Muster; Platzhalter im Bereich sind maskiert.
            teile.Add("bereich LIKE @bereich ESCAPE N'\\'");
            // Escaping before the % is appended keeps the area literal, so only the trailing %
            // acts as a wildcard. A 100-character area in which every character is escaped grows
            // to 200 characters, and the % makes 201.
            Text(cmd, "@bereich", LikeMaskieren(f.Bereich) + "%", 201);
        }
        else
        {
            teile.Add("bereich = @bereich");
            Text(cmd, "@bereich", f.Bereich, 100);
        }
        if (f.VonUtc is { } von)
        {
            // Both bounds are inclusive and test datum_utc only, so rows without a date drop out
            // as soon as either bound is set.
            teile.Add("datum_utc >= @von");
            Zeit(cmd, "@von", EbayZentraleRegeln.Utc(von));
        }
        if (f.BisUtc is { } bis)
        {
            teile.Add("datum_utc <= @bis");
            Zeit(cmd, "@bis", EbayZentraleRegeln.Utc(bis));
        }
        if (!string.IsNullOrWhiteSpace(f.Status))
        {
            // LOWER on both sides makes the match case-insensitive whatever the column collation
            // is. A blank filter value adds no condition.
            teile.Add("LOWER(status) = LOWER(@status)");
            Text(cmd, "@status", f.Status, 4000);
        }
        if (!string.IsNullOrWhiteSpace(f.Bezug))
        {
            teile.Add("LOWER(bezug) = LOWER(@bezug)");
            Text(cmd, "@bezug", f.Bezug, 4000);
        }
        if (!string.IsNullOrWhiteSpace(f.Text))
        {
            teile.Add("(LOWER(titel) LIKE @text ESCAPE N'\\' OR LOWER(schluessel) LIKE @text ESCAPE N'\\' " +
                      "OR LOWER(bezug) LIKE @text ESCAPE N'\\' OR LOWER(kunde) LIKE @text ESCAPE N'\\')");
            // Suchtext klein geschrieben gegen LOWER der Spalten: unabhaengig von der Gross-/Kleinschreibung.
            Text(cmd, "@text", "%" + LikeMaskieren(f.Text.Trim().ToLowerInvariant()) + "%", -1);
        }
        return string.Join(" AND ", teile);
    }

    /// <summary>
    /// Maskiert die LIKE-Platzhalter fuer ein Muster mit <c>ESCAPE N'\'</c>.
    /// </summary>
    internal static string LikeMaskieren(string text) =>
        text.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal)
            .Replace("[", "\\[", StringComparison.Ordinal);

    /// <inheritdoc />
    public async Task<EbayDatensatzModel?> DatensatzAsync(
        string bereich, string schluessel, CancellationToken ct = default)
    {
        // A blank area or key returns null before the firm check, so this path does not throw when
        // no firm is selected.
        if (string.IsNullOrWhiteSpace(bereich) || string.IsNullOrWhiteSpace(schluessel))
            return null;
        var firma = Firma();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $"""
SELECT TOP (1) {DatensatzSpalten} FROM dbo.ebay_datensaetze
 WHERE firma_id = @firma AND bereich = @bereich AND schluessel = @schluessel;
""";
            cmd.Parameters.AddWithValue("@firma", firma);
            Text(cmd, "@bereich", bereich, 4000);
            Text(cmd, "@schluessel", schluessel, 4000);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // TOP (1) returns at most one row; no row gives null.
            return await r.ReadAsync(ct) ? LiesDatensatz(r) : null;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            // A missing table reads the same as a record that was not found.
            return null;
        }
    }

    /// <summary>
    /// Indexes follow DatensatzSpalten. Bereich, Schluessel, DatenJson and Version are read without
    /// a null check. A null fetch or change time becomes default(DateTime).
    /// </summary>
    private static EbayDatensatzModel LiesDatensatz(SqlDataReader r) => new()
    {
        Id = r.GetInt64(0),
        FirmaId = r.GetInt32(1),
        Bereich = r.GetString(2),
        Schluessel = r.GetString(3),
        Titel = TextLesen(r, 4),
        Status = TextLesen(r, 5),
        DatumUtc = ZeitLesen(r, 6),
        Betrag = r.IsDBNull(7) ? null : r.GetDecimal(7),
        Waehrung = TextLesen(r, 8),
        Bezug = TextLesen(r, 9),
        Kunde = TextLesen(r, 10),
        DatenJson = r.GetString(11),
        AbgerufenUtc = ZeitLesen(r, 12) ?? default,
        GeaendertUtc = ZeitLesen(r, 13) ?? default,
        Version = r.GetInt32(14),
    };

    private static string? TextLesen(SqlDataReader r, int i) =>
        r.IsDBNull(i) ? null : r.GetString(i);
    /// <summary>
    /// SQL Server returns datetime2 values with Kind Unspecified; SpecifyKind marks them as UTC
    /// without shifting the clock value.
    /// </summary>
    private static DateTime? ZeitLesen(SqlDataReader r, int i) =>
        r.IsDBNull(i) ? null : DateTime.SpecifyKind(r.GetDateTime(i), DateTimeKind.Utc);

    // ------------------------------------------------------------------ Abrufstand

    /// <inheritdoc />
    public async Task<IReadOnlyList<EbayAbrufstandModel>> AbrufstaendeAsync(CancellationToken ct = default)
    {
        var firma = Firma();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            // Returns one row per area stored for the firm, sorted by area name.
            cmd.CommandText = $"SELECT {AbrufstandSpalten} FROM dbo.ebay_abrufstand WHERE firma_id = @firma ORDER BY bereich ASC;";
            cmd.Parameters.AddWithValue("@firma", firma);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            var liste = new List<EbayAbrufstandModel>();
            while (await r.ReadAsync(ct))
            {
                liste.Add(new EbayAbrufstandModel
                {
                    Id = r.GetInt64(0),
                    FirmaId = r.GetInt32(1),
                    Bereich = r.GetString(2),
                    BeginnUtc = ZeitLesen(r, 3),
                    EndeUtc = ZeitLesen(r, 4),
                    Erfolg = r.GetBoolean(5),
                    Anzahl = r.GetInt32(6),
                    Fortsetzung = TextLesen(r, 7),
                    Fehler = TextLesen(r, 8),
                    GeaendertUtc = ZeitLesen(r, 9) ?? default,
                });
            }
            return liste;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            // A missing table reads as no fetch state at all.
            return Array.Empty<EbayAbrufstandModel>();
        }
    }

    /// <inheritdoc />
    public async Task AbrufstandSetzenAsync(EbayAbrufstandModel stand, CancellationToken ct = default)
    {
        var firma = Firma();
        // The rules prepare the state for this firm. Its GeaendertUtc is written as given, unlike
        // records, where the write call supplies its own timestamp.
        var s = EbayZentraleRegeln.AbrufstandVorbereiten(stand, firma);
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            // Upsert keyed by firm and area: the first call for an area inserts, and later calls
            // overwrite every state column. HOLDLOCK stops two concurrent first calls from
            // inserting the same area twice.
            cmd.CommandText = """
MERGE dbo.ebay_abrufstand WITH (HOLDLOCK) AS t
USING (SELECT @bereich AS bereich) AS s
   ON t.firma_id = @firma AND t.bereich = s.bereich
WHEN MATCHED THEN UPDATE SET
     t.beginn_utc = @beginn, t.ende_utc = @ende, t.erfolg = @erfolg, t.anzahl = @anzahl, t.fortsetzung = @fortsetzung,
     t.fehler = @fehler, t.geaendert_utc = @geaendert
WHEN NOT MATCHED BY TARGET THEN
     INSERT (firma_id, bereich, beginn_utc, ende_utc, erfolg, anzahl, fortsetzung, fehler, geaendert_utc)
     VALUES (@firma, s.bereich, @beginn, @ende, @erfolg, @anzahl, @fortsetzung, @fehler, @geaendert);
""";
            cmd.Parameters.AddWithValue("@firma", firma);
            Text(cmd, "@bereich", s.Bereich, 100);
            Zeit(cmd, "@beginn", s.BeginnUtc);
            Zeit(cmd, "@ende", s.EndeUtc);
            cmd.Parameters.AddWithValue("@erfolg", s.Erfolg);
            cmd.Parameters.AddWithValue("@anzahl", s.Anzahl);
            Text(cmd, "@fortsetzung", s.Fortsetzung, 2000);
            Text(cmd, "@fehler", s.Fehler, 4000);
            Zeit(cmd, "@geaendert", s.GeaendertUtc);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            throw new InvalidOperationException(
                "Die Ablage der eBay-Zentrale (Migration 315) ist in dieser Datenbank nicht eingespielt.", ex);
        }
    }

    // ------------------------------------------------------------------ Protokoll

    /// <inheritdoc />
    public async Task AktionSchreibenAsync(EbayAktionModel aktion, CancellationToken ct = default)
    {
        var firma = Firma();
        // The user id is read from the session at write time and handed to the rules together with
        // the caller's action.
        var a = EbayZentraleRegeln.AktionVorbereiten(aktion, firma, _userIdProvider());
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            // user_id aus der Sitzung; OUTPUT liefert die neue id zurueck.
            cmd.CommandText = """
INSERT INTO dbo.ebay_aktionen (firma_id, zeit_utc, bereich, aktion, risiko, ziel, erfolg, ergebnis, meldungen, benutzer, quelle, argumente_json, user_id)
OUTPUT INSERTED.id
VALUES (@firma, @zeit, @bereich, @aktion, @risiko, @ziel, @erfolg, @ergebnis, @meldungen, @benutzer, @quelle, @argumente, @user);
""";
            cmd.Parameters.AddWithValue("@firma", firma);
            Zeit(cmd, "@zeit", a.ZeitUtc);
            Text(cmd, "@bereich", a.Bereich, 100);
            Text(cmd, "@aktion", a.Aktion, 200);
            Text(cmd, "@risiko", a.Risiko, 40);
            Text(cmd, "@ziel", a.Ziel, 400);
            cmd.Parameters.AddWithValue("@erfolg", a.Erfolg);
            Text(cmd, "@ergebnis", a.Ergebnis, 4000);
            Text(cmd, "@meldungen", a.Meldungen, -1);
            Text(cmd, "@benutzer", a.Benutzer, 200);
            Text(cmd, "@quelle", a.Quelle, 20);
            Text(cmd, "@argumente", a.ArgumenteJson, -1);
            cmd.Parameters.Add("@user", SqlDbType.UniqueIdentifier).Value = (object?)a.UserId ?? DBNull.Value;
            // The id returned by OUTPUT INSERTED.id is assigned to the caller's aktion, so the
            // caller sees the new id once the await completes.
            aktion.Id = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            throw new InvalidOperationException(
                "Die Ablage der eBay-Zentrale (Migration 315) ist in dieser Datenbank nicht eingespielt.", ex);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<EbayAktionModel>> AktionenAsync(
        string? bereich, int hoechstens, CancellationToken ct = default)
    {
        // A limit of zero or less returns an empty list before the firm is checked or a connection
        // is opened.
        if (hoechstens <= 0)
            return Array.Empty<EbayAktionModel>();
        var firma = Firma();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            // A null area lists all areas, while any other value, including an empty string,
            // filters on that exact area. Results come newest first, with id breaking ties between
            // actions logged at the same time.
            cmd.CommandText = $"""
SELECT TOP (@n) {AktionSpalten} FROM dbo.ebay_aktionen
 WHERE firma_id = @firma{(bereich is null ? "" : " AND bereich = @bereich")}
 ORDER BY zeit_utc DESC, id DESC;
""";
            // TOP takes the limit as a parameter, so the number is bound rather than spliced into
            // the text.
            cmd.Parameters.AddWithValue("@n", hoechstens);
            cmd.Parameters.AddWithValue("@firma", firma);
            if (bereich is not null)
            {
                Text(cmd, "@bereich", bereich, 4000);
            }
            await using var r = await cmd.ExecuteReaderAsync(ct);
            var liste = new List<EbayAktionModel>();
            while (await r.ReadAsync(ct))
            {
                liste.Add(new EbayAktionModel
                {
                    Id = r.GetInt64(0),
                    FirmaId = r.GetInt32(1),
                    ZeitUtc = ZeitLesen(r, 2) ?? default,
                    Bereich = r.GetString(3),
                    Aktion = r.GetString(4),
                    Risiko = r.GetString(5),
                    Ziel = TextLesen(r, 6),
                    Erfolg = r.GetBoolean(7),
                    Ergebnis = r.GetString(8),
                    Meldungen = TextLesen(r, 9),
                    Benutzer = TextLesen(r, 10),
                    Quelle = r.GetString(11),
                    ArgumenteJson = TextLesen(r, 12),
                    UserId = r.IsDBNull(13) ? null : r.GetGuid(13),
                });
            }
            return liste;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return Array.Empty<EbayAktionModel>();
        }
    }

    /// <summary>
    /// A null value becomes DBNull, so the column receives SQL NULL. Size -1 means NVARCHAR(MAX).
    /// </summary>
    private static void Text(SqlCommand cmd, string name, string? wert, int groesse) =>
        cmd.Parameters.Add(name, SqlDbType.NVarChar, groesse).Value = (object?)wert ?? DBNull.Value;

    /// <summary>
    /// Binds DATETIME2 with scale 3, i.e. millisecond precision. Non-null values pass through the
    /// rules' Utc conversion first, and null becomes DBNull.
    /// </summary>
    private static void Zeit(SqlCommand cmd, string name, DateTime? wert)
    {
        var parameter = cmd.Parameters.Add(name, SqlDbType.DateTime2);
        parameter.Scale = 3;
        parameter.Value = wert is { } z ? (object)EbayZentraleRegeln.Utc(z) : DBNull.Value;
    }
}
