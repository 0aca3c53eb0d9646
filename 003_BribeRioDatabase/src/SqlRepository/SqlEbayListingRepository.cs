/*
 * Stores and reads a company's eBay offers, tool settings, manufacturers, category memory, action
 * log, editor locks and offer templates in SQL Server, and most queries are scoped to the company
 * id from the provider. Read methods open their own connection, run one query, and return an empty
 * list or null when a table is missing (error 208). Most writes go through SchreibenAsync, which
 * opens a ReadCommitted transaction, takes an exclusive sp_getapplock named per company, reads the
 * database clock once, and passes connection, transaction and that time to a work delegate. The
 * live sync splits its rows into parts, each written in its own such transaction, and only the
 * last part hides undelivered offers, cleans up and stamps the last sync. Small helpers bind typed
 * parameters and map reader columns by position, so the column lists and the reader indices must
 * stay in step.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Ebay;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Verwaltungsliste und Stand der eBay-Angebote in der zentralen SQL-Ablage.
/// Jede Anfrage öffnet ihre eigene Verbindung; schreibende Vorgänge laufen in einer Transaktion
/// unter einer Anwendungssperre (<c>sp_getapplock</c>) und stempeln mit der Zeit der Datenbank.
/// </summary>
public sealed class SqlEbayListingRepository : IEbayListingRepository
{
    /// <summary>Fehlt im Zielschema noch die eBay-Tabelle, bedeutet das: Migrationen nicht eingespielt.</summary>
    private const int UngueltigerObjektname = 208; // Invalid object name.

    /// <summary>Wartezeit auf die Anwendungssperre in Millisekunden.</summary>
    private const int SperreWarteMs = 15000;

    /// <summary>Alle Spalten, die die Verwaltungsliste anzeigt ("<c>daten_json</c>" sind die Rohdaten).</summary>
    private const string AngebotSpalten = "id, firma_id, status, item_id, produkt_id, titel, sku, geaendert_utc, ausgeblendet_utc, version, "
                                        + "daten_json, erstellt_utc, arbeitsplatz, abbild_utc";

    /// <summary>Höchstzahl an Zeilen je Teil des Live-Abgleichs; jedes Teil läuft in einer eigenen Transaktion.</summary>
    public const int TeilZeilen = 50;

    /// <summary>
    /// Höchstmenge an Eingangsdaten je Teil in Bytes, bemessen an der Länge der gelieferten Rohdaten (UTF-16).
    /// </summary>
    internal const int TeilBytes = 1500000;

    /// <summary>
    /// The column order fixes the reader indices in ProtokollAsync, from index 0 for id to 12 for
    /// herkunft. Adding or moving a column means shifting every GetXxx index there.
    /// </summary>
    private const string ProtokollSpalten = "id, firma_id, zeit_utc, aktion, angebot_id, item_id, titel, erfolg, ergebnis, meldungen, benutzer, arbeitsplatz, herkunft";

    /// <summary>
    /// LiesVorlage reads these columns purely by position, from 0 for firma_id to 11 for
    /// geaendert_von, so this order and that method must change together.
    /// </summary>
    private const string VorlageSpalten = "firma_id, id, name, name_schluessel, daten_json, herkunft, bestaetigt, version, erstellt_utc, erstellt_von, geaendert_utc, geaendert_von";

    /// <summary>
    /// Called once per operation to create a new connection, which that operation opens and
    /// disposes. The factory therefore has to hand out a fresh instance on every call.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Called on every use rather than once, so each call sees the currently selected company. A
    /// value of zero or less means no company is selected (see Firma).
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    /// <summary>
    /// Cache for Ziel, filled on first access. It holds the fallback label too when the connection
    /// string could not be read.
    /// </summary>
    private string? _ziel;

    /// <summary>
    /// Only stores the two delegates and opens no connection. A bad connection string therefore
    /// shows up on the first query, or as the bare "sqlserver" label in Ziel.
    /// </summary>
    public SqlEbayListingRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    /// <summary>Anzahl der Teile des letzten Live-Abgleichs.</summary>
    public int LetzteTeile { get; private set; }

    /// <summary>
    /// Gives the selected company without throwing. A provider value of zero or less, or an
    /// InvalidOperationException from the provider, both yield null, whereas Firma throws in the
    /// first case. Other exception types still propagate.
    /// </summary>
    public int? AngemeldeteFirmaId
    {
        get
        {
            try
            {
                var firma = _firmaIdProvider();
                return firma > 0 ? firma : null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Describes the storage target as "sqlserver:&lt;data source&gt;/&lt;catalog&gt;" taken from
    /// the connection string. For example, data source srv and catalog Shop give
    /// "sqlserver:srv/Shop". The connection is created only to read its string and is never opened.
    /// </summary>
    public string Ziel
    {
        get
        {
            if (_ziel is not null)
            {
                return _ziel;
            }

            try
            {
                using var con = _connectionFactory();
                var builder = new SqlConnectionStringBuilder(con.ConnectionString);
                _ziel = $"sqlserver:{builder.DataSource}/{builder.InitialCatalog}";
            }
            catch (Exception)
            {
                // Any failure, from the factory or from parsing the string, reduces the result to
                // the bare label. That label is cached, so later calls do not retry.
                _ziel = "sqlserver";
            }

            return _ziel;
        }
    }

    /// <summary>
    /// Guard that nearly every public method calls before touching the database. A non-positive id
    /// throws InvalidOperationException asking the user to select a company first, so no
    /// company-scoped query runs with firma 0.
    /// </summary>
    private int Firma()
    {
        var firmaId = _firmaIdProvider();
        if (firmaId <= 0)
        {
            throw new InvalidOperationException("Bitte zuerst eine Firma auswählen.");
        }

        return firmaId;
    }

    /// <summary>
    /// Returns true only when all six tables and the two columns abria_utc and
    /// ebay_hersteller.version exist, because OBJECT_ID with type U and COL_LENGTH yield NULL
    /// otherwise. It needs no company, and it has no catch for error 208 because it selects from
    /// none of these tables.
    /// </summary>
    public async Task<bool> IstBereitAsync(CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
            SELECT CASE WHEN OBJECT_ID(N'dbo.ebay_angebote', N'U') IS NOT NULL
                         AND OBJECT_ID(N'dbo.ebay_angebote_protokoll', N'U') IS NOT NULL
                         AND OBJECT_ID(N'dbo.ebay_werkzeug_einstellungen', N'U') IS NOT NULL
                         AND OBJECT_ID(N'dbo.ebay_hersteller', N'U') IS NOT NULL
                         AND OBJECT_ID(N'dbo.ebay_kategorie_gedaechtnis', N'U') IS NOT NULL
                         AND OBJECT_ID(N'dbo.ebay_editor_sperren', N'U') IS NOT NULL
                         AND COL_LENGTH(N'dbo.ebay_angebote', N'abbild_utc') IS NOT NULL
                         AND COL_LENGTH(N'dbo.ebay_hersteller', N'version') IS NOT NULL
                        THEN 1 ELSE 0 END;
            """;
        // The CASE always produces exactly one row holding 1 or 0, so the scalar is never null
        // here.
        var schema = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt32(schema) == 1;
    }

    /// <summary>
    /// Takes the company's offers lock in shared mode, so it waits until any exclusive writer in
    /// SchreibenAsync has committed before reading the database clock. The value returned is that
    /// database time minus EbayListingRegeln.AbrufVorlauf.
    /// </summary>
    public async Task<DateTime> ServerzeitAsync(CancellationToken ct = default)
    {
        var firma = Firma();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);

        await SperrenAsync(con, tx, EbayListingRegeln.SperreAngebote(firma), "Shared", ct);
        var jetzt = await JetztAsync(con, tx, ct);
        // The applock belongs to the transaction, so this commit is what releases the shared lock
        // again.
        await tx.CommitAsync(ct);

        return jetzt - EbayListingRegeln.AbrufVorlauf;
    }

    /// <summary>
    /// Lists the company's offers, including hidden ones only when mitAusgeblendeten is true. The
    /// sort puts visible rows first, then the newest geaendert_utc, with id as a stable
    /// tie-breaker. A missing table gives an empty list instead of an error.
    /// </summary>
    public async Task<IReadOnlyList<EbayAngebotZeileModel>> AngeboteAsync(bool mitAusgeblendeten, CancellationToken ct = default)
    {
        var firma = Firma();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $"""
                SELECT {AngebotSpalten} FROM dbo.ebay_angebote
                 WHERE firma_id = @firma{(mitAusgeblendeten ? "" : " AND ausgeblendet_utc IS NULL")}
                 ORDER BY CASE WHEN ausgeblendet_utc IS NULL THEN 0 ELSE 1 END, geaendert_utc DESC, id ASC;
                """;
            // Only @firma is a parameter. The hidden filter is a fixed SQL fragment chosen by the
            // bool, so no caller text enters the statement.
            cmd.Parameters.AddWithValue("@firma", firma);

            await using var r = await cmd.ExecuteReaderAsync(ct);
            var liste = new List<EbayAngebotZeileModel>();
            while (await r.ReadAsync(ct))
            {
                // LiesAngebot maps the columns by position, so it relies on the column order of
                // AngebotSpalten.
                liste.Add(LiesAngebot(r));
            }

            return liste;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return Array.Empty<EbayAngebotZeileModel>();
        }
    }

    /// <summary>
    /// Fetches one offer by id within the current company only. An id of another company yields
    /// null, just like a missing id or a missing table.
    /// </summary>
    public async Task<EbayAngebotZeileModel?> AngebotAsync(Guid id, CancellationToken ct = default)
    {
        var firma = Firma();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $"SELECT {AngebotSpalten} FROM dbo.ebay_angebote WHERE firma_id = @firma AND id = @id;";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = id;

            await using var r = await cmd.ExecuteReaderAsync(ct);
            return await r.ReadAsync(ct) ? LiesAngebot(r) : null;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the offers one by one inside a single SchreibenAsync transaction under the exclusive
    /// offers lock, so an exception that escapes leaves none of them written. Rows that get a rule
    /// verdict or a conflict are reported and skipped. All other rows are inserted or updated and
    /// reported as Gespeichert with their new version and the shared database time.
    /// </summary>
    public async Task<IReadOnlyList<EbayAngebotSchreibergebnis>> AngeboteSpeichernAsync(IReadOnlyList<EbayAngebotSchreibauftrag> zeilen,
                                                                                        bool uebernahme, string? arbeitsplatz,
                                                                                        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(zeilen);
        // The rows are checked against the mode before the company is resolved and before any
        // connection is opened.
        EbayListingRegeln.ModusPruefen(zeilen, uebernahme);

        var firma = Firma();
        // Every row is normalized by Vorbereiten before the transaction starts. An empty input
        // returns at once without opening a connection.
        var vorbereitet = zeilen.Select(EbayListingRegeln.Vorbereiten).ToList();
        if (vorbereitet.Count == 0)
        {
            return Array.Empty<EbayAngebotSchreibergebnis>();
        }

        // The workstation name is cut by Kuerzen to at most 100 characters before any row uses it.
        var platz = EbayListingRegeln.Kuerzen(arbeitsplatz, 100);

        return await SchreibenAsync<IReadOnlyList<EbayAngebotSchreibergebnis>>(firma, async (con, tx, jetzt) =>
        {
            var ergebnisse = new List<EbayAngebotSchreibergebnis>();

            foreach (var z in vorbereitet)
            {
                // Looks up the row by id in any company (firma is null here) and holds an update
                // lock on it until commit. SpeichernPruefen receives both the company and the
                // found row. It returns a finished result when the row must not be written, or
                // null to continue.
                var zeile = await StandAsync(con, tx, z.Id, null, ct);
                var geprueft = EbayListingRegeln.SpeichernPruefen(z, firma, zeile);
                if (geprueft is not null)
                {
                    ergebnisse.Add(geprueft);
                    continue;
                }

                // Andere Zeilen mit derselben Artikel-Nr.: bei der Übernahme ein Konflikt, sonst werden sie entfernt.
                var entfernt = new List<Guid>();
                // Only rows that carry an item number are checked against other rows; a null
                // ItemId skips this step entirely.
                if (z.ItemId is not null)
                {
                    // In normal mode, the DELETE removes every other row of the company with the
                    // same item number before this row is written, and their ids are returned in
                    // Entfernt. In takeover mode, the first such row, andere[0], is named in the
                    // conflict result and nothing is written for this row.
                    var andere = await AndereMitItemIdAsync(con, tx, firma, z.ItemId, z.Id, ct);
                    if (andere.Count > 0)
                    {
                        if (uebernahme)
                        {
                            ergebnisse.Add(EbayListingRegeln.Konflikt(z.Id, zeile, andere[0]));
                            continue;
                        }

                        await AusfuehrenAsync(con, tx,
                            "DELETE FROM dbo.ebay_angebote WHERE firma_id = @firma AND item_id = @item AND id <> @id;", ct,
                            ("@firma", firma), ("@item", z.ItemId), ("@id", z.Id));
                        entfernt.AddRange(andere);
                    }
                }

                // Ausgeblendet wird nur bei der Übernahme; ein schon ausgeblendetes Angebot behält seinen Zeitpunkt.
                var ausblenden = uebernahme && z.Ausgeblendet;
                // A new row becomes version 1 (0 + 1), and an existing row at version 4 is written
                // as 5. The same number goes back to the caller.
                var version = (zeile?.Version ?? 0) + 1;

                // When hiding, an update keeps an existing hidden timestamp or stamps jetzt if the
                // row was visible. Whenever ausblenden is false, which is always the case outside
                // takeover mode, it clears ausgeblendet_utc. Unlike the live sync, it leaves
                // abbild_utc and erstellt_utc untouched.
                if (zeile is not null)
                {
                    await AusfuehrenAsync(con, tx, """
                        UPDATE dbo.ebay_angebote
                           SET status = @status, item_id = @item, produkt_id = @produkt, titel = @titel, sku = @sku, daten_json = @json,
                               geaendert_utc = @jetzt, ausgeblendet_utc = @aus, version = @version, arbeitsplatz = @platz
                         WHERE firma_id = @firma AND id = @id;
                        """, ct,
                        ("@status", z.Status), ("@item", z.ItemId), ("@produkt", z.ProduktId), ("@titel", z.Titel), ("@sku", z.Sku),
                        ("@json", z.DatenJson), ("@jetzt", jetzt), ("@aus", ausblenden ? zeile.AusgeblendetUtc ?? jetzt : (object?)null),
                        ("@version", version), ("@platz", platz), ("@firma", firma), ("@id", z.Id));
                }
                else
                {
                    // An insert starts at version 1. It takes erstellt_utc from the row when given
                    // and the database time otherwise, and it does not set abbild_utc.
                    await AusfuehrenAsync(con, tx, """
                        INSERT INTO dbo.ebay_angebote (id, firma_id, status, item_id, produkt_id, titel, sku, geaendert_utc, ausgeblendet_utc, version, daten_json,
                                               erstellt_utc, arbeitsplatz)
                        VALUES (@id, @firma, @status, @item, @produkt, @titel, @sku, @jetzt, @aus, 1, @json, @erstellt, @platz);
                        """, ct,
                        ("@id", z.Id), ("@firma", firma), ("@status", z.Status), ("@item", z.ItemId), ("@produkt", z.ProduktId),
                        ("@titel", z.Titel), ("@sku", z.Sku), ("@jetzt", jetzt), ("@aus", ausblenden ? jetzt : (object?)null),
                        ("@json", z.DatenJson), ("@erstellt", z.ErstelltUtc ?? jetzt), ("@platz", platz));
                }

                // Entfernt lists the ids deleted for this row in normal mode and is empty when
                // nothing was removed.
                ergebnisse.Add(new EbayAngebotSchreibergebnis
                {
                    Id = z.Id,
                    Status = EbayAngebotSchreibstatus.Gespeichert,
                    Version = version,
                    GeaendertUtc = jetzt,
                    Entfernt = entfernt
                });
            }

            return ergebnisse;
        }, ct);
    }

    /// <summary>
    /// Live-Abgleich, geschrieben in Teilen; jedes Teil läuft in einer eigenen Transaktion. Erst das
    /// <b>letzte</b> Teil blendet nicht gelieferte Angebote aus, räumt auf und stempelt den letzten Abgleich.
    /// </summary>
    public async Task<EbayLiveErsetzenErgebnis> LiveErsetzenAsync(EbayLiveErsetzenAuftrag auftrag, string? arbeitsplatz,
                                                                  CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        var firma = Firma();
        // The list status and the delivered set are checked before anything is written. Only the
        // final hiding step uses the delivered item numbers.
        var status = EbayListingRegeln.ListenStatusPruefen(auftrag.Status);
        var geliefert = EbayListingRegeln.GeliefertPruefen(auftrag.Geliefert);
        // A null Zeilen list counts as empty. An empty sync still produces one empty part, so
        // hiding, clean-up and the sync stamp still run.
        var zeilen = (auftrag.Zeilen ?? Array.Empty<EbayLiveZeile>()).Select(EbayListingRegeln.Vorbereiten).ToList();
        // When AbrufUtc is given, it is normalized to UTC. A null value switches off the
        // fetch-time conditions in hiding and leaves abbild_utc of updated rows at its stored
        // value.
        var abruf = auftrag.AbrufUtc is { } a ? EbayListingRegeln.Utc(a) : (DateTime?)null;
        var platz = EbayListingRegeln.Kuerzen(arbeitsplatz, 100);

        // Die Zählungen der Teile addieren sich.
        var teile = Teile(zeilen);
        // LetzteTeile is set before any writing begins. For example, 120 small rows give 3 parts
        // of 50, 50 and 20.
        LetzteTeile = teile.Count;
        int geschrieben = 0, neu = 0, uebersprungen = 0, ausgeblendet = 0, entfernt = 0;

        // Each part runs its own SchreibenAsync call with a fresh connection, exclusive lock and
        // database time. If a later part throws, earlier parts stay committed while hiding and the
        // sync stamp are skipped, so on a retry the rows of those parts are already present.
        for (var i = 0; i < teile.Count; i++)
        {
            var teil = teile[i];
            // Only the last part has abschluss set. That part alone hides undelivered offers,
            // cleans up and writes letzter_abgleich_utc.
            var abschluss = i == teile.Count - 1;
            var ergebnis = await SchreibenAsync<(int geschrieben, int neu, int uebersprungen, int ausgeblendet, int entfernt)>(firma, async (con, tx, jetzt) =>
                {
                    var (g, n, u) = await TeilEinlegenAsync(con, tx, firma, status, teil, abruf, platz, jetzt, ct);
                    if (!abschluss)
                    {
                        return (g, n, u, 0, 0);
                    }

                    // Hiding runs after every part has been written, in the same transaction as
                    // the last part's rows.
                    var aus = await AusblendenAsync(con, tx, firma, status, geliefert, abruf, jetzt, ct);
                    // Clean-up shares this transaction, so deleting long-hidden offers, old log
                    // rows and expired editor locks commits together with the last part.
                    var aufgeraeumt = await AufraeumenInternAsync(con, tx, firma, jetzt, ct);

                    // Der letzte Abgleich wird erst im letzten Teil gestempelt.
                    await AusfuehrenAsync(con, tx, """
                        MERGE dbo.ebay_werkzeug_einstellungen WITH (HOLDLOCK) AS t
                        USING (SELECT @firma AS firma_id) AS s ON t.firma_id = s.firma_id
                        WHEN MATCHED THEN UPDATE SET t.letzter_abgleich_utc = @jetzt
                        WHEN NOT MATCHED BY TARGET THEN INSERT (firma_id, letzter_abgleich_utc) VALUES (@firma, @jetzt);
                        """, ct, ("@firma", firma), ("@jetzt", jetzt));
                    // Parts before the last report zero for the last two counts. The last part
                    // adds its hiding count and the clean-up result's Ausgeblendete count.
                    return (g, n, u, aus, aufgeraeumt.Ausgeblendete);
                }, ct);

            // The five totals add up over all parts. For example, parts that update 30 and 12
            // existing rows give geschrieben 42.
            geschrieben += ergebnis.geschrieben;
            neu += ergebnis.neu;
            uebersprungen += ergebnis.uebersprungen;
            ausgeblendet += ergebnis.ausgeblendet;
            entfernt += ergebnis.entfernt;
        }

        return new EbayLiveErsetzenErgebnis(geschrieben, neu, uebersprungen, ausgeblendet, entfernt);
    }

    /// <summary>Legt die Zeilen in Teile: höchstens <see cref="TeilZeilen"/> Zeilen und höchstens
    /// <see cref="TeilBytes"/> Eingangsdaten je Teil; es entsteht immer mindestens ein Teil.</summary>
    private static List<List<EbayLiveZeile>> Teile(IReadOnlyList<EbayLiveZeile> zeilen)
    {
        var teile = new List<List<EbayLiveZeile>>();
        var aktuell = new List<EbayLiveZeile>();
        long aktuellBytes = 0;

        foreach (var z in zeilen)
        {
            // The size is the string length times two, i.e. the UTF-16 byte count, and a row
            // without DatenJson counts 0. With rows of 400,000 characters (800,000 bytes), a
            // second row would make 1,600,000 > 1,500,000, so each such row lands in its own part.
            var bytes = (z.DatenJson?.Length ?? 0) * 2L;
            // A part is closed only when it already holds a row. A single row larger than
            // TeilBytes therefore still forms a part of its own, and the 51st row starts a new
            // part because of the row limit.
            if (aktuell.Count > 0 && (aktuell.Count >= TeilZeilen || aktuellBytes + bytes > TeilBytes))
            {
                teile.Add(aktuell);
                aktuell = [];
                aktuellBytes = 0;
            }

            aktuell.Add(z);
            aktuellBytes += bytes;
        }

        // The current part is added even when empty, which is how an empty input becomes exactly
        // one part.
        teile.Add(aktuell);
        return teile;
    }

    /// <summary>Legt ein Teil ein: neue Zeilen (erwartete Version 0) werden eingefügt, sofern ihre Artikel-Nr.
    /// noch nicht belegt ist; bestehende Zeilen werden nur geschrieben, wo die Regeln es erlauben.</summary>
    private static async Task<(int geschrieben, int neu, int uebersprungen)> TeilEinlegenAsync(SqlConnection con, SqlTransaction tx,
                                                                                               int firma, string status,
                                                                                               IReadOnlyList<EbayLiveZeile> teil,
                                                                                               DateTime? abruf, string platz,
                                                                                               DateTime jetzt, CancellationToken ct)
    {
        var geschrieben = 0;
        var neu = 0;
        var uebersprungen = 0;
        if (teil.Count == 0)
        {
            return (0, 0, 0);
        }

        // Reads and locks the existing state of all ids of the part in one query. The result
        // includes rows of any company, which the steps below take into account.
        var staende = await StaendeAsync(con, tx, teil.Select(z => z.Id).Distinct().ToList(), ct);
        // Only rows expecting version 0 count as new. Their item numbers are looked up among this
        // company's rows, and the matching rows are locked as well.
        var belegt = await BelegteItemIdsAsync(con, tx, firma,
            teil.Where(z => z.ErwarteteVersion == 0).Select(z => z.ItemId).Distinct().ToList(), ct);

        foreach (var z in teil)
        {
            if (z.ErwarteteVersion == 0)
            {
                // Add returns false when the item number already exists in the database or was
                // inserted earlier in this part. Two new rows with the same item number therefore
                // give one insert and one skip. Later parts see the rows committed by earlier
                // parts through their own lookup.
                if (!belegt.Add(z.ItemId))
                {
                    uebersprungen++;
                    continue;
                }

                // If the delivered id already exists, even in another company, a fresh Guid is
                // used so the new row does not reuse an existing id. Otherwise the delivered id is
                // kept.
                var kennung = staende.ContainsKey(z.Id) ? Guid.NewGuid() : z.Id;
                // New live rows are visible (ausgeblendet_utc is NULL) and start at version 1.
                // They take the validated list status rather than a per-row one and record the
                // fetch time in abbild_utc.
                await AusfuehrenAsync(con, tx, """
                    INSERT INTO dbo.ebay_angebote (id, firma_id, status, item_id, produkt_id, titel, sku, geaendert_utc, ausgeblendet_utc, version, daten_json,
                                           erstellt_utc, arbeitsplatz, abbild_utc)
                    VALUES (@id, @firma, @status, @item, @produkt, @titel, @sku, @jetzt, NULL, 1, @json, @erstellt, @platz, @abbild);
                    """, ct,
                    ("@id", kennung), ("@firma", firma), ("@status", status), ("@item", z.ItemId), ("@produkt", z.ProduktId),
                    ("@titel", z.Titel), ("@sku", z.Sku), ("@jetzt", jetzt), ("@json", z.DatenJson),
                    ("@erstellt", z.ErstelltUtc ?? jetzt), ("@platz", platz), ("@abbild", abruf));
                neu++;
                continue;
            }

            // A stored state counts only when it belongs to the current company, so a row of
            // another company is treated as missing. LiveSchreiben then decides, from the row,
            // that state and the fetch time, whether to write.
            var stand = staende.TryGetValue(z.Id, out var s) && s.FirmaId == firma ? s : null;
            if (!EbayListingRegeln.LiveSchreiben(z, stand, abruf))
            {
                uebersprungen++;
                continue;
            }

            // The update always makes the row visible again and leaves item_id as stored.
            // geaendert_utc moves to now only when GeaendertJetzt is set, abbild_utc keeps the
            // stored value when no fetch time is given, and the new version comes from
            // LiveVersion.
            await AusfuehrenAsync(con, tx, """
                UPDATE dbo.ebay_angebote
                   SET status = @status, produkt_id = @produkt, titel = @titel, sku = @sku, daten_json = @json, geaendert_utc = @geaendert,
                       ausgeblendet_utc = NULL, version = @version, arbeitsplatz = @platz, abbild_utc = @abbild
                 WHERE firma_id = @firma AND id = @id;
                """, ct,
                ("@status", status), ("@produkt", z.ProduktId), ("@titel", z.Titel), ("@sku", z.Sku), ("@json", z.DatenJson),
                ("@geaendert", z.GeaendertJetzt ? jetzt : stand!.GeaendertUtc),
                ("@version", EbayListingRegeln.LiveVersion(z, stand!, status)), ("@platz", platz),
                ("@abbild", abruf ?? stand!.AbbildUtc), ("@firma", firma), ("@id", z.Id));
            geschrieben++;
        }

        return (geschrieben, neu, uebersprungen);
    }

    /// <summary>Der Schlussabschnitt des Live-Abgleichs: blendet Angebote des Status aus, deren Artikel-Nr.
    /// nicht geliefert wurde — mit Abrufzeit nur solche, die seitdem nicht geändert oder abgebildet wurden.</summary>
    private static async Task<int> AusblendenAsync(SqlConnection con, SqlTransaction tx, int firma, string status,
                                                   IReadOnlySet<string> geliefert, DateTime? abruf, DateTime jetzt, CancellationToken ct)
    {
        // A single set-based UPDATE hides the rows. The delivered item numbers travel as one JSON
        // array that OPENJSON unpacks, so their number is not limited by a parameter count.
        await using var aus = con.CreateCommand();
        aus.Transaction = tx;
        aus.CommandText = $"""
            UPDATE dbo.ebay_angebote
               SET ausgeblendet_utc = @jetzt, version = version + 1{(abruf is null ? "" : ", abbild_utc = @abruf")}
             WHERE firma_id = @firma
               AND status = @status
               AND ausgeblendet_utc IS NULL
               AND item_id IS NOT NULL
               AND item_id NOT IN (SELECT [value] COLLATE Latin1_General_100_BIN2 FROM OPENJSON(@geliefert))
               {(abruf is null ? "" : "AND geaendert_utc <= @abruf AND (abbild_utc IS NULL OR abbild_utc <= @abruf)")};
            """;
        // Rows without an item number, rows of another status and already hidden rows are never
        // touched here. Each hidden row gets version + 1, and abbild_utc is set to the fetch time
        // when one exists.
        aus.Parameters.AddWithValue("@firma", firma);
        Text(aus, "@status", status, 20);
        Zeit(aus, "@jetzt", jetzt);
        // The comparison uses a binary collation, so item numbers must match character for
        // character, including case. The set is sent as nvarchar(max).
        Text(aus, "@geliefert", JsonSerializer.Serialize(geliefert.ToArray()), -1);
        // With a fetch time, a row whose geaendert_utc or abbild_utc lies after that time stays
        // visible. For example, a row changed one second after the fetch is left out.
        if (abruf is not null)
        {
            Zeit(aus, "@abruf", abruf.Value);
        }

        // Returns the number of rows that were hidden.
        return await aus.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Löscht ein Angebot, solange es ein Entwurf ist (siehe <see cref="EbayListingRegeln.IstEntwurf"/>).
    /// </summary>
    public async Task<EbayAngebotLoeschergebnis> AngebotLoeschenAsync(Guid id, int? erwarteteVersion, CancellationToken ct = default)
    {
        var firma = Firma();

        return await SchreibenAsync(firma, async (con, tx, _) =>
        {
            // Unlike AngeboteSpeichernAsync, this lookup is limited to the company, so an id of
            // another company reports Fehlt.
            var zeile = await StandAsync(con, tx, id, firma, ct);
            if (zeile is null)
            {
                return new EbayAngebotLoeschergebnis(EbayAngebotLoeschstatus.Fehlt, null, null, 0);
            }

            // A null expected version skips this check. For example, expected 3 against a stored 4
            // returns Konflikt with the stored status, item number and version.
            if (erwarteteVersion is { } v && zeile.Version != v)
            {
                return new EbayAngebotLoeschergebnis(EbayAngebotLoeschstatus.Konflikt, zeile.Status, zeile.ItemId, zeile.Version);
            }

            if (!EbayListingRegeln.IstEntwurf(zeile))
            {
                return new EbayAngebotLoeschergebnis(EbayAngebotLoeschstatus.KeinEntwurf, zeile.Status, zeile.ItemId, zeile.Version);
            }

            await AusfuehrenAsync(con, tx, "DELETE FROM dbo.ebay_angebote WHERE firma_id = @firma AND id = @id;", ct,
                ("@firma", firma), ("@id", id));
            // The result carries the version the row had when it was deleted.
            return new EbayAngebotLoeschergebnis(EbayAngebotLoeschstatus.Geloescht, null, null, zeile.Version);
        }, ct);
    }

    /// <summary>
    /// Runs the clean-up on its own under the exclusive offers lock and the database time.
    /// LiveErsetzenAsync runs the same steps in its last part.
    /// </summary>
    public async Task<EbayAufraeumErgebnis> AufraeumenAsync(CancellationToken ct = default)
    {
        var firma = Firma();
        return await SchreibenAsync(firma, (con, tx, jetzt) => AufraeumenInternAsync(con, tx, firma, jetzt, ct), ct);
    }

    /// <summary>
    /// Löscht lange ausgeblendete Angebote, altes Protokoll und abgelaufene Editor-Sperren — innerhalb
    /// einer bestehenden Transaktion, etwa der von <see cref="LiveErsetzenAsync"/>; <see cref="AufraeumenAsync"/>
    /// öffnet selbst eine.
    /// </summary>
    private static async Task<EbayAufraeumErgebnis> AufraeumenInternAsync(SqlConnection con, SqlTransaction tx, int firma, DateTime jetzt, CancellationToken ct)
    {
        // Deletes offers hidden for more than 180 days before the database time. For example, a
        // row hidden 181 days ago is deleted, and one hidden 179 days ago is kept.
        var angebote = await AusfuehrenAsync(con, tx, """
            DELETE FROM dbo.ebay_angebote
             WHERE firma_id = @firma AND ausgeblendet_utc IS NOT NULL AND ausgeblendet_utc < @grenze;
            """, ct, ("@firma", firma), ("@grenze", jetzt.AddDays(-180)));

        // Removes log rows older than 400 days, measured from the same database time.
        var protokoll = await AusfuehrenAsync(con, tx, """
            DELETE FROM dbo.ebay_angebote_protokoll WHERE firma_id = @firma AND zeit_utc < @grenze;
            """, ct, ("@firma", firma), ("@grenze", jetzt.AddDays(-400)));

        // Removes editor locks whose end time has already passed, for every offer of the company.
        var sperren = await AusfuehrenAsync(con, tx, """
            DELETE FROM dbo.ebay_editor_sperren WHERE firma_id = @firma AND bis_utc < @jetzt;
            """, ct, ("@firma", firma), ("@jetzt", jetzt));

        // The counts come back in the order offers, log rows, editor locks.
        return new EbayAufraeumErgebnis(angebote, protokoll, sperren);
    }

    /// <summary>
    /// Reads the whole settings row and returns only its stamp. The result is null when there is no
    /// row, no stamp yet, or no table.
    /// </summary>
    public async Task<DateTime?> LetzterAbgleichUtcAsync(CancellationToken ct = default)
    {
        var einstellungen = await EinstellungenAsync(ct);
        return einstellungen?.LetzterAbgleichUtc;
    }

    /// <summary>
    /// Returns the company's settings row or null. A NULL geaendert_utc becomes DateTime's default,
    /// while a missing last sync stays null.
    /// </summary>
    public async Task<EbayWerkzeugEinstellungenModel?> EinstellungenAsync(CancellationToken ct = default)
    {
        var firma = Firma();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT firma_id, daten_json, version, geaendert_utc, letzter_abgleich_utc FROM dbo.ebay_werkzeug_einstellungen WHERE firma_id = @firma;
                """;
            cmd.Parameters.AddWithValue("@firma", firma);

            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct))
            {
                return null;
            }

            return new EbayWerkzeugEinstellungenModel
            {
                FirmaId = r.GetInt32(0),
                DatenJson = r.GetString(1),
                Version = r.GetInt32(2),
                GeaendertUtc = LiesZeit(r, 3) ?? default,
                LetzterAbgleichUtc = LiesZeit(r, 4)
            };
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return null;
        }
    }

    /// <summary>Legt an oder ersetzt; geschrieben wird nur bei passender erwarteter Version
    /// (eine fehlende Zeile zählt als Version 0).</summary>
    public async Task<EbayEinstellungenSchreibergebnis> EinstellungenSpeichernAsync(string datenJson, int erwarteteVersion,
                                                                                    CancellationToken ct = default)
    {
        // Blank settings text and negative versions are rejected before the company is even
        // checked.
        if (string.IsNullOrWhiteSpace(datenJson))
        {
            throw new ArgumentException("Die Einstellungen fehlen.", nameof(datenJson));
        }

        if (erwarteteVersion < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(erwarteteVersion));
        }

        var firma = Firma();
        // Runs under the separate settings lock from SperreEinstellungen, so saving settings does
        // not wait for offer writes. UPDLOCK plus HOLDLOCK lock the key even when no row exists
        // yet, so two first saves cannot both insert.
        return await SchreibenAsync(firma, async (con, tx, jetzt) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT version FROM dbo.ebay_werkzeug_einstellungen WITH (UPDLOCK, HOLDLOCK) WHERE firma_id = @firma;";
            cmd.Parameters.AddWithValue("@firma", firma);
            // ExecuteScalar gives null when there is no row, so aktuell stays null and counts as
            // version 0. For example, expected 0 with no row inserts version 1, and expected 2
            // against a stored 3 returns (false, 3) without writing.
            var aktuell = await cmd.ExecuteScalarAsync(ct) is int gefunden ? gefunden : (int?)null;
            if ((aktuell ?? 0) != erwarteteVersion)
            {
                return new EbayEinstellungenSchreibergebnis(false, aktuell ?? 0);
            }

            var neu = erwarteteVersion + 1;
            // letzter_abgleich_utc schreibt nur der Live-Abgleich (siehe LiveErsetzenAsync).
            await AusfuehrenAsync(con, tx, aktuell is null
                ? "INSERT INTO dbo.ebay_werkzeug_einstellungen (firma_id, daten_json, version, geaendert_utc) VALUES (@firma, @json, @version, @jetzt);"
                : "UPDATE dbo.ebay_werkzeug_einstellungen SET daten_json = @json, version = @version, geaendert_utc = @jetzt WHERE firma_id = @firma;",
                ct, ("@firma", firma), ("@json", datenJson), ("@version", neu), ("@jetzt", jetzt));

            return new EbayEinstellungenSchreibergebnis(true, neu);
        }, ct, EbayListingRegeln.SperreEinstellungen(firma));
    }

    /// <summary>
    /// Lists the company's manufacturers sorted by name, then key. A missing table gives an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<EbayHerstellerModel>> HerstellerAsync(CancellationToken ct = default)
    {
        var firma = Firma();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT firma_id, schluessel, name, daten_json, geaendert_utc, version FROM dbo.ebay_hersteller WHERE firma_id = @firma ORDER BY name, schluessel;";
            cmd.Parameters.AddWithValue("@firma", firma);

            await using var r = await cmd.ExecuteReaderAsync(ct);
            var liste = new List<EbayHerstellerModel>();
            while (await r.ReadAsync(ct))
            {
                liste.Add(new EbayHerstellerModel
                {
                    FirmaId = r.GetInt32(0),
                    Schluessel = r.GetString(1),
                    Name = r.GetString(2),
                    DatenJson = r.GetString(3),
                    GeaendertUtc = LiesZeit(r, 4) ?? default,
                    Version = r.GetInt32(5)
                });
            }

            return liste;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return Array.Empty<EbayHerstellerModel>();
        }
    }

    /// <summary>
    /// Uses the same versioned insert-or-update as the settings, keyed by company and the key from
    /// HerstellerVorbereiten, under the manufacturer lock.
    /// </summary>
    public async Task<EbayHerstellerSchreibergebnis> HerstellerSpeichernAsync(EbayHerstellerModel hersteller, int erwarteteVersion,
                                                                              CancellationToken ct = default)
    {
        if (erwarteteVersion < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(erwarteteVersion));
        }

        var firma = Firma();
        var h = EbayListingRegeln.HerstellerVorbereiten(hersteller, firma);

        return await SchreibenAsync(firma, async (con, tx, jetzt) =>
        {
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            // UPDLOCK + HOLDLOCK sperren die vorgefundene Zeile bis zum Commit: auch "noch nicht vorhanden" gilt.
            cmd.CommandText = "SELECT version FROM dbo.ebay_hersteller WITH (UPDLOCK, HOLDLOCK) WHERE firma_id = @firma AND schluessel = @schluessel;";
            cmd.Parameters.AddWithValue("@firma", firma);
            Text(cmd, "@schluessel", h.Schluessel, 200);
            var aktuell = await cmd.ExecuteScalarAsync(ct) is int gefunden ? gefunden : (int?)null;
            // For example, expected 1 with a stored 1 updates the row to version 2. Expected 0 for
            // a key already stored at version 1 returns (false, 1).
            if ((aktuell ?? 0) != erwarteteVersion)
            {
                return new EbayHerstellerSchreibergebnis(false, aktuell ?? 0);
            }

            var neu = erwarteteVersion + 1;
            await AusfuehrenAsync(con, tx, aktuell is null
                ? """
                    INSERT INTO dbo.ebay_hersteller (firma_id, schluessel, name, daten_json, geaendert_utc, version)
                    VALUES (@firma, @schluessel, @name, @json, @jetzt, @version);
                    """
                : """
                    UPDATE dbo.ebay_hersteller SET name = @name, daten_json = @json, geaendert_utc = @jetzt, version = @version
                     WHERE firma_id = @firma AND schluessel = @schluessel;
                    """,
                ct, ("@firma", firma), ("@schluessel", h.Schluessel),
                ("@name", h.Name), ("@json", h.DatenJson), ("@jetzt", jetzt), ("@version", neu));
            return new EbayHerstellerSchreibergebnis(true, neu);
        }, ct, EbayListingRegeln.SperreHersteller(firma));
    }

    /// <summary>
    /// Deletes without a version check, transaction or applock. The company is resolved first, so a
    /// missing company throws even for a blank key, while a blank key with a company selected does
    /// nothing. The key is trimmed, and a key that is not in the table changes nothing.
    /// </summary>
    public async Task HerstellerLoeschenAsync(string schluessel, CancellationToken ct = default)
    {
        var firma = Firma();
        if (string.IsNullOrWhiteSpace(schluessel))
        {
            return;
        }

        await EinzelnAsync(async con =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.ebay_hersteller WHERE firma_id = @firma AND schluessel = @schluessel;";
            cmd.Parameters.AddWithValue("@firma", firma);
            Text(cmd, "@schluessel", schluessel.Trim(), 4000);
            await cmd.ExecuteNonQueryAsync(ct);
        }, ct);
    }

    /// <summary>
    /// Returns the stored JSON for a key only if it was written within hoechstensAlt, judged by the
    /// database clock. Older or missing entries and a missing table give null. For example, if
    /// Sekunden yields 3600, an entry written 3601 seconds ago is ignored.
    /// </summary>
    public async Task<string?> GedaechtnisLesenAsync(string schluessel, TimeSpan hoechstensAlt, CancellationToken ct = default)
    {
        var firma = Firma();
        var schl = EbayListingRegeln.GedaechtnisSchluesselPruefen(schluessel);
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
                SELECT daten_json FROM dbo.ebay_kategorie_gedaechtnis
                 WHERE firma_id = @firma AND schluessel = @schluessel AND geaendert_utc >= DATEADD(second, -@alt, SYSUTCDATETIME());
                """;
            cmd.Parameters.AddWithValue("@firma", firma);
            Text(cmd, "@schluessel", schl, 400);
            cmd.Parameters.AddWithValue("@alt", EbayListingRegeln.Sekunden(hoechstensAlt));
            // A missing row makes ExecuteScalar return null, which the as-cast passes through as
            // null.
            return await cmd.ExecuteScalarAsync(ct) as string;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return null;
        }
    }

    /// <summary>
    /// Inserts or replaces one memory entry, stamped with the database time, and stores null or
    /// empty JSON as "{}". MERGE with HOLDLOCK keeps two concurrent first writes from both
    /// inserting. It runs outside any applock or explicit transaction.
    /// </summary>
    public async Task GedaechtnisSchreibenAsync(string schluessel, string datenJson, CancellationToken ct = default)
    {
        var firma = Firma();
        var schl = EbayListingRegeln.GedaechtnisSchluesselPruefen(schluessel);
        await EinzelnAsync(async con =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
                MERGE dbo.ebay_kategorie_gedaechtnis WITH (HOLDLOCK) AS t
                USING (SELECT @firma AS firma_id, @schluessel AS schluessel) AS s ON t.firma_id = s.firma_id AND t.schluessel = s.schluessel
                WHEN MATCHED THEN UPDATE SET t.daten_json = @json, t.geaendert_utc = SYSUTCDATETIME()
                WHEN NOT MATCHED BY TARGET THEN INSERT (firma_id, schluessel, daten_json, geaendert_utc) VALUES (@firma, @schluessel, @json, SYSUTCDATETIME());
                """;
            cmd.Parameters.AddWithValue("@firma", firma);
            Text(cmd, "@schluessel", schl, 400);
            Text(cmd, "@json", string.IsNullOrEmpty(datenJson) ? "{}" : datenJson, -1);
            await cmd.ExecuteNonQueryAsync(ct);
        }, ct);
    }

    /// <summary>
    /// Schreibt einen Protokolleintrag ohne Herkunft; Kennung und Zeit vergibt die Datenbank.
    /// </summary>
    public async Task<EbayAngebotProtokollModel> ProtokollSchreibenAsync(EbayAngebotProtokollModel eintrag, CancellationToken ct = default)
    {
        var firma = Firma();
        var e = EbayListingRegeln.ProtokollVorbereiten(eintrag, firma, false);
        // Origin is always cleared here. Only FehlendesUebernehmenAsync writes rows with an origin
        // and uses it to detect duplicates.
        e.Herkunft = null;

        await EinzelnAsync(async con =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = """
                INSERT INTO dbo.ebay_angebote_protokoll (firma_id, zeit_utc, aktion, angebot_id, item_id, titel, erfolg, ergebnis, meldungen, benutzer, arbeitsplatz, herkunft)
                OUTPUT INSERTED.id, INSERTED.zeit_utc
                VALUES (@firma, SYSUTCDATETIME(), @aktion, @angebot, @item, @titel, @erfolg, @ergebnis, @meldungen, @benutzer, @platz, NULL);
                """;
            // @firma is bound from e.FirmaId of the prepared entry, not from the local firma
            // variable.
            ProtokollParameter(cmd, e);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // OUTPUT returns the generated id and the server time, which are copied onto the entry
            // that is returned. If no row comes back, the entry keeps its prepared values.
            if (await r.ReadAsync(ct))
            {
                e.Id = r.GetInt64(0);
                e.ZeitUtc = LiesZeit(r, 1) ?? default;
            }
        }, ct);

        return e;
    }

    /// <summary>
    /// A non-positive limit returns an empty list before the company is checked. Otherwise it
    /// returns the newest hoechstens rows, with the higher id first when times are equal.
    /// </summary>
    public async Task<IReadOnlyList<EbayAngebotProtokollModel>> ProtokollAsync(int hoechstens, CancellationToken ct = default)
    {
        if (hoechstens <= 0)
        {
            return Array.Empty<EbayAngebotProtokollModel>();
        }

        var firma = Firma();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $"""
                SELECT TOP (@n) {ProtokollSpalten}
                  FROM dbo.ebay_angebote_protokoll WHERE firma_id = @firma ORDER BY zeit_utc DESC, id DESC;
                """;
            cmd.Parameters.AddWithValue("@n", hoechstens);
            cmd.Parameters.AddWithValue("@firma", firma);

            await using var r = await cmd.ExecuteReaderAsync(ct);
            var liste = new List<EbayAngebotProtokollModel>();
            while (await r.ReadAsync(ct))
            {
                liste.Add(new EbayAngebotProtokollModel
                {
                    Id = r.GetInt64(0),
                    FirmaId = r.GetInt32(1),
                    ZeitUtc = LiesZeit(r, 2) ?? default,
                    Aktion = r.GetString(3),
                    AngebotId = r.IsDBNull(4) ? null : r.GetGuid(4),
                    ItemId = LiesText(r, 5),
                    Titel = LiesText(r, 6),
                    Erfolg = r.GetBoolean(7),
                    Ergebnis = r.GetString(8),
                    Meldungen = LiesText(r, 9),
                    Benutzer = LiesText(r, 10),
                    Arbeitsplatz = LiesText(r, 11),
                    Herkunft = LiesText(r, 12)
                });
            }

            return liste;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return Array.Empty<EbayAngebotProtokollModel>();
        }
    }

    /// <summary>
    /// Übernimmt fehlende Protokolleinträge und Kategorie-Gedächtnis in einer Transaktion. Vorhandene
    /// Einträge (gleiche Herkunft bzw. gleicher Schlüssel) bleiben unverändert, ein wiederholter Lauf verdoppelt nichts.
    /// </summary>
    public async Task<(int Angebote, int Gedaechtnis)> FehlendesUebernehmenAsync(IReadOnlyList<EbayAngebotProtokollModel> protokoll,
                                                                                        IReadOnlyDictionary<string, string> gedaechtnis,
                                                                                        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(protokoll);
        ArgumentNullException.ThrowIfNull(gedaechtnis);

        var firma = Firma();
        // All entries and keys pass through the rules before any connection opens, so an exception
        // there leaves the database untouched.
        var eintraege = protokoll.Select(e => EbayListingRegeln.ProtokollVorbereiten(e, firma, true)).ToList();
        var kat = gedaechtnis.Select(g => (Schluessel: EbayListingRegeln.GedaechtnisSchluesselPruefen(g.Key),
                                           DatenJson: string.IsNullOrEmpty(g.Value) ? "{}" : g.Value)).ToList();
        // With nothing to import, no connection is opened, though a company must still be
        // selected.
        if (eintraege.Count == 0 && kat.Count == 0)
        {
            return (0, 0);
        }

        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            // One transaction covers both loops, and no applock is taken. Protection against
            // duplicates comes only from the locking hints in each INSERT.
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);

            var neuProtokoll = 0;
            var neuGedaechtnis = 0;

            foreach (var e in eintraege)
            {
                await using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                // Gleiche Herkunft, gleicher Eintrag — UPDLOCK + HOLDLOCK sperren bis zum Commit, damit zwei
                // gleichzeitige Übernahmen den Eintrag nicht verdoppeln.
                cmd.CommandText = """
                    INSERT INTO dbo.ebay_angebote_protokoll (firma_id, zeit_utc, aktion, angebot_id, item_id, titel, erfolg, ergebnis, meldungen, benutzer, arbeitsplatz, herkunft)
                    SELECT @firma, @zeit, @aktion, @angebot, @item, @titel, @erfolg, @ergebnis, @meldungen, @benutzer, @platz, @herkunft
                     WHERE NOT EXISTS (SELECT 1 FROM dbo.ebay_angebote_protokoll WITH (UPDLOCK, HOLDLOCK) WHERE firma_id = @firma AND herkunft = @herkunft);
                    """;
                ProtokollParameter(cmd, e);
                // An entry without a time gets the client's UtcNow, unlike
                // ProtokollSchreibenAsync, which uses the database time.
                Zeit(cmd, "@zeit", e.ZeitUtc == default ? DateTime.UtcNow : e.ZeitUtc);
                Text(cmd, "@herkunft", e.Herkunft, 200);
                // ExecuteNonQuery returns 1 for an inserted row and 0 when the origin already
                // exists, so the sum counts the new entries. Of two entries with the same origin
                // in one call, only the first is inserted, because the second sees it within the
                // same transaction.
                neuProtokoll += await cmd.ExecuteNonQueryAsync(ct);
            }

            foreach (var (schluessel, datenJson) in kat)
            {
                await using var cmd = con.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO dbo.ebay_kategorie_gedaechtnis (firma_id, schluessel, daten_json, geaendert_utc)
                    SELECT @firma, @schluessel, @json, SYSUTCDATETIME()
                     WHERE NOT EXISTS (SELECT 1 FROM dbo.ebay_kategorie_gedaechtnis WITH (UPDLOCK, HOLDLOCK) WHERE firma_id = @firma AND schluessel = @schluessel);
                    """;
                cmd.Parameters.AddWithValue("@firma", firma);
                Text(cmd, "@schluessel", schluessel, 400);
                Text(cmd, "@json", datenJson, -1);
                // Existing memory keys are kept unchanged, whereas GedaechtnisSchreibenAsync would
                // overwrite them.
                neuGedaechtnis += await cmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
            return (neuProtokoll, neuGedaechtnis);
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            // A missing table becomes InvalidOperationException here, and the transaction is
            // rolled back when it is disposed uncommitted.
            throw new InvalidOperationException("Die zentrale Ablage des eBay-Werkzeugs ist in dieser Datenbank nicht eingespielt (Migration 316).", ex);
        }
    }

    /// <summary>
    /// Sets or renews this session's editor lock on one offer and returns the still-valid locks
    /// that other sessions hold on the same offer. An empty list means no other session holds one.
    /// </summary>
    public async Task<IReadOnlyList<EbayEditorSperre>> EditorSperreSetzenAsync(Guid angebotId, Guid sitzung, string arbeitsplatz, string? benutzer,
                                                                               TimeSpan dauer, CancellationToken ct = default)
    {
        if (angebotId == Guid.Empty || sitzung == Guid.Empty)
        {
            throw new ArgumentException("Angebot und Sitzung sind Pflicht.");
        }

        if (string.IsNullOrWhiteSpace(arbeitsplatz))
        {
            throw new ArgumentException("Der Arbeitsplatz fehlt.", nameof(arbeitsplatz));
        }

        var firma = Firma();
        // SperreSekunden turns the duration into seconds, and the lock ends at database time plus
        // that many. For example, 300 gives bis_utc five minutes after jetzt.
        var sekunden = EbayListingRegeln.SperreSekunden(dauer);

        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);

            // Der Stempel kommt aus der Datenbank, nicht von der Uhr des Clients; abgelaufene Zeilen werden
            // gleich mit entfernt, damit die Tabelle klein bleibt.
            var jetzt = await JetztAsync(con, tx, ct);
            await AusfuehrenAsync(con, tx, "DELETE FROM dbo.ebay_editor_sperren WHERE firma_id = @firma AND bis_utc < @jetzt;", ct,
                ("@firma", firma), ("@jetzt", jetzt));

            // The MERGE is keyed by company, offer and session. A renewal by the same session
            // moves only bis_utc and the names and keeps gesetzt_utc, so the order by set time
            // stays stable, while a new session inserts its own row.
            await AusfuehrenAsync(con, tx, """
                MERGE dbo.ebay_editor_sperren WITH (HOLDLOCK) AS t
                USING (SELECT @firma AS firma_id, @angebot AS angebot_id, @sitzung AS sitzung) AS s
                   ON t.firma_id = s.firma_id AND t.angebot_id = s.angebot_id AND t.sitzung = s.sitzung
                WHEN MATCHED THEN UPDATE SET t.bis_utc = @bis, t.arbeitsplatz = @platz, t.benutzer = @benutzer
                WHEN NOT MATCHED BY TARGET THEN INSERT (firma_id, angebot_id, sitzung, arbeitsplatz, benutzer, gesetzt_utc, bis_utc)
                     VALUES (@firma, @angebot, @sitzung, @platz, @benutzer, @jetzt, @bis);
                """, ct,
                ("@firma", firma), ("@angebot", angebotId), ("@sitzung", sitzung),
                ("@platz", EbayListingRegeln.Kuerzen(arbeitsplatz.Trim(), 100)), ("@benutzer", EbayListingRegeln.Kuerzen(benutzer, 200)),
                ("@jetzt", jetzt), ("@bis", jetzt.AddSeconds(sekunden)));

            // Reading in the same transaction uses the same jetzt. The caller's own lock is
            // excluded by session, and other locks count only while their bis_utc is still later.
            var fremde = await SperrenLesenAsync(con, tx, firma, sitzung, angebotId, jetzt, ct);
            await tx.CommitAsync(ct);
            return fremde;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            throw new InvalidOperationException("Die zentrale Ablage des eBay-Werkzeugs ist in dieser Datenbank nicht eingespielt (Migration 316).", ex);
        }
    }

    /// <summary>
    /// Removes only this session's lock on the offer, without a transaction. Locks of other
    /// sessions stay, and a missing row changes nothing.
    /// </summary>
    public async Task EditorSperreLoesenAsync(Guid angebotId, Guid sitzung, CancellationToken ct = default)
    {
        var firma = Firma();
        await EinzelnAsync(async con =>
        {
            await using var cmd = con.CreateCommand();
            cmd.CommandText = "DELETE FROM dbo.ebay_editor_sperren WHERE firma_id = @firma AND angebot_id = @angebot AND sitzung = @sitzung;";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.Add("@angebot", SqlDbType.UniqueIdentifier).Value = angebotId;
            cmd.Parameters.Add("@sitzung", SqlDbType.UniqueIdentifier).Value = sitzung;
            await cmd.ExecuteNonQueryAsync(ct);
        }, ct);
    }

    /// <summary>
    /// Lists other sessions' valid locks on every offer of the company. A missing table gives an
    /// empty list here, whereas setting a lock throws.
    /// </summary>
    public async Task<IReadOnlyList<EbayEditorSperre>> FremdeEditorSperrenAsync(Guid sitzung, CancellationToken ct = default)
    {
        var firma = Firma();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);

            // Die Zeit kommt wie beim Setzen aus der Datenbank.
            var jetzt = await JetztAsync(con, tx, ct);
            var fremde = await SperrenLesenAsync(con, tx, firma, sitzung, null, jetzt, ct);
            await tx.CommitAsync(ct);
            return fremde;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return Array.Empty<EbayEditorSperre>();
        }
    }

    private static async Task<IReadOnlyList<EbayEditorSperre>> SperrenLesenAsync(SqlConnection con, SqlTransaction tx, int firma,
                                                                                 Guid sitzung, Guid? angebot, DateTime jetzt,
                                                                                 CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"""
            SELECT angebot_id, arbeitsplatz, benutzer, DATEDIFF_BIG(millisecond, @jetzt, bis_utc) FROM dbo.ebay_editor_sperren
             WHERE firma_id = @firma AND sitzung <> @sitzung AND bis_utc > @jetzt{(angebot is null ? "" : " AND angebot_id = @angebot")}
             ORDER BY gesetzt_utc;
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        cmd.Parameters.Add("@sitzung", SqlDbType.UniqueIdentifier).Value = sitzung;
        Zeit(cmd, "@jetzt", jetzt);
        // The offer filter and its parameter are added together; when angebot is null, both are
        // left out.
        if (angebot is not null)
        {
            cmd.Parameters.Add("@angebot", SqlDbType.UniqueIdentifier).Value = angebot.Value;
        }

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var liste = new List<EbayEditorSperre>();
        while (await r.ReadAsync(ct))
        {
            liste.Add(new EbayEditorSperre(r.GetGuid(0), r.GetString(1), LiesText(r, 2), TimeSpan.FromMilliseconds(r.GetInt64(3))));
        }

        return liste;
    }

    /// <summary>
    /// Checks the template table and two of its columns. It needs no company and no catch, since
    /// OBJECT_ID and COL_LENGTH return NULL instead of failing.
    /// </summary>
    public async Task<bool> AngebotsvorlagenBereitAsync(CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = """
            SELECT CASE WHEN OBJECT_ID(N'dbo.ebay_angebotsvorlagen', N'U') IS NOT NULL
                         AND COL_LENGTH(N'dbo.ebay_angebotsvorlagen', N'name_schluessel') IS NOT NULL
                         AND COL_LENGTH(N'dbo.ebay_angebotsvorlagen', N'geaendert_von') IS NOT NULL
                        THEN 1 ELSE 0 END;
            """;
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 1;
    }

    /// <summary>
    /// Lists the company's templates ordered by name key, then id. A missing table gives an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<EbayAngebotsvorlageModel>> AngebotsvorlagenAsync(CancellationToken ct = default)
    {
        var firma = Firma();
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $"SELECT {VorlageSpalten} FROM dbo.ebay_angebotsvorlagen WHERE firma_id = @firma ORDER BY name_schluessel, id;";
            cmd.Parameters.AddWithValue("@firma", firma);

            await using var r = await cmd.ExecuteReaderAsync(ct);
            var liste = new List<EbayAngebotsvorlageModel>();
            while (await r.ReadAsync(ct))
            {
                liste.Add(LiesVorlage(r));
            }

            return liste;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            return Array.Empty<EbayAngebotsvorlageModel>();
        }
    }

    /// <summary>Legt eine Vorlage an oder ersetzt sie; Version, belegter Name und Anzahl der Vorlagen prüfen
    /// die Regeln, bevor geschrieben wird.</summary>
    public async Task<EbayAngebotsvorlageSchreibergebnis> AngebotsvorlageSpeichernAsync(EbayAngebotsvorlageModel vorlage,
                                                                                        int erwarteteVersion,
                                                                                        CancellationToken ct = default)
    {
        if (erwarteteVersion < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(erwarteteVersion));
        }

        var firma = Firma();
        // A template of another company is refused before any connection opens, with version 0 and
        // no time.
        if (EbayListingRegeln.AngebotsvorlageFremd(vorlage, firma))
        {
            return new EbayAngebotsvorlageSchreibergebnis(EbayAngebotsvorlageSchreibstatus.Fremd, 0, null);
        }

        // Vorbereiten supplies the values written below, including the NameSchluessel that is
        // compared for duplicate names.
        var v = EbayListingRegeln.AngebotsvorlageVorbereiten(vorlage);
        return await SchreibenAsync(firma, async (con, tx, jetzt) =>
        {
            int? aktuell;
            bool nameVergeben;
            int anzahl;
            // The reader lives in its own using block so it is closed before the write below. A
            // connection cannot run a second command while a reader is still open on it unless
            // MARS is enabled.
            await using (var cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                // Version, belegter Name (ohne die eigene Vorlage) und Anzahl in einer Abfrage.
                cmd.CommandText = """
                    SELECT (SELECT version FROM dbo.ebay_angebotsvorlagen WITH (UPDLOCK, HOLDLOCK) WHERE firma_id = @firma AND id = @id),
                           (SELECT COUNT(*) FROM dbo.ebay_angebotsvorlagen WHERE firma_id = @firma AND name_schluessel = @schluessel AND id <> @id),
                           (SELECT COUNT(*) FROM dbo.ebay_angebotsvorlagen WHERE firma_id = @firma);
                    """;
                // Only the version subquery carries UPDLOCK and HOLDLOCK. The name and count
                // results stay valid because both template writers in this class hold the
                // exclusive template lock.
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = v.Id;
                Text(cmd, "@schluessel", v.NameSchluessel, 80);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                // The SELECT has no FROM, so it always returns exactly one row and the result of
                // ReadAsync needs no check. A missing template shows up as NULL in column 0.
                await r.ReadAsync(ct);
                aktuell = r.IsDBNull(0) ? (int?)null : r.GetInt32(0);
                nameVergeben = r.GetInt32(1) > 0;
                // anzahl counts every template of the company, including this one when it already
                // exists.
                anzahl = r.GetInt32(2);
            }

            // The rules weigh the stored and expected versions, the name conflict and the count. A
            // non-null verdict is returned without writing.
            var ergebnis = EbayListingRegeln.AngebotsvorlageSpeichernPruefen(aktuell, erwarteteVersion, nameVergeben, anzahl);
            if (ergebnis is not null)
            {
                return ergebnis;
            }

            // An expected 0 for a new template stores version 1, and an expected 2 stores version
            // 3.
            var neu = erwarteteVersion + 1;
            // erstellt_von falls back to GeaendertVon when no creator is given. The update leaves
            // erstellt_utc and erstellt_von as they are.
            await AusfuehrenAsync(con, tx, aktuell is null
                ? """
                    INSERT INTO dbo.ebay_angebotsvorlagen (firma_id, id, name, name_schluessel, daten_json, herkunft, bestaetigt, version, erstellt_utc, erstellt_von,
                                                   geaendert_utc, geaendert_von)
                    VALUES (@firma, @id, @name, @schluessel, @json, @herkunft, @bestaetigt, @version, @jetzt, @erstelltVon, @jetzt, @geaendertVon);
                    """
                : """
                    UPDATE dbo.ebay_angebotsvorlagen
                       SET name = @name, name_schluessel = @schluessel, daten_json = @json, herkunft = @herkunft, bestaetigt = @bestaetigt, version = @version,
                           geaendert_utc = @jetzt, geaendert_von = @geaendertVon
                     WHERE firma_id = @firma AND id = @id;
                    """,
                ct, ("@firma", firma), ("@id", v.Id), ("@name", v.Name), ("@schluessel", v.NameSchluessel),
                ("@json", v.DatenJson), ("@herkunft", v.Herkunft), ("@bestaetigt", v.Bestaetigt),
                ("@version", neu), ("@jetzt", jetzt), ("@erstelltVon", v.ErstelltVon ?? v.GeaendertVon), ("@geaendertVon", v.GeaendertVon));
            // The result carries the new version and the shared database time.
            return new EbayAngebotsvorlageSchreibergebnis(EbayAngebotsvorlageSchreibstatus.Gespeichert, neu, jetzt);
        }, ct, EbayListingRegeln.SperreAngebotsvorlagen(firma),
        "Die Angebotsvorlagen sind in dieser Datenbank nicht eingespielt (Migration 319).");
    }

    public async Task<EbayAngebotsvorlageLoeschergebnis> AngebotsvorlageLoeschenAsync(Guid id, int erwarteteVersion, CancellationToken ct = default)
    {
        if (erwarteteVersion < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(erwarteteVersion));
        }

        var firma = Firma();
        return await SchreibenAsync(firma, async (con, tx, _) =>
        {
            await using (var cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT version FROM dbo.ebay_angebotsvorlagen WITH (UPDLOCK, HOLDLOCK) WHERE firma_id = @firma AND id = @id;";
                cmd.Parameters.AddWithValue("@firma", firma);
                cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = id;
                // A missing template leaves aktuell null. AngebotsvorlageLoeschenPruefen decides
                // whether that or a version mismatch stops the delete.
                var aktuell = await cmd.ExecuteScalarAsync(ct) is int gefunden ? gefunden : (int?)null;
                var ergebnis = EbayListingRegeln.AngebotsvorlageLoeschenPruefen(aktuell, erwarteteVersion);
                if (ergebnis is not null)
                {
                    return ergebnis;
                }
            }

            await AusfuehrenAsync(con, tx, "DELETE FROM dbo.ebay_angebotsvorlagen WHERE firma_id = @firma AND id = @id;", ct,
                ("@firma", firma), ("@id", id));
            // Success reports the expected version passed in by the caller.
            return new EbayAngebotsvorlageLoeschergebnis(true, erwarteteVersion);
        }, ct, EbayListingRegeln.SperreAngebotsvorlagen(firma),
        "Die Angebotsvorlagen sind in dieser Datenbank nicht eingespielt (Migration 319).");
    }

    /// <summary>
    /// The indices follow VorlageSpalten. Name, key, JSON and origin are read as non-null strings,
    /// while the creator and editor names may be null.
    /// </summary>
    private static EbayAngebotsvorlageModel LiesVorlage(SqlDataReader r) => new()
    {
        FirmaId = r.GetInt32(0),
        Id = r.GetGuid(1),
        Name = r.GetString(2),
        NameSchluessel = r.GetString(3),
        DatenJson = r.GetString(4),
        Herkunft = r.GetString(5),
        Bestaetigt = r.GetBoolean(6),
        Version = r.GetInt32(7),
        ErstelltUtc = LiesZeit(r, 8) ?? default,
        ErstelltVon = LiesText(r, 9),
        GeaendertUtc = LiesZeit(r, 10) ?? default,
        GeaendertVon = LiesText(r, 11)
    };

    /// <summary>
    /// Öffnet eine Transaktion, nimmt die Sperre exklusiv (ohne eigene Sperre die der Angebote), holt die
    /// Zeit der Datenbank und führt die Arbeit aus. Fehlt eine Tabelle, meldet es
    /// <paramref name="nichtEingespielt"/> oder die Standardmeldung zur Migration 316.
    /// </summary>
    private async Task<T> SchreibenAsync<T>(int firma, Func<SqlConnection, SqlTransaction, DateTime, Task<T>> arbeit, CancellationToken ct,
                                            string? sperre = null, string? nichtEingespielt = null)
    {
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            // The applock taken next belongs to this transaction, so it is held until commit, or
            // until rollback when the transaction is disposed after an exception.
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);

            // Without an explicit name, the company's offers lock is taken, the same one
            // ServerzeitAsync holds in shared mode. Settings, manufacturers and templates pass
            // their own lock names.
            await SperrenAsync(con, tx, sperre ?? EbayListingRegeln.SperreAngebote(firma), "Exclusive", ct);
            // The clock is read once, so every row written by one call shares the same timestamp.
            var jetzt = await JetztAsync(con, tx, ct);

            // If the work throws, CommitAsync is skipped and the disposed transaction rolls back
            // everything it wrote.
            var ergebnis = await arbeit(con, tx, jetzt);
            await tx.CommitAsync(ct);
            return ergebnis;
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            throw new InvalidOperationException(nichtEingespielt ?? "Die zentrale Ablage des eBay-Werkzeugs ist in dieser Datenbank nicht eingespielt (Migration 316).", ex);
        }
    }

    /// <summary>Einzelner Vorgang auf eigener Verbindung, ohne Transaktion.</summary>
    private async Task EinzelnAsync(Func<SqlConnection, Task> arbeit, CancellationToken ct)
    {
        // Used for single statements that need neither an applock nor a transaction. Only error
        // 208 is translated into InvalidOperationException.
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await arbeit(con);
        }
        catch (SqlException ex) when (ex.Number == UngueltigerObjektname)
        {
            throw new InvalidOperationException("Die zentrale Ablage des eBay-Werkzeugs ist in dieser Datenbank nicht eingespielt (Migration 316).", ex);
        }
    }

    private static async Task SperrenAsync(SqlConnection con, SqlTransaction tx, string name, string art, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // sp_getapplock returns 0 or 1 when the lock is granted and a negative code when it is
        // not, for example after the 15000 ms wait runs out. The SELECT hands that code back so
        // ExecuteScalar can read it.
        cmd.CommandText = """
            DECLARE @r INT;
            EXEC @r = sp_getapplock @Resource = @name, @LockMode = @art, @LockOwner = 'Transaction', @LockTimeout = @warten;
            SELECT @r;
            """;
        Text(cmd, "@name", name, 255);
        Text(cmd, "@art", art, 32);
        cmd.Parameters.AddWithValue("@warten", SperreWarteMs);

        var ergebnis = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
        // A negative code stops the operation with InvalidOperationException, and the caller's
        // transaction is then disposed uncommitted.
        if (ergebnis < 0)
        {
            throw new InvalidOperationException($"Die Ablage des eBay-Werkzeugs ist gerade gesperrt (sp_getapplock = {ergebnis}) — bitte gleich noch einmal.");
        }
    }

    private static async Task<DateTime> JetztAsync(SqlConnection con, SqlTransaction tx, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // Die Zeitspalten sind datetime2(3).
        cmd.CommandText = "SELECT CAST(SYSUTCDATETIME() AS DATETIME2(3));";
        // The value is cut to three fractional digits, the precision of the datetime2(3) columns,
        // so a stamp written from it compares equal to this time. SqlClient returns it with an
        // unspecified kind, so it is marked as UTC here.
        var jetzt = (DateTime)(await cmd.ExecuteScalarAsync(ct))!;
        return DateTime.SpecifyKind(jetzt, DateTimeKind.Utc);
    }

    /// <summary>
    /// With firma null, the lookup ignores the company. AngeboteSpeichernAsync passes null, and
    /// AngebotLoeschenAsync passes the company.
    /// </summary>
    private static async Task<EbayAngebotStand?> StandAsync(SqlConnection con, SqlTransaction tx, Guid id, int? firma, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // UPDLOCK + HOLDLOCK sperren die Zeile bis zum Commit, damit zwischen Prüfen und Schreiben keine zweite
        // Speicherung dazwischenkommt.
        cmd.CommandText = $"""
            SELECT {StandSpalten} FROM dbo.ebay_angebote WITH (UPDLOCK, HOLDLOCK)
             WHERE id = @id{(firma is null ? "" : " AND firma_id = @firma")};
            """;
        cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = id;
        if (firma is not null)
        {
            cmd.Parameters.AddWithValue("@firma", firma.Value);
        }

        await using var r = await cmd.ExecuteReaderAsync(ct);
        // At most one row matches the id, so only the first read is used, and no row gives null.
        return await r.ReadAsync(ct) ? LiesStand(r) : null;
    }

    /// <summary>
    /// Builds the positional record in StandSpalten order: id, company, status, nullable item
    /// number, version, changed, hidden, created and image time.
    /// </summary>
    private static EbayAngebotStand LiesStand(SqlDataReader r) => new(r.GetGuid(0), r.GetInt32(1), r.GetString(2), LiesText(r, 3),
        r.GetInt32(4), LiesZeit(r, 5) ?? default, LiesZeit(r, 6), LiesZeit(r, 7) ?? default, LiesZeit(r, 8));

    /// <summary>
    /// Must match the index order in LiesStand. StaendeAsync writes the same list out in its own
    /// SQL, so both must change together.
    /// </summary>
    private const string StandSpalten = "id, firma_id, status, item_id, version, geaendert_utc, ausgeblendet_utc, erstellt_utc, abbild_utc";

    /// <summary>Der vorhandene Stand mehrerer Zeilen, gesperrt bis zum Commit.</summary>
    private static async Task<Dictionary<Guid, EbayAngebotStand>> StaendeAsync(SqlConnection con, SqlTransaction tx, IReadOnlyList<Guid> ids, CancellationToken ct)
    {
        var staende = new Dictionary<Guid, EbayAngebotStand>();
        if (ids.Count == 0)
        {
            return staende;
        }

        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT id, firma_id, status, item_id, version, geaendert_utc, ausgeblendet_utc, erstellt_utc, abbild_utc FROM dbo.ebay_angebote WITH (UPDLOCK, HOLDLOCK)
             WHERE id IN (SELECT TRY_CAST([value] AS UNIQUEIDENTIFIER) FROM OPENJSON(@ids));
            """;
        // The ids travel as one JSON array of "D"-format strings, and TRY_CAST turns each back
        // into a uniqueidentifier, so any number of ids needs one round trip. There is no company
        // filter, and callers decide what a foreign row means.
        Text(cmd, "@ids", JsonSerializer.Serialize(ids.Select(i => i.ToString("D"))), -1);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var s = LiesStand(r);
            // Keyed by id, so duplicate ids in the input give a single entry.
            staende[s.Id] = s;
        }

        return staende;
    }

    /// <summary>Die schon belegten unter den angegebenen Artikel-Nrn., gesperrt bis zum Commit.</summary>
    private static async Task<HashSet<string>> BelegteItemIdsAsync(SqlConnection con, SqlTransaction tx, int firma, IReadOnlyList<string> items, CancellationToken ct)
    {
        // Ordinal comparison in C# mirrors the binary collation used in SQL, so the set and the
        // query agree on what counts as the same item number.
        var belegt = new HashSet<string>(StringComparer.Ordinal);
        if (items.Count == 0)
        {
            return belegt;
        }

        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT item_id FROM dbo.ebay_angebote WITH (UPDLOCK, HOLDLOCK)
             WHERE firma_id = @firma AND item_id IN (SELECT [value] COLLATE Latin1_General_100_BIN2 FROM OPENJSON(@items));
            """;
        cmd.Parameters.AddWithValue("@firma", firma);
        Text(cmd, "@items", JsonSerializer.Serialize(items), -1);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            belegt.Add(r.GetString(0));
        }

        return belegt;
    }

    /// <summary>
    /// Returns the ids of this company's other rows that share the item number, locked until
    /// commit. The caller either reports the first as a conflict or deletes them all.
    /// </summary>
    private static async Task<List<Guid>> AndereMitItemIdAsync(SqlConnection con, SqlTransaction tx, int firma, string? itemId, Guid ausser, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT id FROM dbo.ebay_angebote WITH (UPDLOCK, HOLDLOCK) WHERE firma_id = @firma AND item_id = @item AND id <> @id;";
        cmd.Parameters.AddWithValue("@firma", firma);
        Text(cmd, "@item", itemId, 30);
        cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value = ausser;

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var liste = new List<Guid>();
        while (await r.ReadAsync(ct))
        {
            liste.Add(r.GetGuid(0));
        }

        return liste;
    }

    /// <summary>
    /// Binds each name/value tuple by its runtime type: DateTime as datetime2(3) in UTC, Guid as
    /// uniqueidentifier, and strings as nvarchar(4000), or nvarchar(max) above 4000 characters, so
    /// a 5000-character JSON goes as max. Null becomes DBNull, and anything else, such as int or
    /// bool, goes through AddWithValue. The method returns the number of affected rows.
    /// </summary>
    private static async Task<int> AusfuehrenAsync(SqlConnection con, SqlTransaction tx, string sql, CancellationToken ct,
                                                   params (string name, object? wert)[] parameter)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, wert) in parameter)
        {
            switch (wert)
            {
                case DateTime d:
                    Zeit(cmd, name, d);
                    break;
                case Guid g:
                    cmd.Parameters.Add(name, SqlDbType.UniqueIdentifier).Value = g;
                    break;
                case string t:
                    Text(cmd, name, t, t.Length > 4000 ? -1 : 4000);
                    break;
                // A null value, including a null string, lands in this case, because the type
                // patterns above never match null.
                case null:
                    cmd.Parameters.AddWithValue(name, DBNull.Value);
                    break;
                default:
                    cmd.Parameters.AddWithValue(name, wert);
                    break;
            }
        }

        return await cmd.ExecuteNonQueryAsync(ct);
    }

    private static void ProtokollParameter(SqlCommand cmd, EbayAngebotProtokollModel e)
    {
        // The sizes used here bound each text field, and meldungen alone goes as nvarchar(max).
        cmd.Parameters.AddWithValue("@firma", e.FirmaId);
        Text(cmd, "@aktion", e.Aktion, 100);
        cmd.Parameters.Add("@angebot", SqlDbType.UniqueIdentifier).Value = (object?)e.AngebotId ?? DBNull.Value;
        Text(cmd, "@item", e.ItemId, 30);
        Text(cmd, "@titel", e.Titel, 500);
        cmd.Parameters.AddWithValue("@erfolg", e.Erfolg);
        Text(cmd, "@ergebnis", e.Ergebnis, 4000);
        Text(cmd, "@meldungen", e.Meldungen, -1);
        Text(cmd, "@benutzer", e.Benutzer, 200);
        Text(cmd, "@platz", e.Arbeitsplatz, 100);
    }

    /// <summary>
    /// The indices follow AngebotSpalten. Status, title, SKU and JSON are read as non-null, while
    /// the item number, product id, hidden time, workstation and image time may be null.
    /// </summary>
    private static EbayAngebotZeileModel LiesAngebot(SqlDataReader r) => new()
    {
        Id = r.GetGuid(0),
        FirmaId = r.GetInt32(1),
        Status = r.GetString(2),
        ItemId = LiesText(r, 3),
        ProduktId = r.IsDBNull(4) ? null : r.GetInt32(4),
        Titel = r.GetString(5),
        Sku = r.GetString(6),
        GeaendertUtc = LiesZeit(r, 7) ?? default,
        AusgeblendetUtc = LiesZeit(r, 8),
        Version = r.GetInt32(9),
        DatenJson = r.GetString(10),
        ErstelltUtc = LiesZeit(r, 11) ?? default,
        Arbeitsplatz = LiesText(r, 12),
        AbbildUtc = LiesZeit(r, 13)
    };

    private static string? LiesText(SqlDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// SqlClient returns datetime2 values with an unspecified kind. Marking them as UTC makes them
    /// match the UTC values this class writes.
    /// </summary>
    private static DateTime? LiesZeit(SqlDataReader r, int i) => r.IsDBNull(i) ? null : DateTime.SpecifyKind(r.GetDateTime(i), DateTimeKind.Utc);

    /// <summary>Text-Parameter als nvarchar der angegebenen Größe (-1 für nvarchar(max)); null wird zu DBNull.</summary>
    private static void Text(SqlCommand cmd, string name, string? wert, int groesse)
    {
        // When the size is not -1, SqlClient truncates a longer value to that many characters when
        // it sends the parameter.
        cmd.Parameters.Add(name, SqlDbType.NVarChar, groesse).Value = (object?)wert ?? DBNull.Value;
    }

    /// <summary>Zeit-Parameter als datetime2(3) in UTC; null wird zu DBNull.</summary>
    private static void Zeit(SqlCommand cmd, string name, DateTime? wert)
    {
        // Scale 3 matches the datetime2(3) columns, and EbayListingRegeln.Utc normalizes the value
        // before it is sent.
        var p = cmd.Parameters.Add(name, SqlDbType.DateTime2);
        p.Scale = 3;
        p.Value = wert is { } v ? EbayListingRegeln.Utc(v) : DBNull.Value;
    }
}
