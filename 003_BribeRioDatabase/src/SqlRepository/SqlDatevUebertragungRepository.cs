/*
 * Persists the DATEV transfer journal in SQL Server: attempts to transfer an export batch, the
 * events each attempt produces, and read views over both. Both write paths open their own
 * connection, confirm that all four journal tables exist, start a ReadCommitted transaction and
 * take a per-company exclusive application lock before reading or writing. Writes for one company
 * therefore run one at a time, and the lock ends with the transaction. Creating an attempt first
 * returns an existing attempt for the same request id, then applies the rejection rule, and only
 * then inserts. Every query is filtered by the provider's company id; the reads take no lock and
 * return empty lists when the schema is missing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Buchhaltung.Datev;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Implementierung von <see cref="IDatevUebertragungRepository"/>.
///
/// Direkte <c>SqlConnection</c>/<c>SqlCommand</c>-Zugriffe, Werte nur ueber Parameter,
/// Transaktion + Sperre + UTC.
///
/// Sperre: ein transaktionsgebundener Applock je Firma auf genau diese Sitzung/Transaktion.
/// Zwei Anlagen derselben Anfrage oder desselben Stapels muessen nacheinander laufen, sonst
/// werden doppelte Versuche angelegt. Die Applock-Funktionen sind SQL-Server-eingebaut und
/// brauchen KEINE zusaetzliche Migration.
/// </summary>
public sealed class SqlDatevUebertragungRepository : IDatevUebertragungRepository
{
    private const string TblVersuch = "datev_uebertragung";
    private const string TblEreignis = "datev_uebertragung_ereignis";
    private const string TblStapel = "datev_export_stapel";
    private const string TblRuecknahme = "datev_export_ruecknahme";

    /// <summary>
    /// Each public operation calls this factory once and disposes the connection at the end of the
    /// method, so no connection is shared between calls.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Read once per write call and used for the lock name and every filter, so all steps of one
    /// call work on the same company even if the provider's answer changes meanwhile.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    /// <summary>
    /// Consulted through BenutzerOderWurf; a null or empty id blocks every write.
    /// </summary>
    private readonly Func<Guid?> _userIdProvider;

    public SqlDatevUebertragungRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        // Missing providers fail at construction rather than on the first database call.
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    // --- Bereitschaft --------------------------------------------------------

    /// <summary>
    /// Bereit nur, wenn das Schema da ist: jede Übertragung muss in ihrem Journal landen können,
    /// und ohne <c>datev_export_stapel</c>/<c>datev_export_ruecknahme</c> kann Wiederholung und
    /// Rücknahme nicht erkennen, was schon passiert ist.
    /// </summary>
    public async Task<bool> IstBereitAsync(CancellationToken ct = default)
    {
        // Readiness needs only an open connection; no transaction or lock is taken.
        await using var con = _connectionFactory();
        await con.OpenAsync(ct).ConfigureAwait(false);

        return await TabellenVorhandenAsync(con, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared schema check used by every public method, so a database without the journal either
    /// refuses writes or yields empty reads instead of failing on a missing table.
    /// </summary>
    private static async Task<bool> TabellenVorhandenAsync(SqlConnection con, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        // OBJECT_ID with type 'U' matches only user tables in dbo, and the CASE yields 1 only when
        // all four exist; one missing table gives 0.
        cmd.CommandText = @"
SELECT CASE WHEN OBJECT_ID(N'dbo.datev_uebertragung', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.datev_uebertragung_ereignis', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.datev_export_stapel', N'U') IS NOT NULL
             AND OBJECT_ID(N'dbo.datev_export_ruecknahme', N'U') IS NOT NULL
            THEN 1 ELSE 0 END;";

        var wert = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);

        // Anything other than a non-null 1 counts as not ready.
        return wert != null && wert != DBNull.Value && Convert.ToInt32(wert) == 1;
    }

    /// <summary>
    /// Built as a value rather than thrown here, so both write paths can throw the same message.
    /// </summary>
    private static InvalidOperationException NichtBereit()
        => new("Das DATEV-Übertragungsjournal (Migration 280) fehlt in dieser Datenbank — die Online-Übertragung bleibt gesperrt.");

    // --- Versuch anlegen -----------------------------------------------------

    public async Task<DatevUebertragungsAnlage> LegeVersuchAnAsync(DatevUebertragungsAuftrag auftrag, CancellationToken ct = default)
    {
        // The order up front matters: normalize the order, require a logged-in user and fix the
        // company id before any connection is opened, so invalid input never reaches the database.
        var a = DatevUebertragungPruefung.NormalisiereAuftrag(auftrag);
        var benutzer = BenutzerOderWurf();
        var firmaId = _firmaIdProvider();

        await using var con = _connectionFactory();
        await con.OpenAsync(ct).ConfigureAwait(false);

        // Checked before the transaction so a missing schema gives the clear NichtBereit error
        // instead of an SQL error on the lock or the first query.
        if (!await TabellenVorhandenAsync(con, ct).ConfigureAwait(false))
        {
            throw NichtBereit();
        }

        // ReadCommitted alone does not serialize the read-then-insert below; the company lock
        // taken next does that.
        await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        // Any failure from here on, including the lock timeout and a failed insert, ends in the
        // catch block, which rolls back and rethrows.
        try
        {
            // Must come before the duplicate check and the batch reads: without it two concurrent
            // calls with the same request id could both find no attempt and both insert.
            await SperreAsync(con, tx, firmaId, ct).ConfigureAwait(false);

            // 1) Derselbe Auftrag derselben Anfrage darf NICHT doppelt angelegt werden —
            //    ein erneuter Aufruf liefert den vorhandenen Versuch zurück.
            var vorhandener = await VorhandenerVersuchAsync(con, tx, firmaId, a.AnfrageId, ct).ConfigureAwait(false);
            // Idempotency by request id: a repeated call with the same id returns the stored
            // attempt's id instead of a second row.
            if (vorhandener is not null)
            {
                // A reused request id must describe the same order; for example, an id first
                // stored for batch 12 and sent again for batch 13, or with a different art, data
                // set or environment, throws. Text fields compare case-sensitively and art is
                // compared in its stored text form.
                if (vorhandener.StapelId != a.StapelId
                    || vorhandener.Art != DatevUebertragungPruefung.WertDerArt(a.Art)
                    || !string.Equals(vorhandener.Datenbestand, a.Datenbestand, StringComparison.Ordinal)
                    || !string.Equals(vorhandener.Umgebung, a.Umgebung, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"Anfrage {a.AnfrageId} ist bereits als Versuch {vorhandener.Id} für einen ANDEREN Auftrag angelegt.");
                }

                // Nothing was written, so the commit only ends the transaction and releases the
                // lock; CancellationToken.None keeps a late cancellation from leaving the
                // transaction open.
                await tx.CommitAsync(CancellationToken.None).ConfigureAwait(false);

                return DatevUebertragungsAnlage.Angelegt(vorhandener.Id);
            }

            // 2) Die Ablehnungsregel.
            //
            // 2a) Fehlt der Stapel oder ist er zurückgenommen, wird abgelehnt — ausgewertet in
            // derselben Transaktion und unter der schon gehaltenen Firma-Sperre.
            // 2b) Sonst entscheidet DatevUebertragungPruefung.Ablehnung aus dem Stand der
            // bisherigen Versuche des Stapels.
            string? zustandsAblehnung = null;
            // Three-way result: null means the batch is unknown for this company (or its id is not
            // positive), true means it has been taken back, false means it exists and is active.
            var existiertUndZurueck = await StapelZustandAsync(con, tx, firmaId, a.StapelId, ct).ConfigureAwait(false);
            if (existiertUndZurueck is null)
            {
                zustandsAblehnung = "stapel_fehlt";
            }
            else if (existiertUndZurueck.Value)
            {
                zustandsAblehnung = "stapel_zurueckgenommen";
            }

            // A batch-state rejection wins and skips the attempt query entirely; only an existing,
            // not-taken-back batch is judged from its earlier attempts.
            string? ablehnung;
            if (zustandsAblehnung is not null)
            {
                ablehnung = zustandsAblehnung;
            }
            else
            {
                var stapelStand = await VersucheDesStapelsAsync(con, tx, firmaId, a.StapelId, ct).ConfigureAwait(false);
                // The rule gets whether a reason was given, the number of attempts, whether any
                // attempt of the batch ever finished with a succeeded job status, and whether the
                // latest attempt's last event counts as a conclusion.
                ablehnung = DatevUebertragungPruefung.Ablehnung(
                    a.Art,
                    a.Grund is not null,
                    stapelStand.Anzahl,
                    stapelStand.JemalsErfolgreich,
                    stapelStand.LetzterAbgeschlossen);
            }

            // A rejection writes nothing; the rollback releases the lock and the caller receives
            // the reason code instead of an exception.
            if (ablehnung is not null)
            {
                await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false);

                return DatevUebertragungsAnlage.Abgelehnt(ablehnung);
            }

            // Runs still under the lock, so the batch state just read cannot change before the row
            // is inserted.
            var id = await SchreibeVersuchAsync(con, tx, firmaId, benutzer, a, ct).ConfigureAwait(false);

            // Commit uses CancellationToken.None so a cancellation arriving after the insert
            // cannot abandon a finished write half-way.
            await tx.CommitAsync(CancellationToken.None).ConfigureAwait(false);

            return DatevUebertragungsAnlage.Angelegt(id);
        }
        catch
        {
            // A failing rollback is swallowed so that the rethrow below reports the original
            // error; the transaction also ends when the connection is disposed.
            try { await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
            catch { /* der Fehler, der gemeldet wird, ist der urspruengliche */ }

            throw;
        }
    }

    /// <summary>
    /// Takes an exclusive application lock named per company and owned by the transaction, so SQL
    /// Server releases it at commit or rollback and the code never has to release it explicitly.
    /// </summary>
    private static async Task SperreAsync(SqlConnection con, SqlTransaction tx, int firmaId, CancellationToken ct)
    {
        // sp_getapplock liefert >= 0 bei Erfolg (0 = sofort gehalten, 1 = nach Warten gehalten),
        // < 0 bei Ablehnung — Timeout (-1), Abbruch (-2), Deadlockopfer (-3) oder Parameterfehler (-999).
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
DECLARE @r INT;
EXEC @r = sp_getapplock
    @Resource = @res, @LockMode = 'Exclusive',
    @LockOwner = 'Transaction', @LockTimeout = @wartezeit;
SELECT @r;";
        // The lock name comes from DatevUebertragungPruefung.Sperrname, so every caller using that
        // helper for the same company competes for the same lock; 255 matches sp_getapplock's
        // limit for resource names.
        cmd.Parameters.Add("@res", SqlDbType.NVarChar, 255).Value = DatevUebertragungPruefung.Sperrname(firmaId);
        // The lock timeout is in milliseconds, so a caller waits up to 20 seconds behind another
        // writer of the same company.
        cmd.Parameters.Add("@wartezeit", SqlDbType.Int).Value = 20000;

        var result = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        // Every negative code, including deadlock victim and parameter error, is reported as a
        // TimeoutException with the raw code in the message.
        if (result < 0)
        {
            throw new TimeoutException(
                $"DATEV-Übertragungsjournal: Sperre für Firma {firmaId} nicht erhalten (sp_getapplock {result}). Bitte erneut versuchen.");
        }
    }

    /// <summary>
    /// Reads the attempt stored for this company and request id; when several rows match, only the
    /// first one read is used.
    /// </summary>
    private static async Task<Vorhanden?> VorhandenerVersuchAsync(
        SqlConnection con, SqlTransaction tx, int firmaId, Guid anfrageId, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
SELECT id, stapel_id, art, datenbestand, umgebung FROM dbo.[datev_uebertragung]
WHERE firma_id = @firma_id AND anfrage_id = @anfrage_id;";
        cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = firmaId;
        cmd.Parameters.Add("@anfrage_id", SqlDbType.UniqueIdentifier).Value = anfrageId;

        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // No row means the request id is new for this company.
        if (!await r.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        // Column order follows the SELECT list; art, data set and environment are read as non-null
        // strings.
        return new Vorhanden(r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.GetString(3), r.GetString(4));
    }

    private static async Task<bool?> StapelZustandAsync(
        SqlConnection con, SqlTransaction tx, int firmaId, int stapelId, CancellationToken ct)
    {
        // Non-positive ids are treated as an unknown batch without a query.
        if (stapelId <= 0)
        {
            return null;
        }

        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // The outer query returns one row only when the batch exists for this company; the CASE
        // turns the presence of any take-back row for the same batch and company into 1.
        cmd.CommandText = @"
SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.[datev_export_ruecknahme] r
                          WHERE r.stapel_id = s.id AND r.firma_id = s.firma_id) THEN 1 ELSE 0 END
FROM dbo.[datev_export_stapel] s
WHERE s.id = @stapel_id AND s.firma_id = @firma_id;";
        cmd.Parameters.Add("@stapel_id", SqlDbType.Int).Value = stapelId;
        cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = firmaId;

        // ExecuteScalar gives null when the SELECT returns no row, which is how an unknown batch
        // is told apart from a 0 (exists, not taken back).
        var wert = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);

        // Keine Zeile: den Stapel gibt es (für diese Firma) nicht.
        return wert is not null && wert != DBNull.Value ? Convert.ToInt32(wert) == 1 : null;
    }

    /// <summary>
    /// Collects the batch state that the rejection rule needs, in a single query inside the
    /// caller's transaction.
    /// </summary>
    private static async Task<StapelStand> VersucheDesStapelsAsync(
        SqlConnection con, SqlTransaction tx, int firmaId, int stapelId, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        // The one-row derived table guarantees a result row even when the batch has no attempts;
        // OUTER APPLY then fills the last event's art and result with NULL. The last event is the
        // highest event id of the highest attempt id in this batch.
        cmd.CommandText = @"
SELECT
    (SELECT COUNT(*) FROM dbo.[datev_uebertragung] u WHERE u.firma_id = @firma_id AND u.stapel_id = @stapel_id),
    CASE WHEN EXISTS (SELECT 1 FROM dbo.[datev_uebertragung_ereignis] e
                      JOIN dbo.[datev_uebertragung] u ON u.id = e.versuch_id AND u.firma_id = e.firma_id
                      WHERE u.firma_id = @firma_id AND u.stapel_id = @stapel_id
                        AND e.art = @jobstatus AND e.ergebnis = @succeeded) THEN 1 ELSE 0 END,
    le.art, le.ergebnis
FROM (SELECT 1 AS eins) d
OUTER APPLY (SELECT TOP (1) e.art, e.ergebnis
             FROM dbo.[datev_uebertragung_ereignis] e
             WHERE e.firma_id = @firma_id
               AND e.versuch_id = (SELECT MAX(u.id) FROM dbo.[datev_uebertragung] u
                                    WHERE u.firma_id = @firma_id AND u.stapel_id = @stapel_id)
             ORDER BY e.id DESC) le;";
        cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = firmaId;
        cmd.Parameters.Add("@stapel_id", SqlDbType.Int).Value = stapelId;
        // Art and result are passed as parameters and compared exactly; the success flag is true
        // if any attempt of the batch has such an event, not just the latest one.
        cmd.Parameters.Add("@jobstatus", SqlDbType.NVarChar, 24).Value = "jobstatus";
        cmd.Parameters.Add("@succeeded", SqlDbType.NVarChar, 16).Value = "succeeded";

        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // Without a row no state can be trusted, so the attempt is not created.
            throw new InvalidOperationException("DATEV-Übertragungsjournal: Stand des Stapels nicht lesbar.");
        }

        // Gibt es noch keinen Versuch, sind Art und Ergebnis des letzten Ereignisses NULL.
        var artWert = r.IsDBNull(2) ? null : r.GetString(2);
        // A last event without a result is passed to IstAbschluss as an empty string rather than
        // null.
        var ergebnisWert = r.IsDBNull(3) ? null : r.GetString(3);

        // Example: two earlier attempts, one with a succeeded job status, and no events yet on the
        // newest attempt gives Anzahl 2, JemalsErfolgreich true and LetzterAbgeschlossen false,
        // because no last event art exists.
        return new StapelStand(
            r.GetInt32(0),
            r.GetInt32(1) == 1,
            artWert is not null && DatevUebertragungsWerte.IstAbschluss(artWert, ergebnisWert ?? string.Empty));
    }

    /// <summary>
    /// Inserts the attempt row and returns the id generated by the database via OUTPUT INSERTED.id;
    /// the caller commits.
    /// </summary>
    private static async Task<int> SchreibeVersuchAsync(
        SqlConnection con, SqlTransaction tx, int firmaId, Guid benutzer, DatevUebertragungsAuftrag a, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO dbo.[datev_uebertragung]
    (firma_id, stapel_id, anfrage_id, art, grund, datenbestand, umgebung, belegbilder_anzahl,
     erstellt_von, erstellt_von_name)
OUTPUT INSERTED.id
VALUES
    (@firma_id, @stapel_id, @anfrage_id, @art, @grund, @datenbestand, @umgebung, @belegbilder,
     @erstellt_von, @erstellt_von_name);";
        cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = firmaId;
        cmd.Parameters.Add("@stapel_id", SqlDbType.Int).Value = a.StapelId;
        cmd.Parameters.Add("@anfrage_id", SqlDbType.UniqueIdentifier).Value = a.AnfrageId;
        // Art is stored as the text from WertDerArt, the same form the duplicate check compares
        // against.
        cmd.Parameters.Add("@art", SqlDbType.NVarChar, 16).Value = DatevUebertragungPruefung.WertDerArt(a.Art);
        // A missing reason is stored as SQL NULL; the rejection rule above saw it as false.
        cmd.Parameters.Add("@grund", SqlDbType.NVarChar, 500).Value = (object?)a.Grund ?? DBNull.Value;
        cmd.Parameters.Add("@datenbestand", SqlDbType.NVarChar, 20).Value = a.Datenbestand;
        cmd.Parameters.Add("@umgebung", SqlDbType.NVarChar, 16).Value = a.Umgebung;
        cmd.Parameters.Add("@belegbilder", SqlDbType.Int).Value = a.BelegbilderAnzahl;
        // The author id comes from BenutzerOderWurf and so is never empty; the display name is
        // taken from the order.
        cmd.Parameters.Add("@erstellt_von", SqlDbType.UniqueIdentifier).Value = benutzer;
        cmd.Parameters.Add("@erstellt_von_name", SqlDbType.NVarChar, 200).Value = a.BenutzerName;

        var wert = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // No returned id, NULL or a non-positive value all count as failure.
        var id = wert is null || wert == DBNull.Value ? 0 : Convert.ToInt32(wert);
        if (id <= 0)
        {
            // Throwing here lets the caller's catch roll back, so no attempt is committed without
            // a valid id.
            throw new InvalidOperationException("Der DATEV-Übertragungsversuch konnte nicht angelegt werden.");
        }

        return id;
    }

    // --- Ereignis schreiben --------------------------------------------------

    public async Task SchreibeEreignisAsync(DatevUebertragungsEreignis ereignis, CancellationToken ct = default)
    {
        // Normalize first, then require a user; the user id itself is not stored with the event,
        // the call only refuses to write without one.
        var e = DatevUebertragungPruefung.NormalisiereEreignis(ereignis);
        BenutzerOderWurf();
        var firmaId = _firmaIdProvider();

        // Rejects non-positive attempt ids before any connection is opened.
        if (e.VersuchId <= 0)
        {
            throw new InvalidOperationException($"DATEV-Übertragungsversuch {e.VersuchId} gibt es nicht.");
        }

        await using var con = _connectionFactory();
        await con.OpenAsync(ct).ConfigureAwait(false);

        if (!await TabellenVorhandenAsync(con, ct).ConfigureAwait(false))
        {
            throw NichtBereit();
        }

        await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        try
        {
            // The same company lock as in attempt creation, so an event cannot land between the
            // reads and the insert of a concurrent LegeVersuchAnAsync for this company.
            await SperreAsync(con, tx, firmaId, ct).ConfigureAwait(false);

            // INSERT .. SELECT aus dem Versuch: das Ereignis wird nur geschrieben, wenn der
            // Versuch dieser Firma gehört, und übernimmt dessen firma_id.
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            // INSERT ... SELECT takes id and company from the attempt row itself, so the event row
            // always carries the attempt's company and nothing is inserted when no row matches.
            cmd.CommandText = @"
INSERT INTO dbo.[datev_uebertragung_ereignis]
    (versuch_id, firma_id, art, ergebnis, beleg_id, dokument_guid, job_id, job_adresse, http_status,
     fehler_code, hilfe_adresse, detail)
SELECT u.id, u.firma_id, @art, @ergebnis, @beleg_id, @dokument_guid, @job_id, @job_adresse, @http_status,
       @fehler_code, @hilfe_adresse, @detail
FROM dbo.[datev_uebertragung] u
WHERE u.id = @versuch_id AND u.firma_id = @firma_id;";
            cmd.Parameters.Add("@versuch_id", SqlDbType.Int).Value = e.VersuchId;
            cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = firmaId;
            // Art and result are required text; every optional detail below becomes SQL NULL when
            // absent.
            cmd.Parameters.Add("@art", SqlDbType.NVarChar, 24).Value = e.Art;
            cmd.Parameters.Add("@ergebnis", SqlDbType.NVarChar, 16).Value = e.Ergebnis;
            cmd.Parameters.Add("@beleg_id", SqlDbType.Int).Value = (object?)e.BelegId ?? DBNull.Value;
            cmd.Parameters.Add("@dokument_guid", SqlDbType.UniqueIdentifier).Value = (object?)e.DokumentGuid ?? DBNull.Value;
            cmd.Parameters.Add("@job_id", SqlDbType.NVarChar, 100).Value = (object?)e.JobId ?? DBNull.Value;
            cmd.Parameters.Add("@job_adresse", SqlDbType.NVarChar, 500).Value = (object?)e.JobAdresse ?? DBNull.Value;
            cmd.Parameters.Add("@http_status", SqlDbType.Int).Value = (object?)e.HttpStatus ?? DBNull.Value;
            cmd.Parameters.Add("@fehler_code", SqlDbType.NVarChar, 50).Value = (object?)e.FehlerCode ?? DBNull.Value;
            cmd.Parameters.Add("@hilfe_adresse", SqlDbType.NVarChar, 500).Value = (object?)e.HilfeAdresse ?? DBNull.Value;
            cmd.Parameters.Add("@detail", SqlDbType.NVarChar, 4000).Value = (object?)e.Detail ?? DBNull.Value;

            // Gehoert der Versuch nicht dieser Firma / gibt es ihn nicht, wird nichts geschrieben
            // — ein leerer Erfolg waere sonst als "Ereignis geschrieben" gelogen.
            var betroffen = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // 0 rows means the attempt is missing or belongs to another company; the throw makes
            // the catch roll back.
            if (betroffen != 1)
            {
                throw new InvalidOperationException(
                    $"DATEV-Übertragungsversuch {e.VersuchId} gehört nicht zu Firma {firmaId} — kein Ereignis geschrieben.");
            }

            await tx.CommitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Same rollback pattern as in attempt creation: keep the original exception.
            try { await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
            catch { /* der Fehler, der gemeldet wird, ist der urspruengliche */ }

            throw;
        }
    }

    // --- Lesen ---------------------------------------------------------------
    //
    // Beide Lesewege liefern eine leere Liste, solange das Journal (Migration 280) fehlt.

    [SuppressMessage("Style", "IDE0007:Use implicit type",
        Justification = "SqlConnection/SqlCommand/SqlDataReader bewusst explizit.")]
    public async Task<IReadOnlyList<DatevUebertragungsStand>> GetStaendeAsync(CancellationToken ct = default)
    {
        // The list is returned empty both when the schema is missing and when the company has no
        // attempts.
        var liste = new List<DatevUebertragungsStand>();

        await using SqlConnection con = _connectionFactory();
        await con.OpenAsync(ct).ConfigureAwait(false);

        if (!await TabellenVorhandenAsync(con, ct).ConfigureAwait(false))
        {
            return liste;
        }

        await using SqlCommand cmd = con.CreateCommand();
        // Produces one row per batch of the company, taken from its latest attempt (highest id, rn
        // = 1) with the batch's attempt count. The last event, the latest non-null job id and the
        // latest non-null job address are looked up separately, so a later event without a job id
        // does not hide an earlier one. The success flag spans all attempts of the batch. Example:
        // attempts 40 and 41 for batch 12 give one row for attempt 41 with anzahl 2.
        cmd.CommandText = @"
WITH v AS (
    SELECT u.id, u.firma_id, u.stapel_id, u.art, u.datenbestand, u.umgebung, u.erstellt_am, u.erstellt_von_name,
           u.belegbilder_anzahl,
           ROW_NUMBER() OVER (PARTITION BY u.stapel_id ORDER BY u.id DESC) AS rn,
           COUNT(*) OVER (PARTITION BY u.stapel_id) AS anzahl
    FROM dbo.[datev_uebertragung] u
    WHERE u.firma_id = @firma_id)
SELECT v.stapel_id, v.id, v.art, v.datenbestand, v.umgebung, v.erstellt_am, v.erstellt_von_name, v.anzahl,
       v.belegbilder_anzahl,
       le.art, le.ergebnis, le.erstellt_am, ji.job_id, ja.job_adresse, le.fehler_code, le.hilfe_adresse, le.detail,
       CASE WHEN EXISTS (SELECT 1 FROM dbo.[datev_uebertragung_ereignis] e
                         JOIN dbo.[datev_uebertragung] u ON u.id = e.versuch_id AND u.firma_id = e.firma_id
                         WHERE u.firma_id = v.firma_id AND u.stapel_id = v.stapel_id
                           AND e.art = @jobstatus AND e.ergebnis = @succeeded) THEN 1 ELSE 0 END
FROM v
OUTER APPLY (SELECT TOP (1) e.art, e.ergebnis, e.erstellt_am, e.fehler_code, e.hilfe_adresse, e.detail
             FROM dbo.[datev_uebertragung_ereignis] e
             WHERE e.versuch_id = v.id AND e.firma_id = v.firma_id
             ORDER BY e.id DESC) le
OUTER APPLY (SELECT TOP (1) e.job_id
             FROM dbo.[datev_uebertragung_ereignis] e
             WHERE e.versuch_id = v.id AND e.firma_id = v.firma_id AND e.job_id IS NOT NULL
             ORDER BY e.id DESC) ji
OUTER APPLY (SELECT TOP (1) e.job_adresse
             FROM dbo.[datev_uebertragung_ereignis] e
             WHERE e.versuch_id = v.id AND e.firma_id = v.firma_id AND e.job_adresse IS NOT NULL
             ORDER BY e.id DESC) ja
WHERE v.rn = 1
ORDER BY v.stapel_id DESC;";
        // Unlike the write paths, the read queries the provider directly and runs without
        // transaction or lock.
        cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = _firmaIdProvider();
        cmd.Parameters.Add("@jobstatus", SqlDbType.NVarChar, 24).Value = "jobstatus";
        cmd.Parameters.Add("@succeeded", SqlDbType.NVarChar, 16).Value = "succeeded";

        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);

        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // Fields are read by position, so they must stay in step with the SELECT list; the
            // latest-event columns may be NULL for an attempt that has no events yet.
            liste.Add(new DatevUebertragungsStand
            {
                StapelId = r.GetInt32(0),
                VersuchId = r.GetInt32(1),
                Art = DatevUebertragungPruefung.ArtAusWert(r.GetString(2)),
                Datenbestand = r.GetString(3),
                Umgebung = r.GetString(4),
                ErstelltAmUtc = Utc(r.GetDateTime(5)),
                ErstelltVonName = r.GetString(6),
                VersucheAnzahl = r.GetInt32(7),
                BelegbilderAnzahl = r.GetInt32(8),
                LetzteArt = Text(r, 9),
                LetztesErgebnis = Text(r, 10),
                LetztesEreignisUtc = r.IsDBNull(11) ? null : Utc(r.GetDateTime(11)),
                JobId = Text(r, 12),
                JobAdresse = Text(r, 13),
                FehlerCode = Text(r, 14),
                HilfeAdresse = Text(r, 15),
                Detail = Text(r, 16),
                JemalsErfolgreich = r.GetInt32(17) == 1
            });
        }

        return liste;
    }

    [SuppressMessage("Style", "IDE0007:Use implicit type",
        Justification = "SqlConnection/SqlCommand/SqlDataReader bewusst explizit.")]
    public async Task<IReadOnlyList<DatevUebertragungsEreignisInfo>> GetEreignisseAsync(int versuchId, CancellationToken ct = default)
    {
        var liste = new List<DatevUebertragungsEreignisInfo>();
        // Non-positive ids return an empty list without touching the database.
        if (versuchId <= 0)
        {
            return liste;
        }

        await using SqlConnection con = _connectionFactory();
        await con.OpenAsync(ct).ConfigureAwait(false);

        if (!await TabellenVorhandenAsync(con, ct).ConfigureAwait(false))
        {
            return liste;
        }

        await using SqlCommand cmd = con.CreateCommand();
        // Only events of this company's attempt are returned, oldest first by event id; an attempt
        // of another company yields an empty list rather than an error.
        cmd.CommandText = @"
SELECT e.id, e.versuch_id, e.art, e.ergebnis, e.beleg_id, e.dokument_guid, e.job_id, e.job_adresse, e.http_status,
       e.fehler_code, e.hilfe_adresse, e.detail, e.erstellt_am
FROM dbo.[datev_uebertragung_ereignis] e
WHERE e.versuch_id = @versuch_id AND e.firma_id = @firma_id
ORDER BY e.id;";
        cmd.Parameters.Add("@versuch_id", SqlDbType.Int).Value = versuchId;
        cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = _firmaIdProvider();

        await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);

        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // Event ids are read as 64-bit integers while attempt ids are 32-bit.
            liste.Add(new DatevUebertragungsEreignisInfo
            {
                Id = r.GetInt64(0),
                VersuchId = r.GetInt32(1),
                Art = r.GetString(2),
                Ergebnis = r.GetString(3),
                BelegId = r.IsDBNull(4) ? null : r.GetInt32(4),
                DokumentGuid = r.IsDBNull(5) ? null : r.GetGuid(5),
                JobId = Text(r, 6),
                JobAdresse = Text(r, 7),
                HttpStatus = r.IsDBNull(8) ? null : r.GetInt32(8),
                FehlerCode = Text(r, 9),
                HilfeAdresse = Text(r, 10),
                Detail = Text(r, 11),
                ErstelltAmUtc = Utc(r.GetDateTime(12))
            });
        }

        return liste;
    }

    // --- Helfer --------------------------------------------------------------

    private static string? Text(SqlDataReader r, int spalte)
        => r.IsDBNull(spalte) ? null : r.GetString(spalte);

    /// <summary>
    /// Only stamps the kind as UTC without shifting the clock time, so stored timestamps must
    /// already be in UTC.
    /// </summary>
    private static DateTime Utc(DateTime wert)
        => DateTime.SpecifyKind(wert, DateTimeKind.Utc);

    /// <summary>
    /// Turns both a null and an empty user id into an exception, so no journal row is written
    /// without an author.
    /// </summary>
    private Guid BenutzerOderWurf()
    {
        var id = _userIdProvider() ?? Guid.Empty;
        if (id == Guid.Empty)
        {
            throw new InvalidOperationException(
                "DATEV-Übertragungsjournal: kein angemeldeter Benutzer — ein Eintrag ohne Verfasser wird nicht geschrieben.");
        }

        return id;
    }

    /// <summary>
    /// Stored values of an existing attempt, kept in their database form for the duplicate
    /// comparison.
    /// </summary>
    private sealed record Vorhanden(int Id, int StapelId, string Art, string Datenbestand, string Umgebung);

    /// <summary>
    /// Batch summary passed to the rejection rule: attempt count, any success ever, and whether the
    /// latest attempt's last event is a conclusion.
    /// </summary>
    private sealed record StapelStand(int Anzahl, bool JemalsErfolgreich, bool LetzterAbgeschlossen);
}
