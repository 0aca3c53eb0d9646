/*
 * Stores the per-firm Automa.Net configuration, per-product sync state and a sync log in three SQL
 * Server tables. Each query runs on a fresh connection from the factory and is filtered by the
 * firm id the provider returns at call time. Configuration and sync-state writes are upserts: they
 * update the row for the firm (or firm and product), insert one when nothing was updated, then
 * read the stored row back through the same column list and ordinal reader the getters use.
 * MerkeAenderungVorAsync and MerkeLoeschungVorAsync move sync rows between statuses.
 * GetFaelligeAsync and ZaehleOffeneAsync pick out the pending, failed and pending-deletion rows.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Integrationen.AutomaNet;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Automa.Net-Konfiguration und -Sync aus SQL Server (<see cref="IAutomaNetRepository"/>).
/// Die Konfiguration hängt an der Firma (<c>firma_id</c>); der Schlüssel liegt verschlüsselt als Text in <c>api_key_chiffre</c>.
/// </summary>
public sealed class SqlAutomaNetRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider) : IAutomaNetRepository
{
    /// <summary>
    /// Table names are spliced into the SQL text inside brackets, so they stay compile-time
    /// constants.
    /// </summary>
    private const string TabKonfig = "automanet_konfiguration";
    private const string TabSync = "automanet_produkt_sync";
    private const string TabLog = "automanet_sync_log";

    private const string StandardBasisUrl = "https://integration-api.automa.net";

    /// <summary>
    /// The order of these columns is binding: LiesKonfig reads them by ordinal 0 to 16, so adding
    /// or moving a column here means changing LiesKonfig's indexes too.
    /// </summary>
    private const string KonfigSpalten = "id, firma_id, aktiv, api_key_chiffre, api_key_maske, basis_url, "
                                         + "standard_zustand, standard_waehrung, webshop_url_vorlage, alle_artikel_einbeziehen, "
                                         + "letzter_test_utc, letzter_test_ok, letzter_test_meldung, geaendert_am_utc, geaendert_von, "
                                         + "lieferzeit_tage, nur_mit_bestand";

    /// <summary>
    /// Read by ordinal in LiesSync (0 to 13); keep both in step.
    /// </summary>
    private const string SyncSpalten = "id, firma_id, produkt_id, offer_id, status, letzter_erfolg_utc, letzte_menge, "
                                       + "nutzdaten_hash, versuche, naechster_versuch_utc, letzter_fehler, artikel_nr, mpn, "
                                       + "geaendert_am_utc";

    /// <summary>
    /// Read by ordinal in LiesLog (0 to 12); keep both in step.
    /// </summary>
    private const string LogSpalten = "id, firma_id, zeitpunkt_utc, produkt_id, artikel_nr, mpn, aktion, offer_id, "
                                      + "erfolg, http_status, menge, versuch, meldung";

    private readonly Func<SqlConnection> _connectionFactory = connectionFactory
                                                              ?? throw new ArgumentNullException(nameof(connectionFactory));

    /// <summary>
    /// Called anew for every query rather than cached, so one repository instance follows whatever
    /// firm the provider reports at that moment.
    /// </summary>
    private readonly Func<int> _firmaIdProvider = firmaIdProvider
                                                  ?? throw new ArgumentNullException(nameof(firmaIdProvider));

    /// <summary>
    /// May return null; SpeichereKonfigurationAsync then records the empty Guid as the editor.
    /// </summary>
    private readonly Func<Guid?> _userIdProvider = userIdProvider
                                                   ?? throw new ArgumentNullException(nameof(userIdProvider));

    // ------------------------------------------------------------- Konfiguration

    ///<inheritdoc/>
    public async Task<AutomaNetKonfiguration?> GetKonfigurationAsync()
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        const string SqlText = $"SELECT TOP 1 {KonfigSpalten} FROM dbo.[{TabKonfig}] WHERE firma_id=@f;";

        await using var cmd = con.CreateCommand();
        cmd.CommandText = SqlText;
        cmd.Parameters.AddWithValue("@f", _firmaIdProvider());

        await using var r = await cmd.ExecuteReaderAsync();
        // The filter allows at most one configuration per firm; with no row the caller gets null
        // rather than a default object.
        return await r.ReadAsync() ? LiesKonfig(r) : null;
    }

    ///<inheritdoc/>
    public async Task<AutomaNetKonfiguration> SpeichereKonfigurationAsync(AutomaNetKonfiguration k)
    {
        if (k is null)
        {
            throw new ArgumentNullException(nameof(k));
        }

        // The firm id is read once so that the stamped model and the @f parameter cannot disagree
        // if the provider changes between calls.
        var firmaId = _firmaIdProvider();
        k.FirmaId = firmaId;
        k.GeaendertAmUtc = DateTime.UtcNow;
        // With no current user this stores the all-zero Guid's string form, never null.
        k.GeaendertVon = (_userIdProvider() ?? Guid.Empty).ToString();

        await using var con = _connectionFactory();
        await con.OpenAsync();
        // One batch: UPDATE the firm's row; @@ROWCOUNT 0 means the firm has no row yet, so INSERT
        // it. The trailing SELECT returns the row as stored, including the database-assigned id on
        // first save.
        const string SqlText =
                "\r\nUPDATE dbo.[" + TabKonfig + "] SET\r\n"
                + "    aktiv=@aktiv, api_key_chiffre=@key, api_key_maske=@maske, basis_url=@url,\r\n"
                + "    standard_zustand=@zustand, standard_waehrung=@waehrung,\r\n"
                + "    webshop_url_vorlage=@shopurl, alle_artikel_einbeziehen=@alle,\r\n"
                + "    letzter_test_utc=@testutc, letzter_test_ok=@testok, letzter_test_meldung=@testmsg,\r\n"
                + "    geaendert_am_utc=@geaendert, geaendert_von=@von, lieferzeit_tage=@lieferzeit, nur_mit_bestand=@nurbestand\r\nWHERE firma_id=@f;\r\n\r\n"
                + "IF @@ROWCOUNT = 0\r\n"
                + "    INSERT INTO dbo.[" + TabKonfig + "]\r\n"
                + "        (firma_id, aktiv, api_key_chiffre, api_key_maske, basis_url,\r\n"
                + "         standard_zustand, standard_waehrung, webshop_url_vorlage, alle_artikel_einbeziehen,\r\n"
                + "         letzter_test_utc, letzter_test_ok, letzter_test_meldung, geaendert_am_utc, geaendert_von, lieferzeit_tage, nur_mit_bestand)\r\n"
                + "    VALUES\r\n"
                + "        (@f, @aktiv, @key, @maske, @url, @zustand, @waehrung, @shopurl, @alle,\r\n"
                + "         @testutc, @testok, @testmsg, @geaendert, @von, @lieferzeit, @nurbestand);\r\n\r\n"
                + "SELECT TOP 1 " + KonfigSpalten + " FROM dbo.[" + TabKonfig + "] WHERE firma_id=@f;";

        await using var cmd = con.CreateCommand();
        cmd.CommandText = SqlText;
        cmd.Parameters.AddWithValue("@f", firmaId);
        cmd.Parameters.AddWithValue("@aktiv", k.Aktiv);
        cmd.Parameters.AddWithValue("@key", k.ApiKeyChiffre ?? "");
        cmd.Parameters.AddWithValue("@maske", k.ApiKeyMaske ?? "");
        // These fallbacks match the null substitutions in LiesKonfig, so a value saved as null
        // reads back the same as a missing column.
        cmd.Parameters.AddWithValue("@url", k.BasisUrl ?? StandardBasisUrl);
        cmd.Parameters.AddWithValue("@zustand", k.StandardZustand ?? "New");
        cmd.Parameters.AddWithValue("@waehrung", k.StandardWaehrung ?? "EUR");
        cmd.Parameters.AddWithValue("@shopurl", k.WebshopUrlVorlage ?? "");
        cmd.Parameters.AddWithValue("@alle", k.AlleArtikelEinbeziehen);
        // AddWithValue needs DBNull.Value to send SQL NULL; a plain C# null would leave the
        // parameter without a value and the command would fail.
        cmd.Parameters.AddWithValue("@testutc", (object?)k.LetzterTestUtc ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@testok", k.LetzterTestOk);
        cmd.Parameters.AddWithValue("@testmsg", k.LetzterTestMeldung ?? "");
        // Stored lead time is kept in 0..365 days: 400 is saved as 365, -3 as 0. The model itself
        // is not changed, but the returned row shows the clamped value.
        cmd.Parameters.AddWithValue("@lieferzeit", Math.Clamp(k.LieferzeitTage, 0, 365));
        cmd.Parameters.AddWithValue("@nurbestand", k.NurMitBestand);
        cmd.Parameters.AddWithValue("@geaendert", k.GeaendertAmUtc);
        cmd.Parameters.AddWithValue("@von", k.GeaendertVon ?? "");

        await using var r = await cmd.ExecuteReaderAsync();
        // If the read-back finds no row, the stamped input object is returned instead.
        return await r.ReadAsync() ? LiesKonfig(r) : k;
    }

    // ------------------------------------------------------------------ Produkt-Sync

    ///<inheritdoc/>
    public async Task<AutomaNetProduktSync?> GetSyncStandAsync(int produktId)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        const string SqlText =
                $"SELECT TOP 1 {SyncSpalten} FROM dbo.[{TabSync}] WHERE firma_id=@f AND produkt_id=@p;";

        await using var cmd = con.CreateCommand();
        cmd.CommandText = SqlText;
        cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@p", produktId);

        await using var r = await cmd.ExecuteReaderAsync();
        // Firm and product together identify one sync row; null means the product was never
        // queued.
        return await r.ReadAsync() ? LiesSync(r) : null;
    }

    ///<inheritdoc/>
    public async Task<IReadOnlyList<AutomaNetProduktSync>> GetSyncStaendeAsync(IEnumerable<int> produktIds)
    {
        // A null sequence counts as empty, and duplicates are removed, e.g. [5, 7, 5] becomes [5,
        // 7].
        var ids = (produktIds?.Distinct().ToList()) ?? [];
        if (ids.Count == 0)
        {
            // Returning here also avoids sending an empty "IN ()" list, which SQL Server rejects.
            return [];
        }

        // The ids are joined into the SQL text, not sent as parameters; [5, 7] gives "produkt_id
        // IN (5,7)".
        var liste = string.Join(",", ids);
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        cmd.CommandText =
                $"SELECT {SyncSpalten} FROM dbo.[{TabSync}] WHERE firma_id=@f AND produkt_id IN ({liste});";
        cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
        // Products without a sync row are simply missing from the result, so the list can be
        // shorter than the ids passed in.
        return await LiesAlleSyncAsync(cmd);
    }

    ///<inheritdoc/>
    public async Task<IReadOnlyList<AutomaNetProduktSync>> GetAlleSyncStaendeAsync()
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        const string SqlText =
                $"SELECT {SyncSpalten} FROM dbo.[{TabSync}] WHERE firma_id=@f;";

        await using var cmd = con.CreateCommand();
        cmd.CommandText = SqlText;
        cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
        return await LiesAlleSyncAsync(cmd);
    }

    ///<inheritdoc/>
    public async Task<AutomaNetProduktSync> SpeichereSyncStandAsync(AutomaNetProduktSync s)
    {
        if (s is null)
        {
            throw new ArgumentNullException(nameof(s));
        }

        // As with the configuration, the firm id is read once and used both for the model and the
        // query.
        var firmaId = _firmaIdProvider();
        s.FirmaId = firmaId;
        s.GeaendertAmUtc = DateTime.UtcNow;

        await using var con = _connectionFactory();
        await con.OpenAsync();
        // Upsert keyed on firm and product: update the existing row, insert when none matched,
        // then read back the stored row.
        const string SqlText =
                "\r\nUPDATE dbo.[" + TabSync + "] SET\r\n"
                + "    offer_id=@offer, status=@status, letzter_erfolg_utc=@erfolg, letzte_menge=@menge,\r\n"
                + "    nutzdaten_hash=@hash, versuche=@versuche, naechster_versuch_utc=@naechster,\r\n"
                + "    letzter_fehler=@fehler, artikel_nr=@artnr, mpn=@mpn, geaendert_am_utc=@geaendert\r\nWHERE firma_id=@f AND produkt_id=@p;\r\n\r\n"
                + "IF @@ROWCOUNT = 0\r\n"
                + "    INSERT INTO dbo.[" + TabSync + "]\r\n"
                + "        (firma_id, produkt_id, offer_id, status, letzter_erfolg_utc, letzte_menge,\r\n"
                + "         nutzdaten_hash, versuche, naechster_versuch_utc, letzter_fehler, artikel_nr, mpn,\r\n"
                + "         geaendert_am_utc)\r\n"
                + "    VALUES\r\n"
                + "        (@f, @p, @offer, @status, @erfolg, @menge, @hash, @versuche, @naechster,\r\n"
                + "         @fehler, @artnr, @mpn, @geaendert);\r\n\r\n"
                + "SELECT TOP 1 " + SyncSpalten + " FROM dbo.[" + TabSync + "] WHERE firma_id=@f AND produkt_id=@p;";

        await using var cmd = con.CreateCommand();
        cmd.CommandText = SqlText;
        cmd.Parameters.AddWithValue("@f", firmaId);
        cmd.Parameters.AddWithValue("@p", s.ProduktId);
        cmd.Parameters.AddWithValue("@offer", s.OfferId ?? "");
        // The status goes to the database as its integer value.
        cmd.Parameters.AddWithValue("@status", s.StatusWert);
        // Nullable time and quantity fields become SQL NULL when unset.
        cmd.Parameters.AddWithValue("@erfolg", (object?)s.LetzterErfolgUtc ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@menge", (object?)s.LetzteMenge ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@hash", s.NutzdatenHash ?? "");
        cmd.Parameters.AddWithValue("@versuche", s.Versuche);
        cmd.Parameters.AddWithValue("@naechster", (object?)s.NaechsterVersuchUtc ?? DBNull.Value);
        // Error text is trimmed and cut to 512 characters, article number and MPN to 128; null is
        // stored as an empty string.
        cmd.Parameters.AddWithValue("@fehler", Kuerze(s.LetzterFehler, 512));
        cmd.Parameters.AddWithValue("@artnr", Kuerze(s.ArtikelNr, 128));
        cmd.Parameters.AddWithValue("@mpn", Kuerze(s.Mpn, 128));
        cmd.Parameters.AddWithValue("@geaendert", s.GeaendertAmUtc);

        await using var r = await cmd.ExecuteReaderAsync();
        // Falls back to the stamped input if the read-back returns nothing.
        return await r.ReadAsync() ? LiesSync(r) : s;
    }

    ///<inheritdoc/>
    public async Task<IReadOnlyList<AutomaNetProduktSync>> GetFaelligeAsync(DateTime jetztUtc, int limit)
    {
        // Batch size: 0 or a negative value means 50, and the result is held in 1..1000, so 7
        // stays 7 and 5000 becomes 1000.
        var anzahl = Math.Clamp(limit <= 0 ? 50 : limit, 1, 1000);
        await using var con = _connectionFactory();
        await con.OpenAsync();
        // TOP takes the computed integer directly in the text. A row is due when its status is
        // pending, failed or pending deletion and its retry time is unset or has passed; the
        // oldest changes come first.
        var sqlText =
                "\r\nSELECT TOP ("
                + anzahl
                + ") "
                + SyncSpalten
                + "\r\nFROM dbo.["
                + TabSync
                + "]\r\nWHERE firma_id=@f\r\n"
                + "  AND status IN (@ausstehend, @fehlgeschlagen, @loeschen)\r\n"
                + "  AND (naechster_versuch_utc IS NULL OR naechster_versuch_utc <= @jetzt)\r\n"
                + "ORDER BY geaendert_am_utc ASC;";

        await using var cmd = con.CreateCommand();
        cmd.CommandText = sqlText;
        cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
        // Comparing against a time passed in lets the caller fix "now" once for a whole run.
        cmd.Parameters.AddWithValue("@jetzt", jetztUtc);
        cmd.Parameters.AddWithValue("@ausstehend", (int)AutomaNetSyncStatus.Ausstehend);
        cmd.Parameters.AddWithValue("@fehlgeschlagen", (int)AutomaNetSyncStatus.Fehlgeschlagen);
        cmd.Parameters.AddWithValue("@loeschen", (int)AutomaNetSyncStatus.LoeschenAusstehend);
        return await LiesAlleSyncAsync(cmd);
    }

    ///<inheritdoc/>
    public async Task MerkeAenderungVorAsync(int produktId, string artikelNr, string mpn)
    {
        // Queues a product for sync after a local change: any row not awaiting deletion is reset
        // to pending with zero attempts and no retry time.
        await using var con = _connectionFactory();
        await con.OpenAsync();
        // A row in LoeschenAusstehend is skipped by the UPDATE, and the NOT EXISTS check keeps the
        // INSERT from adding a second row for it, so a pending deletion is not overturned. Only a
        // product with no row at all gets a new pending row with empty offer id.
        const string SqlText =
                "\r\nUPDATE dbo.[" + TabSync + "] SET\r\n"
                + "    status=@ausstehend, versuche=0, naechster_versuch_utc=NULL,\r\n"
                + "    artikel_nr=@artnr, mpn=@mpn, geaendert_am_utc=@jetzt\r\n"
                + "WHERE firma_id=@f AND produkt_id=@p AND status <> @loeschen;\r\n\r\n"
                + "IF @@ROWCOUNT = 0 AND NOT EXISTS\r\n"
                + "   (SELECT 1 FROM dbo.[" + TabSync + "] WHERE firma_id=@f AND produkt_id=@p)\r\n"
                + "    INSERT INTO dbo.[" + TabSync + "]\r\n"
                + "        (firma_id, produkt_id, offer_id, status, nutzdaten_hash, versuche,\r\n"
                + "         letzter_fehler, artikel_nr, mpn, geaendert_am_utc)\r\n"
                + "    VALUES (@f, @p, '', @ausstehend, '', 0, '', @artnr, @mpn, @jetzt);";

        await using var cmd = con.CreateCommand();
        cmd.CommandText = SqlText;
        cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@p", produktId);
        cmd.Parameters.AddWithValue("@artnr", Kuerze(artikelNr, 128));
        cmd.Parameters.AddWithValue("@mpn", Kuerze(mpn, 128));
        cmd.Parameters.AddWithValue("@jetzt", DateTime.UtcNow);
        cmd.Parameters.AddWithValue("@ausstehend", (int)AutomaNetSyncStatus.Ausstehend);
        cmd.Parameters.AddWithValue("@loeschen", (int)AutomaNetSyncStatus.LoeschenAusstehend);
        // No result is returned; the caller cannot tell update, insert or skip apart.
        await cmd.ExecuteNonQueryAsync();
    }

    ///<inheritdoc/>
    public async Task MerkeLoeschungVorAsync(int produktId)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        // A product that already has an offer_id must be removed on the remote side, so it goes to
        // Loeschen. Without one there is nothing to remove, and it is closed as Ausgelistet. If
        // the product has no sync row, nothing is changed.
        const string SqlText =
                "\r\nUPDATE dbo.[" + TabSync + "] SET\r\n"
                + "    status = CASE WHEN LEN(offer_id) > 0 THEN @loeschen ELSE @erledigt END,\r\n"
                + "    versuche = 0, naechster_versuch_utc = NULL, geaendert_am_utc = @jetzt\r\nWHERE firma_id=@f AND produkt_id=@p;";

        await using var cmd = con.CreateCommand();
        cmd.CommandText = SqlText;
        // The UPDATE matches only an existing row; with no sync row no row is inserted.
        cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@p", produktId);
        // Attempts and retry time are reset, so the row is due on the next GetFaelligeAsync run if
        // it went to LoeschenAusstehend.
        cmd.Parameters.AddWithValue("@jetzt", DateTime.UtcNow);
        cmd.Parameters.AddWithValue("@loeschen", (int)AutomaNetSyncStatus.LoeschenAusstehend);
        cmd.Parameters.AddWithValue("@erledigt", (int)AutomaNetSyncStatus.Ausgelistet);
        await cmd.ExecuteNonQueryAsync();
    }

    ///<inheritdoc/>
    public async Task<int> ZaehleOffeneAsync()
    {
        await using var con = _connectionFactory();
        await con.OpenAsync();
        // Counts the same three statuses GetFaelligeAsync selects, but ignores the retry time, so
        // rows waiting out a backoff are counted too.
        const string SqlText =
                "\r\nSELECT COUNT(*) FROM dbo.[" + TabSync + "]\r\n"
                + "WHERE firma_id=@f AND status IN (@a, @b, @c);";

        await using var cmd = con.CreateCommand();
        cmd.CommandText = SqlText;
        cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@a", (int)AutomaNetSyncStatus.Ausstehend);
        cmd.Parameters.AddWithValue("@b", (int)AutomaNetSyncStatus.Fehlgeschlagen);
        cmd.Parameters.AddWithValue("@c", (int)AutomaNetSyncStatus.LoeschenAusstehend);
        var ergebnis = await cmd.ExecuteScalarAsync();
        // COUNT(*) comes back as an int from SQL Server; the Convert path covers any other numeric
        // type, and a null result counts as 0.
        return ergebnis is int i ? i : Convert.ToInt32(ergebnis ?? 0);
    }

    // ---------------------------------------------------------------- Sync-Protokoll

    ///<inheritdoc/>
    public async Task ProtokolliereAsync(AutomaNetSyncLogEintrag e)
    {
        // Each call appends one row; log entries are never updated.
        if (e is null)
        {
            throw new ArgumentNullException(nameof(e));
        }

        await using var con = _connectionFactory();
        await con.OpenAsync();
        const string SqlText =
                "\r\nINSERT INTO dbo.[" + TabLog + "]\r\n"
                + "    (firma_id, zeitpunkt_utc, produkt_id, artikel_nr, mpn, aktion, offer_id,\r\n"
                + "     erfolg, http_status, menge, versuch, meldung)\r\nVALUES\r\n"
                + "    (@f, @zeit, @p, @artnr, @mpn, @aktion, @offer, @erfolg, @http, @menge, @versuch, @meldung);";

        await using var cmd = con.CreateCommand();
        cmd.CommandText = SqlText;
        cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
        // An unset timestamp (DateTime default) is replaced with the current UTC time.
        cmd.Parameters.AddWithValue("@zeit", e.ZeitpunktUtc == default ? DateTime.UtcNow : e.ZeitpunktUtc);
        cmd.Parameters.AddWithValue("@p", e.ProduktId);
        cmd.Parameters.AddWithValue("@artnr", Kuerze(e.ArtikelNr, 128));
        cmd.Parameters.AddWithValue("@mpn", Kuerze(e.Mpn, 128));
        cmd.Parameters.AddWithValue("@aktion", e.AktionWert);
        // Offer id, article number and MPN are cut to 128 characters, the message to 512.
        cmd.Parameters.AddWithValue("@offer", Kuerze(e.OfferId, 128));
        cmd.Parameters.AddWithValue("@erfolg", e.Erfolg);
        cmd.Parameters.AddWithValue("@http", e.HttpStatus);
        cmd.Parameters.AddWithValue("@menge", (object?)e.Menge ?? DBNull.Value);
        // Attempt numbers start at 1; 0 or negative values are stored as 1, matching LiesLog's
        // default.
        cmd.Parameters.AddWithValue("@versuch", e.Versuch <= 0 ? 1 : e.Versuch);
        cmd.Parameters.AddWithValue("@meldung", Kuerze(e.Meldung, 512));
        await cmd.ExecuteNonQueryAsync();
    }

    ///<inheritdoc/>
    public async Task<IReadOnlyList<AutomaNetSyncLogEintrag>> GetProtokollAsync(
        int limit,
        int? produktId = null)
    {
        // Page size: 0 or negative gives 200, held in 1..5000.
        var anzahl = Math.Clamp(limit <= 0 ? 200 : limit, 1, 5000);
        await using var con = _connectionFactory();
        await con.OpenAsync();
        // The product filter is added only when a product id is given, and @p is added below under
        // the same condition. Newest entries come first, with the id breaking ties between equal
        // timestamps.
        var sqlText =
                $"\r\nSELECT TOP ({anzahl}) {LogSpalten}\r\nFROM dbo.[{TabLog}]\r\n"
                + $"WHERE firma_id=@f {(produktId.HasValue ? "AND produkt_id=@p" : "")}\r\n"
                + "ORDER BY zeitpunkt_utc DESC, id DESC;";

        await using var cmd = con.CreateCommand();
        cmd.CommandText = sqlText;
        cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
        if (produktId.HasValue)
        {
            cmd.Parameters.AddWithValue("@p", produktId.Value);
        }

        var liste = new List<AutomaNetSyncLogEintrag>();
        await using var r = await cmd.ExecuteReaderAsync();
        // All matching rows are read into memory before returning.
        while (await r.ReadAsync())
        {
            liste.Add(LiesLog(r));
        }

        return liste;
    }

    ///<inheritdoc/>
    public async Task<int> BeschneideProtokollAsync(int behalteTage)
    {
        // A retention below one day deletes nothing and reports 0, so 0 cannot be used to clear
        // the whole log.
        if (behalteTage < 1)
        {
            return 0;
        }

        await using var con = _connectionFactory();
        await con.OpenAsync();
        const string SqlText =
                $"DELETE FROM dbo.[{TabLog}] WHERE firma_id=@f AND zeitpunkt_utc < @grenze;";

        await using var cmd = con.CreateCommand();
        cmd.CommandText = SqlText;
        cmd.Parameters.AddWithValue("@f", _firmaIdProvider());
        // With 30 days, every entry of this firm older than now minus 30 days is removed; the
        // return value is the number of rows deleted.
        cmd.Parameters.AddWithValue("@grenze", DateTime.UtcNow.AddDays(-behalteTage));
        return await cmd.ExecuteNonQueryAsync();
    }

    // ------------------------------------------------------------- Interne Hilfsmittel

    private static async Task<IReadOnlyList<AutomaNetProduktSync>> LiesAlleSyncAsync(
        SqlCommand cmd)
    {
        // Shared by the sync-state queries; the command's connection belongs to the caller and
        // stays open until this method's result has been awaited.
        var liste = new List<AutomaNetProduktSync>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            liste.Add(LiesSync(r));
        }

        return liste;
    }

    /// <summary>
    /// Maps one row in KonfigSpalten order. Null booleans read as false, null texts as empty, and
    /// null base address, condition and currency take the same defaults used when saving; a missing
    /// lead time reads as 2 days.
    /// </summary>
    private static AutomaNetKonfiguration LiesKonfig(IDataRecord r) => new()
    {
            Id = r.GetInt32(0),
            FirmaId = r.GetInt32(1),
            Aktiv = !r.IsDBNull(2) && r.GetBoolean(2),
            ApiKeyChiffre = Text(r, 3),
            ApiKeyMaske = Text(r, 4),
            BasisUrl = r.IsDBNull(5) ? StandardBasisUrl : r.GetString(5),
            StandardZustand = r.IsDBNull(6) ? "New" : r.GetString(6),
            StandardWaehrung = r.IsDBNull(7) ? "EUR" : r.GetString(7),
            WebshopUrlVorlage = Text(r, 8),
            AlleArtikelEinbeziehen = !r.IsDBNull(9) && r.GetBoolean(9),
            LetzterTestUtc = r.IsDBNull(10) ? null : Utc(r.GetDateTime(10)),
            LetzterTestOk = !r.IsDBNull(11) && r.GetBoolean(11),
            LetzterTestMeldung = Text(r, 12),
            GeaendertAmUtc = r.IsDBNull(13) ? DateTime.UtcNow : Utc(r.GetDateTime(13)),
            GeaendertVon = Text(r, 14),
            LieferzeitTage = r.IsDBNull(15) ? 2 : r.GetInt32(15),
            NurMitBestand = !r.IsDBNull(16) && r.GetBoolean(16)
    };

    /// <summary>
    /// Maps one row in SyncSpalten order. A null status reads as 0 and null attempts as 0, while
    /// nullable times and quantity stay null; a missing change time reads as now.
    /// </summary>
    private static AutomaNetProduktSync LiesSync(IDataRecord r) => new()
    {
            Id = r.GetInt32(0),
            FirmaId = r.GetInt32(1),
            ProduktId = r.GetInt32(2),
            OfferId = Text(r, 3),
            StatusWert = r.IsDBNull(4) ? 0 : r.GetInt32(4),
            LetzterErfolgUtc = r.IsDBNull(5) ? null : Utc(r.GetDateTime(5)),
            LetzteMenge = r.IsDBNull(6) ? null : r.GetInt32(6),
            NutzdatenHash = Text(r, 7),
            Versuche = r.IsDBNull(8) ? 0 : r.GetInt32(8),
            NaechsterVersuchUtc = r.IsDBNull(9) ? null : Utc(r.GetDateTime(9)),
            LetzterFehler = Text(r, 10),
            ArtikelNr = Text(r, 11),
            Mpn = Text(r, 12),
            GeaendertAmUtc = r.IsDBNull(13) ? DateTime.UtcNow : Utc(r.GetDateTime(13))
    };

    /// <summary>
    /// The log id is read as a 64-bit value, unlike the other tables. A missing action reads as
    /// Update.
    /// </summary>
    private static AutomaNetSyncLogEintrag LiesLog(IDataRecord r) => new()
    {
            Id = r.GetInt64(0),
            FirmaId = r.GetInt32(1),
            ZeitpunktUtc = r.IsDBNull(2) ? DateTime.UtcNow : Utc(r.GetDateTime(2)),
            ProduktId = r.IsDBNull(3) ? 0 : r.GetInt32(3),
            ArtikelNr = Text(r, 4),
            Mpn = Text(r, 5),
            AktionWert = r.IsDBNull(6) ? (int)AutomaNetSyncAktion.Update : r.GetInt32(6),
            OfferId = Text(r, 7),
            Erfolg = !r.IsDBNull(8) && r.GetBoolean(8),
            HttpStatus = r.IsDBNull(9) ? 0 : r.GetInt32(9),
            Menge = r.IsDBNull(10) ? null : r.GetInt32(10),
            Versuch = r.IsDBNull(11) ? 1 : r.GetInt32(11),
            Meldung = Text(r, 12)
    };

    /// <summary>
    /// Turns SQL NULL into an empty string, so string properties filled by the readers are never
    /// null.
    /// </summary>
    private static string Text(IDataRecord r, int i) => r.IsDBNull(i) ? "" : r.GetString(i);

    /// <summary>Markiert einen aus SQL gelesenen Zeitpunkt als <see cref="DateTimeKind.Utc"/>.</summary>
    private static DateTime Utc(DateTime wert) => DateTime.SpecifyKind(wert, DateTimeKind.Utc);

    /// <summary>
    /// Trims first, then truncates: "  abcdef " with max 3 becomes "abc", and null becomes an empty
    /// string.
    /// </summary>
    private static string Kuerze(string? wert, int max)
    {
        var t = (wert ?? "").Trim();
        return t.Length <= max ? t : t[..max];
    }
}
