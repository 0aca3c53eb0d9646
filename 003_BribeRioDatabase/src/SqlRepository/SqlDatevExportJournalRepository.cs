/*
 * Keeps a per-company journal of DATEV export batches in SQL Server: one header row per batch with
 * the file content, one row per exported document, and a separate withdrawal row that marks a
 * batch as withdrawn without changing it. Each public method opens its own connection from the
 * factory, returns an empty or negative result if the three tables are missing, and filters every
 * query by the company id from the provider. Creating a batch runs in one transaction: it takes
 * the company lock, checks the request id, checks for document conflicts, writes the header, then
 * writes the documents. Withdrawing takes the same lock and inserts only the withdrawal row. A
 * document counts as active while its batch has no withdrawal row.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Buchhaltung.Datev;
using System.Data;
using System.Text;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// DATEV-Exportjournal auf dem SQL-Server (Migration 254).
///
/// Ein Stapel wird nie geändert (nur Rücknahmezeile), und ein Beleg, der in einem aktiven
/// Stapel steht, wird nicht noch einmal exportiert. Diese Regel wird <b>serverseitig</b> in
/// derselben Transaktion wie der Schreibvorgang geprüft und je Firma serialisiert, damit zwei
/// Benutzer zugleich nicht dasselbe doppelt schreiben können.
/// </summary>
public sealed class SqlDatevExportJournalRepository : IDatevExportJournalRepository
{
    /// <summary>
    /// Table names are placed into the SQL text by interpolation and never come from input, so only
    /// these constants reach the statements.
    /// </summary>
    private const string TblStapel      = "datev_export_stapel";
    private const string TblBeleg       = "datev_export_beleg";
    private const string TblRuecknahme  = "datev_export_ruecknahme";
    /// <summary>
    /// Each document row binds five parameters, plus two shared ones: 300 rows give 300 × 5 + 2 =
    /// 1502 parameters per INSERT.
    /// </summary>
    private const int BelegeJeBefehl    = 300;      // weit unter dem 2100-Parameter-Limit
    private const int IdsJeBefehl       = 1000;

    /// <summary>
    /// Called once per public call, so each call gets a fresh connection and disposes it at the
    /// end.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Read on every call, not once in the constructor, so the current company id is used at that
    /// moment.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;

    /// <summary>
    /// All three delegates are required; a null one throws at construction instead of on first use.
    /// </summary>
    public SqlDatevExportJournalRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <summary>
    /// Lets callers check whether the journal tables exist before offering an export.
    /// </summary>
    public async Task<bool> IstBereitAsync(CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        return await TabellenVorhandenAsync(con, null, ct);
    }

    /// <summary>
    /// Takes an optional transaction because commands on a connection with an open transaction must
    /// be enlisted in it; the read paths pass null.
    /// </summary>
    private static async Task<bool> TabellenVorhandenAsync(SqlConnection con, SqlTransaction? tx, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"""
            SELECT CASE WHEN OBJECT_ID(N'dbo.{TblStapel}', N'U') IS NOT NULL
                         AND OBJECT_ID(N'dbo.{TblBeleg}', N'U') IS NOT NULL
                         AND OBJECT_ID(N'dbo.{TblRuecknahme}', N'U') IS NOT NULL
                        THEN 1 ELSE 0 END;
            """;
        var wert = await cmd.ExecuteScalarAsync(ct);
        // Treats a null, DBNull or any value other than 1 as "not ready".
        return wert is not null && wert != DBNull.Value && Convert.ToInt32(wert) == 1;
    }

    /// <summary>
    /// Returns one entry per document row whose batch has no withdrawal row. A document exported in
    /// several non-withdrawn batches appears once per batch, sorted by document id and then batch
    /// id.
    /// </summary>
    public async Task<IReadOnlyList<DatevExportierterBeleg>> GetAktiveBelegeAsync(CancellationToken ct = default)
    {
        var ergebnis = new List<DatevExportierterBeleg>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        // Without the tables there is nothing to report, so an empty list is returned instead of
        // an error.
        if (!await TabellenVorhandenAsync(con, null, ct)) return ergebnis;

        await using var cmd = con.CreateCommand();
        // The JOIN also matches on firma_id, so a document row can only pair with a header of the
        // same company.
        cmd.CommandText = $"""
            SELECT b.beleg_id, b.fingerabdruck, b.stapel_id, s.erstellt_am
            FROM dbo.[{TblBeleg}] b
            JOIN dbo.[{TblStapel}] s ON s.id = b.stapel_id AND s.firma_id = b.firma_id
            WHERE b.firma_id = @firma_id
              AND NOT EXISTS (SELECT 1 FROM dbo.[{TblRuecknahme}] r
                               WHERE r.stapel_id = b.stapel_id AND r.firma_id = b.firma_id)
            ORDER BY b.beleg_id, b.stapel_id;
            """;
        cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = _firmaIdProvider();

        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            ergebnis.Add(new DatevExportierterBeleg(
                BelegId: r.GetInt32(0),
                Fingerabdruck: r.GetString(1).Trim(),
                StapelId: r.GetInt32(2),
                StapelErstelltAmUtc: DateTime.SpecifyKind(r.GetDateTime(3), DateTimeKind.Utc)));
        }
        return ergebnis;
    }

    /// <summary>
    /// Lists every batch of the company, newest first, including withdrawn ones. The withdrawal
    /// fields stay null when there is no withdrawal row.
    /// </summary>
    public async Task<IReadOnlyList<DatevStapelInfo>> GetStapelAsync(CancellationToken ct = default)
    {
        var ergebnis = new List<DatevStapelInfo>();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        if (!await TabellenVorhandenAsync(con, null, ct)) return ergebnis;

        await using var cmd = con.CreateCommand();
        // LEFT JOIN keeps batches without a withdrawal; if a batch had more than one withdrawal
        // row, it would appear once per row.
        cmd.CommandText = $"""
            SELECT s.id, s.erstellt_am, s.erstellt_von_name, s.zeitraum_von, s.zeitraum_bis, s.sachkontenrahmen,
                   s.berater_nr, s.mandant_nr, s.belege_anzahl, s.zeilen_anzahl, s.umsatz_summe, s.dateiname,
                   s.datei_sha256, s.datei_bytes, s.festschreibung, s.datei_encoding,
                   r.erstellt_am, r.erstellt_von_name, r.grund
            FROM dbo.[{TblStapel}] s
            LEFT JOIN dbo.[{TblRuecknahme}] r ON r.stapel_id = s.id AND r.firma_id = s.firma_id
            WHERE s.firma_id = @firma_id
            ORDER BY s.erstellt_am DESC, s.id DESC;
            """;
        cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = _firmaIdProvider();

        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            ergebnis.Add(new DatevStapelInfo
            {
                Id = r.GetInt32(0),
                ErstelltAmUtc = DateTime.SpecifyKind(r.GetDateTime(1), DateTimeKind.Utc),
                ErstelltVonName = r.GetString(2),
                Von = r.GetDateTime(3),
                Bis = r.GetDateTime(4),
                Sachkontenrahmen = r.GetString(5).TrimEnd(),
                BeraterNr = r.GetString(6),
                MandantNr = r.GetString(7),
                BelegeAnzahl = r.GetInt32(8),
                ZeilenAnzahl = r.GetInt32(9),
                UmsatzSumme = r.GetDecimal(10),
                Dateiname = r.GetString(11),
                DateiSha256 = r.GetString(12).TrimEnd(),
                DateiBytes = r.GetInt32(13),
                Festschreibung = r.GetBoolean(14),
                DateiEncoding = r.GetString(15),
                ZurueckgenommenAmUtc = r.IsDBNull(16) ? null
                    : DateTime.SpecifyKind(r.GetDateTime(16), DateTimeKind.Utc),
                ZurueckgenommenVonName = r.IsDBNull(17) ? null : r.GetString(17),
                RuecknahmeGrund = r.IsDBNull(18) ? null : r.GetString(18),
            });
        }
        return ergebnis;
    }

    /// <summary>
    /// Loads only the stored file content of one batch of the current company; an id of another
    /// company gives null.
    /// </summary>
    public async Task<byte[]?> GetDateiAsync(int stapelId, CancellationToken ct = default)
    {
        // Ids of zero or less cannot exist, so no connection is opened for them.
        if (stapelId <= 0) return null;

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        if (!await TabellenVorhandenAsync(con, null, ct)) return null;

        await using var cmd = con.CreateCommand();
        cmd.CommandText = $"""
            SELECT datei_inhalt FROM dbo.[{TblStapel}]
            WHERE id = @id AND firma_id = @firma_id;
            """;
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = stapelId;
        cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = _firmaIdProvider();

        var wert = await cmd.ExecuteScalarAsync(ct);
        // A missing row or a non-binary value both give null.
        return wert is byte[] bytes ? bytes : null;
    }

    /// <summary>
    /// Returns either the id of the new or already existing batch, or the list of conflicting
    /// document ids; other problems are raised as exceptions after rollback.
    /// </summary>
    public async Task<DatevStapelAnlage> LegeStapelAnAsync(DatevStapelAuftrag auftrag, CancellationToken ct = default)
    {
        // Validation of the request happens before any connection is opened.
        DatevExportJournalPruefung.PruefeAuftrag(auftrag);

        // Throws if no user is signed in, so no header without an author can be written.
        var benutzer = BenutzerOderWurf();
        var firmaId = _firmaIdProvider();

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);

        // Eine Datenbank ohne Journal ist ein Fehler — laut, nicht still. Sonst bliebe ein
        // Mandant ohne Journal unbemerkt ohne Schutz.
        if (!await TabellenVorhandenAsync(con, null, ct))
        {
            throw new InvalidOperationException(
                "Das DATEV-Exportjournal (Migration 254) fehlt in dieser Datenbank — der Export bleibt gesperrt.");
        }

        // ReadCommitted is enough here because the app lock, not the isolation level, serializes
        // concurrent writers of one company.
        await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            // Serialisierung PRO FIRMA über eine an die Transaktion gebundene Sperre.
            await SperreAsync(con, tx, firmaId, ct);

            // 1) Ist diese Anfrage schon ein Stapel?
            var vorhanden = await VorhandenerStapelAsync(con, tx, firmaId, auftrag.AnfrageId, ct);
            // The request id makes the call idempotent: a repeated request finds its own earlier
            // batch instead of creating a second one.
            if (vorhanden is { } vorhandenerId)
            {
                // Same request id with a different file hash is treated as misuse and aborts via
                // the catch block, which rolls back.
                if (!string.Equals(vorhandenerId.Sha256, auftrag.DateiSha256, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"Anfrage {auftrag.AnfrageId} ist bereits als Stapel {vorhandenerId.Id} mit einer " +
                        "ANDEREN Datei angelegt.");
                }
                // Commit only releases the transaction-owned lock; nothing was written in this
                // branch.
                await tx.CommitAsync(CancellationToken.None);
                // gleiche Anfrage + gleiche Datei = Netzwerk-Wiederholung: der vorhandene Stapel,
                // nichts doppelt geschrieben (kein Fehler, kein zweiter Eintrag).
                return DatevStapelAnlage.Angelegt(vorhandenerId.Id);
            }

            // 2) Belege, die bereits in einem aktiven Stapel stehen, serverseitig im Schreibvorgang prüfen.
            var belegIds = auftrag.Belege.Select(b => b.BelegId).ToList();
            // Runs under the lock, so no other batch of this company can be written between this
            // check and the inserts below.
            var konflikte = await KonflikteAsync(con, tx, firmaId, belegIds, ct);
            if (konflikte.Count > 0)
            {
                // Rolls back to release the lock and returns normally, because a conflict is an
                // expected result, not an error.
                await tx.RollbackAsync(CancellationToken.None);
                return DatevStapelAnlage.Konflikt(konflikte);
            }

            // 3) Kopf
            var stapelId = await SchreibeKopfAsync(con, tx, firmaId, benutzer, auftrag, ct);

            // 4) Belege in Blöcken
            await SchreibeBelegeAsync(con, tx, firmaId, stapelId, auftrag.Belege, ct);

            // CancellationToken.None so that a cancellation arriving after all inserts cannot
            // leave the commit half-done; the same applies to every commit and rollback here.
            await tx.CommitAsync(CancellationToken.None);
            return DatevStapelAnlage.Angelegt(stapelId);
        }
        catch
        {
            // A failing rollback is swallowed so that the exception that caused it reaches the
            // caller.
            try { await tx.RollbackAsync(CancellationToken.None); } catch { /* Original-Fehler zählt */ }
            throw;
        }
    }

    /// <summary>
    /// Serialisiert Stapel-Anlage und Rücknahme JE FIRMA über <c>sp_getapplock</c>, dessen
    /// Ressourcenname die Firmen-ID enthält (<see cref="DatevExportJournalPruefung.Sperrname"/>).
    /// Die Sperre gehört der Transaktion und wird mit deren Abschluss freigegeben; gewartet wird
    /// höchstens 20 Sekunden.
    /// </summary>
    private static async Task SperreAsync(SqlConnection con, SqlTransaction tx, int firmaId, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            DECLARE @r INT;
            EXEC @r = sp_getapplock
                @Resource = @res, @LockMode = 'Exclusive',
                @LockOwner = 'Transaction', @LockTimeout = @wartezeit;
            SELECT @r;
            """;
        // The lock name contains the company id, so different companies never wait on each other.
        cmd.Parameters.Add("@res", SqlDbType.NVarChar, 255).Value = DatevExportJournalPruefung.Sperrname(firmaId);
        // Wait time in milliseconds: 20000 ms equals the 20 seconds named in the summary.
        cmd.Parameters.Add("@wartezeit", SqlDbType.Int).Value = 20000;
        // sp_getapplock returns 0 or 1 on success and a negative value otherwise.
        var erg = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
        // negativer Wert = Timeout, Abbruch oder Fehler: laut scheitern, keine Arbeit starten.
        if (erg < 0)
        {
            throw new TimeoutException(
                $"DATEV-Exportjournal: Sperre für Firma {firmaId} nicht erhalten (sp_getapplock {erg}). Bitte erneut versuchen.");
        }
    }

    /// <summary>
    /// Looks up a batch of this company by its request id; returns null when none exists.
    /// </summary>
    private static async Task<(int Id, string Sha256)?> VorhandenerStapelAsync(
        SqlConnection con, SqlTransaction tx, int firmaId, Guid anfrageId, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"""
            SELECT id, datei_sha256 FROM dbo.[{TblStapel}]
            WHERE firma_id = @firma_id AND anfrage_id = @anfrage_id;
            """;
        cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = firmaId;
        cmd.Parameters.Add("@anfrage_id", SqlDbType.UniqueIdentifier).Value = anfrageId;

        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Only the first row is read; one batch per company and request id is assumed.
        if (!await r.ReadAsync(ct)) return null;
        return (r.GetInt32(0), r.GetString(1).Trim());
    }

    /// <summary>
    /// Returns the requested ids that already appear in a non-withdrawn batch of this company.
    /// </summary>
    private static async Task<List<int>> KonflikteAsync(
        SqlConnection con, SqlTransaction tx, int firmaId, IReadOnlyList<int> belegIds, CancellationToken ct)
    {
        // The set removes duplicates across blocks and keeps the result sorted: conflicts 7, 3, 7
        // become 3, 7.
        var konflikte = new SortedSet<int>();
        for (var start = 0; start < belegIds.Count; start += IdsJeBefehl)
        {
            // Example: 2500 ids give three commands with 1000, 1000 and 500 ids; an empty list
            // runs no command and yields no conflicts.
            var block = belegIds.Skip(start).Take(IdsJeBefehl).ToList();
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;

            var liste = new StringBuilder();
            for (var i = 0; i < block.Count; i++)
            {
                if (i > 0) liste.Append(", ");
                liste.Append("@b").Append(i);
                cmd.Parameters.Add("@b" + i, SqlDbType.Int).Value = block[i];
            }
            cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = firmaId;

            // The IN list contains only parameter names such as @b0, @b1; the ids themselves
            // travel as parameters.
            cmd.CommandText = $"""
                SELECT DISTINCT b.beleg_id
                FROM dbo.[{TblBeleg}] b
                WHERE b.firma_id = @firma_id
                  AND b.beleg_id IN ({liste})
                  AND NOT EXISTS (SELECT 1 FROM dbo.[{TblRuecknahme}] r
                                   WHERE r.stapel_id = b.stapel_id AND r.firma_id = b.firma_id);
                """;

            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) konflikte.Add(r.GetInt32(0));
        }
        return konflikte.ToList();
    }

    /// <summary>
    /// Inserts the batch header and returns the id generated by the database via OUTPUT
    /// INSERTED.id.
    /// </summary>
    private static async Task<int> SchreibeKopfAsync(
        SqlConnection con, SqlTransaction tx, int firmaId, Guid benutzer, DatevStapelAuftrag a, CancellationToken ct)
    {
        await using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"""
            INSERT INTO dbo.[{TblStapel}]
                (firma_id, anfrage_id, zeitraum_von, zeitraum_bis, sachkontenrahmen,
                 berater_nr, mandant_nr, wj_beginn, sachkontenlaenge, festschreibung, datei_encoding, dateiname,
                 datei_inhalt, datei_sha256, datei_bytes, belege_anzahl, zeilen_anzahl, umsatz_summe, regel_version,
                 erstellt_von, erstellt_von_name)
            OUTPUT INSERTED.id
            VALUES
                (@firma_id, @anfrage_id, @von, @bis, @rahmen,
                 @berater, @mandant, @wj_beginn, @sklen, @festschreibung, @encoding, @dateiname,
                 @inhalt, @sha256, @bytes, @belege, @zeilen, @umsatz, @regel_version,
                 @erstellt_von, @erstellt_von_name);
            """;

        cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = firmaId;
        cmd.Parameters.Add("@anfrage_id", SqlDbType.UniqueIdentifier).Value = a.AnfrageId;
        cmd.Parameters.Add("@von", SqlDbType.Date).Value = a.Von.Date;
        cmd.Parameters.Add("@bis", SqlDbType.Date).Value = a.Bis.Date;
        cmd.Parameters.Add("@rahmen", SqlDbType.Char, 2).Value = a.Sachkontenrahmen;
        cmd.Parameters.Add("@berater", SqlDbType.NVarChar, 20).Value = a.BeraterNr;
        cmd.Parameters.Add("@mandant", SqlDbType.NVarChar, 20).Value = a.MandantNr;
        cmd.Parameters.Add("@wj_beginn", SqlDbType.Date).Value = a.WirtschaftsjahrBeginn.Date;
        cmd.Parameters.Add("@sklen", SqlDbType.TinyInt).Value = a.Sachkontenlaenge;
        cmd.Parameters.Add("@festschreibung", SqlDbType.Bit).Value = a.Festschreibung;
        cmd.Parameters.Add("@encoding", SqlDbType.NVarChar, 32).Value = a.DateiEncoding;
        cmd.Parameters.Add("@dateiname", SqlDbType.NVarChar, 260).Value = a.Dateiname;
        cmd.Parameters.Add("@inhalt", SqlDbType.VarBinary, -1).Value = a.DateiInhalt;
        cmd.Parameters.Add("@sha256", SqlDbType.Char, 64).Value = a.DateiSha256;
        // The byte count is taken from the content itself, not from the request, so it always
        // matches the stored blob.
        cmd.Parameters.Add("@bytes", SqlDbType.Int).Value = a.DateiInhalt.Length;
        // The document count stored in the header is the length of the document list that
        // SchreibeBelegeAsync writes.
        cmd.Parameters.Add("@belege", SqlDbType.Int).Value = a.Belege.Count;
        cmd.Parameters.Add("@zeilen", SqlDbType.Int).Value = a.ZeilenAnzahl;
        // Precision 18 and scale 2 fix the amount to two decimal places when sent to the server.
        var pUmsatz = cmd.Parameters.Add("@umsatz", SqlDbType.Decimal);
        pUmsatz.Precision = 18;
        pUmsatz.Scale = 2;
        pUmsatz.Value = a.UmsatzSumme;
        cmd.Parameters.Add("@regel_version", SqlDbType.Int).Value = a.RegelVersion;
        cmd.Parameters.Add("@erstellt_von", SqlDbType.UniqueIdentifier).Value = benutzer;
        // The display name comes from the request, while the author id comes from the signed-in
        // user.
        cmd.Parameters.Add("@erstellt_von_name", SqlDbType.NVarChar, 200).Value = DatevExportJournalPruefung.Anzeigename(a.BenutzerName);

        var wert = await cmd.ExecuteScalarAsync(ct);
        // A missing or null id is mapped to 0 so that the check below raises the error.
        var id = wert is null || wert == DBNull.Value ? 0 : Convert.ToInt32(wert);
        if (id <= 0) throw new InvalidOperationException("Der Kopf des DATEV-Stapels konnte nicht angelegt werden.");
        return id;
    }

    /// <summary>
    /// Writes the document rows of one batch as multi-row INSERTs of at most 300 rows each, all
    /// inside the caller's transaction.
    /// </summary>
    private static async Task SchreibeBelegeAsync(
        SqlConnection con, SqlTransaction tx, int firmaId, int stapelId,
        IReadOnlyList<DatevStapelBeleg> belege, CancellationToken ct)
    {
        for (var start = 0; start < belege.Count; start += BelegeJeBefehl)
        {
            // Example: 650 documents give blocks of 300, 300 and 50 rows; each block is its own
            // command.
            var block = belege.Skip(start).Take(BelegeJeBefehl).ToList();
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;

            // Batch and company id are shared by all rows of a block, so they are bound once per
            // command.
            cmd.Parameters.Add("@stapel_id", SqlDbType.Int).Value = stapelId;
            cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = firmaId;

            var sql = new StringBuilder();
            for (var i = 0; i < block.Count; i++)
            {
                var b = block[i];
                if (i > 0) sql.Append(",\n    ");
                // The row index i is appended to each parameter name so that the names stay unique
                // within one command: row 2 uses @id2, @fa2, @bf2, @br2, @z2.
                sql.Append($"(@stapel_id, @firma_id, @id{i}, @fa{i}, @bf{i}, @br{i}, @z{i})");

                cmd.Parameters.Add("@id" + i, SqlDbType.Int).Value = b.BelegId;
                cmd.Parameters.Add("@fa" + i, SqlDbType.Char, 64).Value = b.Fingerabdruck;
                cmd.Parameters.Add("@bf" + i, SqlDbType.NVarChar, 36).Value = b.Belegfeld1;
                var pBr = cmd.Parameters.Add("@br" + i, SqlDbType.Decimal);
                pBr.Precision = 18;
                pBr.Scale = 2;
                // The amount is passed through BruttoFuerJournal before binding, so the journal
                // stores that value, not necessarily the raw gross amount.
                pBr.Value = DatevExportJournalPruefung.BruttoFuerJournal(b.Brutto);
                cmd.Parameters.Add("@z" + i, SqlDbType.Int).Value = b.Zeilen;
            }

            cmd.CommandText = $"""
                INSERT INTO dbo.[{TblBeleg}] (stapel_id, firma_id, beleg_id, fingerabdruck, belegfeld1, brutto, zeilen)
                VALUES
                    {sql};
                """;

            var geschrieben = await cmd.ExecuteNonQueryAsync(ct);
            // A row count different from the block size throws, and the caller's catch rolls back
            // the header and all earlier blocks.
            if (geschrieben != block.Count)
                throw new InvalidOperationException($"DATEV-Stapel {stapelId}: {geschrieben} statt {block.Count} Belegzeilen geschrieben.");
        }
    }

    /// <summary>
    /// Returns true only when this call wrote a new withdrawal row; an unknown batch, a batch of
    /// another company or an already withdrawn batch give false.
    /// </summary>
    public async Task<bool> NimmStapelZurueckAsync(int stapelId, string grund, string benutzerName, CancellationToken ct = default)
    {
        // The reason is normalized and the user is checked before the id check, so those checks
        // apply even to an invalid id.
        var text = DatevExportJournalPruefung.NormalisiereGrund(grund);
        var benutzer = BenutzerOderWurf();
        // Ids of zero or less return false without opening a connection.
        if (stapelId <= 0) return false;

        var firmaId = _firmaIdProvider();

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        // Unlike batch creation, a missing journal here gives false instead of an exception.
        if (!await TabellenVorhandenAsync(con, null, ct)) return false;

        await using var tx = (SqlTransaction)await con.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            // Dieselbe Sperre wie beim Anlegen (siehe LegeStapelAnAsync): eine Rücknahme läuft
            // nicht parallel zu einer Stapel-Anlage derselben Firma.
            await SperreAsync(con, tx, firmaId, ct);

            // Der Stapel muß zu dieser Firma gehören und darf noch nicht zurückgenommen sein;
            // ein Stapel wird NIE gelöscht.
            await using var cmd = con.CreateCommand();
            cmd.Transaction = tx;
            // INSERT … SELECT writes one row only if the batch exists for this company and has no
            // withdrawal yet; otherwise it writes zero rows and is not an error.
            cmd.CommandText = $"""
                INSERT INTO dbo.[{TblRuecknahme}] (stapel_id, firma_id, grund, erstellt_von, erstellt_von_name)
                SELECT s.id, s.firma_id, @grund, @erstellt_von, @erstellt_von_name
                FROM dbo.[{TblStapel}] s
                WHERE s.id = @stapel_id
                  AND s.firma_id = @firma_id
                  AND NOT EXISTS (SELECT 1 FROM dbo.[{TblRuecknahme}] r WHERE r.stapel_id = s.id);
                """;
            cmd.Parameters.Add("@stapel_id", SqlDbType.Int).Value = stapelId;
            cmd.Parameters.Add("@firma_id", SqlDbType.Int).Value = firmaId;
            cmd.Parameters.Add("@grund", SqlDbType.NVarChar, 500).Value = text;
            cmd.Parameters.Add("@erstellt_von", SqlDbType.UniqueIdentifier).Value = benutzer;
            cmd.Parameters.Add("@erstellt_von_name", SqlDbType.NVarChar, 200).Value = DatevExportJournalPruefung.Anzeigename(benutzerName);

            var geschrieben = await cmd.ExecuteNonQueryAsync(ct);
            // Committed even when zero rows were written, which releases the lock.
            await tx.CommitAsync(CancellationToken.None);
            // Exactly one new row means the withdrawal took place.
            return geschrieben == 1;
        }
        catch
        {
            try { await tx.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Gives the signed-in user's id and throws instead of returning an empty id.
    /// </summary>
    private Guid BenutzerOderWurf()
    {
        // A null from the provider and Guid.Empty are treated the same way.
        var benutzer = _userIdProvider() ?? Guid.Empty;
        // Lieber scheitern, als einen Eintrag ohne Verfasser zu schreiben.
        if (benutzer == Guid.Empty)
            throw new InvalidOperationException(
                "DATEV-Exportjournal: kein angemeldeter Benutzer — ein Eintrag ohne Verfasser wird nicht geschrieben.");
        return benutzer;
    }
}
