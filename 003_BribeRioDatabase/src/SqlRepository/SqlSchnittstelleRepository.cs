/*
 * Stores and reads the configuration of an external data interface in SQL Server: access records
 * with key hashes, the databases exposed under a firm, the per-access grants on tables or areas,
 * and a single status row (id 1) with a change counter and service details. Each public method
 * opens its own connection through the factory, either as plain statements via MitVerbindungAsync
 * or inside one transaction via InTransaktionAsync. The static reader helpers turn result rows
 * into the shared model records. Writers that change grants, accesses or databases raise the
 * counter in the same transaction, while the service, licence and last-use reports write the
 * status or access rows directly without raising it.
 */
namespace BribeRio.Database.SqlRepository;

using System.Linq;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Schnittstelle;

/// <summary>
/// <see cref="ISchnittstelleRepository"/> gegen die Tabellen aus <c>Schnittstelle.sql</c>. Jede Schreiboperation erhöht am
/// Ende <c>schnittstelle_stand</c> in derselben Transaktion, damit ein neuer Datenstand erkannt wird.
/// Fehlt die Tabelle (Skript nicht eingespielt), wird einheitlich
/// <see cref="SchnittstelleNichtVerfuegbarException"/> geworfen.
/// </summary>
public sealed class SqlSchnittstelleRepository : ISchnittstelleRepository
{
    /// <summary>
    /// SQL Server error number checked in both connection wrappers and translated into
    /// SchnittstelleNichtVerfuegbarException; any other SqlException passes through unchanged.
    /// </summary>
    private const int TabelleFehlt = 208;     // Invalid object name — schnittstelle_* nicht angelegt

    /// <summary>
    /// The column order here is what ZugaengeLesenAsync reads by position, from 0 (id) to 12
    /// (zuletzt_benutzt), so a column added or moved here must be matched there.
    /// </summary>
    private const string ZugangSpalten =
        "id, firma_id, name, schluessel_hash, schluessel_ende, aktiv, gueltig_bis, erlaubte_adressen, technischer_benutzer, "
        + "einkaufspreise, angelegt_von, angelegt_am, zuletzt_benutzt";

    /// <summary>
    /// Read by position in DatenbankenLesenAsync, 0 to 6; the order must stay in step with that
    /// method.
    /// </summary>
    private const string DatenbankSpalten = "id, firma_id, datenbank, name, beschreibbar, gesperrt, angelegt_am";

    /// <summary>
    /// Read by position in FreigabenAusBefehlAsync; positions 5 to 8 hold JSON arrays of column
    /// names that Liste parses.
    /// </summary>
    private const string FreigabeSpalten =
        "id, zugang_id, quelle, objekt, art, schluessel_spalten, spalten_lesen, spalten_anlegen, spalten_aendern";

    /// <summary>
    /// Called once per operation; every connection it returns is opened and disposed by the wrapper
    /// that called it.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;

    /// <param name="connectionFactory">liefert eine noch nicht geöffnete Verbindung zur Benutzerdatenbank.</param>
    public SqlSchnittstelleRepository(Func<SqlConnection> connectionFactory)
    {
        // A null factory fails here at construction rather than on the first database call.
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    /// <inheritdoc />
    public Task<SchnittstelleSchnappschuss> SchnappschussAsync(CancellationToken ct = default)
        => MitVerbindungAsync(async con =>
        {
            // The four reads run one after another on one connection without a transaction; the
            // counter is read first, before the table rows.
            var stand = await StandLesenAsync(con, null, ct);
            // Passing null as the firm id adds no @firma parameter, which fits this query having
            // no WHERE clause.
            var zugaenge = await ZugaengeLesenAsync(con, null,
                $"SELECT {ZugangSpalten} FROM dbo.schnittstelle_zugaenge ORDER BY id;", ct);
            var datenbanken = await DatenbankenLesenAsync(con,
                $"SELECT {DatenbankSpalten} FROM dbo.schnittstelle_datenbanken ORDER BY id;", null, ct);
            var freigaben = await FreigabenLesenAsync(con,
                $"SELECT {FreigabeSpalten} FROM dbo.schnittstelle_freigaben ORDER BY id;", null, ct);
            return new SchnittstelleSchnappschuss(stand, zugaenge, datenbanken, freigaben);
        }, ct);

    /// <inheritdoc />
    public Task<IReadOnlyList<SchnittstelleZugang>> ZugaengeAsync(int firmaId, CancellationToken ct = default)
        => MitVerbindungAsync(con => ZugaengeLesenAsync(con, firmaId,
            $"SELECT {ZugangSpalten} FROM dbo.schnittstelle_zugaenge WHERE firma_id = @firma ORDER BY name, id;", ct), ct);

    /// <inheritdoc />
    public Task<SchnittstelleZugang> ZugangAnlegenAsync(SchnittstelleZugang zugang, CancellationToken ct = default)
    {
        // Checked before a connection is opened, so a null record never starts a transaction.
        ArgumentNullException.ThrowIfNull(zugang);
        return InTransaktionAsync(async (con, tx) =>
        {
            // OUTPUT returns the id and creation time the database assigned, so the returned
            // record carries the stored values rather than those passed in.
            using var cmd = Befehl(con, tx,
                @"
INSERT INTO dbo.schnittstelle_zugaenge
    (firma_id, name, schluessel_hash, schluessel_ende, aktiv, gueltig_bis, erlaubte_adressen, technischer_benutzer,
     einkaufspreise, angelegt_von)
OUTPUT INSERTED.id, INSERTED.angelegt_am
VALUES (@firma, @name, @hash, @ende, @aktiv, @bis, @adressen, @technisch, @ek, @von);");
            // Name, hash, key ending, active flag, validity, addresses and purchase-price flag
            // come from ZugangWerte; only firm, technical user and creator are set here.
            cmd.Parameters.AddWithValue("@firma", (long)zugang.FirmaId);
            ZugangWerte(cmd, zugang);
            cmd.Parameters.AddWithValue("@technisch", zugang.TechnischerBenutzer);
            cmd.Parameters.AddWithValue("@von", zugang.AngelegtVon);
            // ReadAsync is expected to find the single OUTPUT row; GetInt64 on a reader with no
            // current row would throw and roll the transaction back.
            using var r = await cmd.ExecuteReaderAsync(ct);
            await r.ReadAsync(ct);
            var id = r.GetInt64(0);
            var am = Utc(r.GetDateTime(1));
            // The reader has to be closed before another command runs on the same connection, so
            // the counter can only be raised after this.
            await r.CloseAsync();
            await StandErhoehenAsync(con, tx, ct);
            // The copy keeps every field of the input and replaces only Id and AngelegtAm.
            return zugang with { Id = id, AngelegtAm = am };
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> ZugangAktivSetzenAsync(int firmaId, long zugangId, bool aktiv, CancellationToken ct = default)
        => InTransaktionAsync(async (con, tx) =>
        {
            // The firm condition means an id belonging to another firm matches no row and the
            // method returns false.
            using var cmd = Befehl(con, tx,
                "UPDATE dbo.schnittstelle_zugaenge SET aktiv = @aktiv WHERE id = @id AND firma_id = @firma;");
            cmd.Parameters.AddWithValue("@id", zugangId);
            cmd.Parameters.AddWithValue("@firma", (long)firmaId);
            cmd.Parameters.AddWithValue("@aktiv", aktiv);
            // Only exactly one affected row counts as success; zero rows leave the counter
            // unchanged, so nothing is reported as a new data state.
            var getroffen = await cmd.ExecuteNonQueryAsync(ct) == 1;
            if (getroffen) await StandErhoehenAsync(con, tx, ct);
            return getroffen;
        }, ct);

    /// <inheritdoc />
    public Task<bool> SchluesselErsetzenAsync(int firmaId, long zugangId, string alterHash, string neuerHash,
        string neuesEnde, CancellationToken ct = default)
    {
        // Empty hashes are rejected before any connection is opened.
        ArgumentException.ThrowIfNullOrEmpty(alterHash);
        ArgumentException.ThrowIfNullOrEmpty(neuerHash);
        return InTransaktionAsync(async (con, tx) =>
        {
            // The old hash in the WHERE clause makes this a compare-and-swap: if another caller
            // replaced the key first, the stored hash no longer matches, no row changes and the
            // result is false.
            using var cmd = Befehl(con, tx,
                @"
UPDATE dbo.schnittstelle_zugaenge SET schluessel_hash = @hash, schluessel_ende = @ende
WHERE id = @id AND firma_id = @firma AND schluessel_hash = @alt;");
            cmd.Parameters.AddWithValue("@id", zugangId);
            cmd.Parameters.AddWithValue("@firma", (long)firmaId);
            cmd.Parameters.AddWithValue("@alt", alterHash);
            cmd.Parameters.AddWithValue("@hash", neuerHash);
            cmd.Parameters.AddWithValue("@ende", neuesEnde);
            var getroffen = await cmd.ExecuteNonQueryAsync(ct) == 1;
            if (getroffen) await StandErhoehenAsync(con, tx, ct);
            return getroffen;
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> ZugangLoeschenAsync(int firmaId, long zugangId, CancellationToken ct = default)
        => InTransaktionAsync(async (con, tx) =>
        {
            // Repetition and grant rows of the access are deleted before the access row itself;
            // the batch returns 1 when the access existed for this firm and 0 otherwise.
            using var cmd = Befehl(con, tx,
                @"
IF EXISTS (SELECT 1 FROM dbo.schnittstelle_zugaenge WHERE id = @id AND firma_id = @firma)
BEGIN
    DELETE FROM dbo.schnittstelle_wiederholungen WHERE zugang_id = @id;
    DELETE FROM dbo.schnittstelle_freigaben WHERE zugang_id = @id;
    DELETE FROM dbo.schnittstelle_zugaenge WHERE id = @id AND firma_id = @firma;
    SELECT 1;
END
ELSE SELECT 0;");
            cmd.Parameters.AddWithValue("@id", zugangId);
            cmd.Parameters.AddWithValue("@firma", (long)firmaId);
            // A missing access yields 0 from the ELSE branch, so the result is false and the
            // counter is not raised.
            var getroffen = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 1;
            if (getroffen) await StandErhoehenAsync(con, tx, ct);
            return getroffen;
        }, ct);

    /// <inheritdoc />
    public Task<IReadOnlyList<SchnittstelleDatenbank>> DatenbankenAsync(int firmaId, CancellationToken ct = default)
        => MitVerbindungAsync(con => DatenbankenLesenAsync(con,
            $"SELECT {DatenbankSpalten} FROM dbo.schnittstelle_datenbanken WHERE firma_id = @firma ORDER BY name, id;",
            firmaId, ct), ct);

    /// <inheritdoc />
    public Task<bool> DatenbankAendernAsync(int firmaId, long datenbankId, bool beschreibbar, bool gesperrt,
        CancellationToken ct = default)
        => InTransaktionAsync(async (con, tx) =>
        {
            // Both flags are always overwritten together; the firm condition limits the change to
            // the caller's own databases.
            using var cmd = Befehl(con, tx,
                "UPDATE dbo.schnittstelle_datenbanken SET beschreibbar = @b, gesperrt = @g WHERE id = @id AND firma_id = @firma;");
            cmd.Parameters.AddWithValue("@b", beschreibbar);
            cmd.Parameters.AddWithValue("@g", gesperrt);
            cmd.Parameters.AddWithValue("@id", datenbankId);
            cmd.Parameters.AddWithValue("@firma", (long)firmaId);
            // Same rule as the other single-row updates: only one affected row counts and raises
            // the counter.
            var getroffen = await cmd.ExecuteNonQueryAsync(ct) == 1;
            if (getroffen) await StandErhoehenAsync(con, tx, ct);
            return getroffen;
        }, ct);

    /// <inheritdoc />
    public Task<IReadOnlyList<SchnittstelleFreigabe>> FreigabenAsync(int firmaId, long zugangId, CancellationToken ct = default)
        => MitVerbindungAsync(async con =>
        {
            // Filters by both access and firm, so an access id of another firm returns an empty
            // list instead of its grants.
            using var cmd = Befehl(con, null,
                $"SELECT {FreigabeSpalten} FROM dbo.schnittstelle_freigaben WHERE zugang_id = @zugang AND firma_id = @firma ORDER BY id;");
            cmd.Parameters.AddWithValue("@zugang", zugangId);
            cmd.Parameters.AddWithValue("@firma", (long)firmaId);
            return await FreigabenAusBefehlAsync(cmd, ct);
        }, ct);

    /// <inheritdoc />
    public Task FreigabenSetzenAsync(int firmaId, long zugangId, IReadOnlyList<SchnittstelleFreigabe> freigaben,
        CancellationToken ct = default)
    {
        // Checked before the transaction starts; an empty list is allowed and removes every grant
        // of the access.
        ArgumentNullException.ThrowIfNull(freigaben);
        return InTransaktionAsync<bool>(async (con, tx) =>
        {
            // Der Zugang muss zur Firma gehören — sonst ließen sich fremde Zugänge überschreiben.
            using var pruef = Befehl(con, tx,
                "SELECT COUNT(*) FROM dbo.schnittstelle_zugaenge WITH (UPDLOCK, HOLDLOCK) WHERE id = @zugang AND firma_id = @firma;");
            // UPDLOCK with HOLDLOCK keeps the access row locked until commit, so it cannot be
            // deleted between this check and the inserts below.
            pruef.Parameters.AddWithValue("@zugang", zugangId);
            pruef.Parameters.AddWithValue("@firma", (long)firmaId);
            if (Convert.ToInt32(await pruef.ExecuteScalarAsync(ct)) != 1)
                throw new InvalidOperationException("Der Zugang gehört nicht zu dieser Firma.");

            // The grants are replaced as a whole: everything for the access is deleted, then each
            // list entry is inserted; a failed insert rolls back the delete as well.
            using var weg = Befehl(con, tx, "DELETE FROM dbo.schnittstelle_freigaben WHERE zugang_id = @zugang AND firma_id = @firma;");
            weg.Parameters.AddWithValue("@zugang", zugangId);
            weg.Parameters.AddWithValue("@firma", (long)firmaId);
            await weg.ExecuteNonQueryAsync(ct);

            foreach (var f in freigaben)
            {
                using var cmd = Befehl(con, tx,
                    @"
INSERT INTO dbo.schnittstelle_freigaben
    (firma_id, zugang_id, quelle, objekt, art, schluessel_spalten, spalten_lesen, spalten_anlegen, spalten_aendern)
VALUES (@firma, @zugang, @quelle, @objekt, @art, @schluessel, @lesen, @anlegen, @aendern);");
                cmd.Parameters.AddWithValue("@firma", (long)firmaId);
                cmd.Parameters.AddWithValue("@zugang", zugangId);
                cmd.Parameters.AddWithValue("@quelle", f.Quelle);
                cmd.Parameters.AddWithValue("@objekt", f.Objekt);
                // Only Tabelle is stored as "tabelle"; every other kind is stored as "bereich".
                cmd.Parameters.AddWithValue("@art", ArtText(f.Art));
                // An empty or null key-column list is stored as NULL, while a list such as one
                // entry "id" is stored as the JSON array ["id"]; ArtAus and Liste reverse both
                // forms.
                cmd.Parameters.AddWithValue("@schluessel", f.SchluesselSpalten is { Count: > 0 } ? Json(f.SchluesselSpalten) : (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@lesen", Json(f.SpaltenLesen));
                cmd.Parameters.AddWithValue("@anlegen", Json(f.SpaltenAnlegen));
                cmd.Parameters.AddWithValue("@aendern", Json(f.SpaltenAendern));
                await cmd.ExecuteNonQueryAsync(ct);
            }
            // Raised even when the list was empty, because removing all grants is still a change.
            await StandErhoehenAsync(con, tx, ct);
            // The transaction wrapper needs a result type, so a constant true is returned and
            // ignored by the Task caller.
            return true;
        }, ct);
    }

    /// <inheritdoc />
    public Task<long> StandAsync(CancellationToken ct = default)
        => MitVerbindungAsync(con => StandLesenAsync(con, null, ct), ct);

    /// <inheritdoc />
    public Task<long> ErhoeheStandAsync(CancellationToken ct = default)
        => InTransaktionAsync((con, tx) => StandErhoehenAsync(con, tx, ct), ct);

    /// <inheritdoc />
    public Task<SchnittstelleDienstStand?> DienstStandAsync(CancellationToken ct = default)
        => MitVerbindungAsync(async con =>
        {
            // There is a single status row, id 1; if it is absent the method returns null instead
            // of throwing.
            using var cmd = Befehl(con, null, @"
SELECT stand, verwaltungsschluessel, dienst_adresse, dienst_fassung, zertifikat_fingerabdruck, lizenz_zustand,
       update_zustand, zuletzt_gemeldet
FROM dbo.schnittstelle_stand WHERE id = 1;");
            using var r = await cmd.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct)) return null;
            // The fingerprint is trimmed on reading; all other texts are passed through as stored,
            // with NULL becoming null.
            return new SchnittstelleDienstStand(r.GetInt64(0), TextOderNull(r, 1), TextOderNull(r, 2), TextOderNull(r, 3),
                TextOderNull(r, 4)?.Trim(), TextOderNull(r, 5), TextOderNull(r, 6),
                r.IsDBNull(7) ? null : Utc(r.GetDateTime(7)));
        }, ct);

    /// <inheritdoc />
    public Task<IReadOnlyList<SchnittstelleZugangStatistik>> StatistikAsync(int firmaId, DateTime heuteUtc,
        CancellationToken ct = default)
        => MitVerbindungAsync<IReadOnlyList<SchnittstelleZugangStatistik>>(async con =>
        {
            // The date part of the UTC time, made kind-less to match the datetime2 columns; at
            // 15:30 UTC this is midnight of the same UTC day.
            var tag = DateTime.SpecifyKind(heuteUtc.ToUniversalTime().Date, DateTimeKind.Unspecified);
            // The LEFT JOIN keeps accesses without log rows, and ISNULL turns their empty sums
            // into 0. Columns: calls today, error calls (status 400 and above) over the week, and
            // successful writing calls (POST, PATCH, PUT) over the week.
            using var cmd = Befehl(con, null, @"
SELECT z.id,
       ISNULL(SUM(CASE WHEN p.zeit >= @tag AND p.zeit < DATEADD(DAY, 1, @tag) THEN p.anzahl ELSE 0 END), 0),
       ISNULL(SUM(CASE WHEN p.zeit >= @woche AND p.status >= 400 THEN p.anzahl ELSE 0 END), 0),
       ISNULL(SUM(CASE WHEN p.zeit >= @woche AND p.status < 400 AND p.methode IN (N'POST', N'PATCH', N'PUT') THEN p.anzahl ELSE 0 END), 0)
FROM dbo.schnittstelle_zugaenge z
LEFT JOIN dbo.schnittstelle_protokoll p ON p.zugang_id = z.id AND p.zeit >= @woche
WHERE z.firma_id = @firma
GROUP BY z.id
ORDER BY z.id;");
            cmd.Parameters.AddWithValue("@firma", (long)firmaId);
            cmd.Parameters.AddWithValue("@tag", tag);
            // The week starts exactly seven days before the given moment, not at midnight: at
            // 15:30 UTC it begins at 15:30 seven days earlier.
            cmd.Parameters.AddWithValue("@woche", DateTime.SpecifyKind(heuteUtc.ToUniversalTime(), DateTimeKind.Unspecified).AddDays(-7));
            var liste = new List<SchnittstelleZugangStatistik>();
            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                liste.Add(new SchnittstelleZugangStatistik(r.GetInt64(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3)));
            return liste;
        }, ct);

    /// <inheritdoc />
    public Task ZuletztBenutztAsync(long zugangId, DateTime zeitUtc, CancellationToken ct = default)
        => MitVerbindungAsync(async con =>
        {
            // Filters only by access id, with no firm condition, and does not raise the counter.
            using var cmd = Befehl(con, null, "UPDATE dbo.schnittstelle_zugaenge SET zuletzt_benutzt = @zeit WHERE id = @id;");
            // The UTC time is stored without a kind so the datetime2 column holds the UTC
            // wall-clock value that Utc later re-marks as UTC.
            cmd.Parameters.AddWithValue("@zeit", DateTime.SpecifyKind(zeitUtc.ToUniversalTime(), DateTimeKind.Unspecified));
            cmd.Parameters.AddWithValue("@id", zugangId);
            // The row count is returned only to fit the generic wrapper; callers see a plain Task.
            return await cmd.ExecuteNonQueryAsync(ct);
        }, ct);

    /// <inheritdoc />
    public Task LizenzZustandSchreibenAsync(string zustand, DateTime zeitUtc, CancellationToken ct = default)
        => MitVerbindungAsync(async con =>
        {
            using var cmd = Befehl(con, null,
                "UPDATE dbo.schnittstelle_stand SET lizenz_zustand = @z, zuletzt_gemeldet = @zeit WHERE id = 1;");
            // A null status is stored as an empty string instead of NULL.
            cmd.Parameters.AddWithValue("@z", zustand ?? string.Empty);
            cmd.Parameters.AddWithValue("@zeit", DateTime.SpecifyKind(zeitUtc.ToUniversalTime(), DateTimeKind.Unspecified));
            return await cmd.ExecuteNonQueryAsync(ct);
        }, ct);

    /// <inheritdoc />
    public Task DienstMeldenAsync(string? adresse, string fassung, string? fingerabdruck, DateTime zeitUtc,
        CancellationToken ct = default)
        => MitVerbindungAsync(async con =>
        {
            // Address and fingerprint may be cleared to NULL, while the version is always written;
            // the report time is shared with the licence and update status.
            using var cmd = Befehl(con, null, @"
UPDATE dbo.schnittstelle_stand SET dienst_adresse = @a, dienst_fassung = @f, zertifikat_fingerabdruck = @z, zuletzt_gemeldet = @zeit WHERE id = 1;");
            cmd.Parameters.AddWithValue("@a", (object?)adresse ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@f", fassung);
            cmd.Parameters.AddWithValue("@z", (object?)fingerabdruck ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@zeit", DateTime.SpecifyKind(zeitUtc.ToUniversalTime(), DateTimeKind.Unspecified));
            return await cmd.ExecuteNonQueryAsync(ct);
        }, ct);

    /// <inheritdoc />
    public Task UpdateZustandSchreibenAsync(string zustand, DateTime zeitUtc, CancellationToken ct = default)
        => MitVerbindungAsync(async con =>
        {
            // Like the licence status, this does not raise the counter, so clients are not told of
            // a new data state.
            using var cmd = Befehl(con, null, "UPDATE dbo.schnittstelle_stand SET update_zustand = @z, zuletzt_gemeldet = @zeit WHERE id = 1;");
            var text = zustand ?? string.Empty;
            // Texts longer than 200 characters are cut to the first 200; a 250-character status
            // keeps characters 0 to 199.
            cmd.Parameters.AddWithValue("@z", text.Length <= 200 ? text : text[..200]);
            cmd.Parameters.AddWithValue("@zeit", DateTime.SpecifyKind(zeitUtc.ToUniversalTime(), DateTimeKind.Unspecified));
            return await cmd.ExecuteNonQueryAsync(ct);
        }, ct);

    /// <inheritdoc />
    public Task DatenbankenSetzenAsync(IReadOnlyList<SchnittstelleDatenbankZuordnung> liste, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(liste);
        // The list is prepared before the transaction; every step below uses this prepared list,
        // not the input.
        var neu = SchnittstelleZuordnungRegeln.Bereinige(liste);

        return InTransaktionAsync<bool>(async (con, tx) =>
        {
            using (var name = Befehl(con, tx, "SELECT DB_NAME();"))
            {
                // The current database name is handed to the check, which reports the first faulty
                // entry as a zero-based index and a message.
                var eigene = Convert.ToString(await name.ExecuteScalarAsync(ct)) ?? string.Empty;
                // The index is turned into a one-based row number, so an error in the first entry
                // is reported as row 1.
                if (SchnittstelleZuordnungRegeln.Pruefe(neu, eigene) is var fehler && fehler is not null)
                    throw new ArgumentException($"Zeile {fehler.Value.Item1 + 1}: {fehler.Value.Item2}", nameof(liste));
            }

            var alt = new List<(long Id, int FirmaId, string Datenbank, string Name)>();
            // The update lock with HOLDLOCK on the whole read keeps the old rows locked until
            // commit, so a second concurrent call waits here.
            using (var name = Befehl(con, tx,
                "SELECT id, firma_id, datenbank, name FROM dbo.schnittstelle_datenbanken WITH (UPDLOCK, HOLDLOCK);"))
            using (var r = await name.ExecuteReaderAsync(ct))
                while (await r.ReadAsync(ct))
                    alt.Add((r.GetInt64(0), (int)r.GetInt64(1), r.GetString(2), r.GetString(3)));

            // Wegfällt, was nicht mehr oder unter einer anderen Firma vorkommt; seine Freigaben gehen mit.
            foreach (var a in alt.Where(a => Alt(a)?.FirmaId != a.FirmaId))
            {
                // For each old row, Alt yields null when its database is no longer listed, so the
                // comparison with the old firm is true; a changed firm also counts. Grants under
                // the row's name are deleted with it.
                await FreigabenDerQuelleLoeschenAsync(con, tx, a.FirmaId, a.Name, ct);
                using var name = Befehl(con, tx, "DELETE FROM dbo.schnittstelle_datenbanken WHERE id = @id;");
                name.Parameters.AddWithValue("@id", a.Id);
                await name.ExecuteNonQueryAsync(ct);
            }

            // Umbenennen über einen Zwischennamen, damit ein Tausch "A→B, B→A" nicht an einem doppelten Namen scheitert.
            var umbenannt = alt
                .Where(a => Alt(a) is { FirmaId: var f } && f == a.FirmaId && Alt(a)!.Name != a.Name)
                .Select(a => (a.Id, a.FirmaId, AltName: a.Name, NeuName: Alt(a)!.Name, Zwischen: "~" + a.Id))
                .ToList();
            // The first pass gives each renamed row the temporary name "~" plus its id; for rows 5
            // = A and 6 = B swapped, they become ~5 and ~6, then B and A in the second pass.
            foreach (var (id, firma, von, _, zwischen) in umbenannt)
                await BenenneAsync(con, tx, id, firma, von, zwischen, ct);
            foreach (var (id, firma, _, nach, zwischen) in umbenannt)
                await BenenneAsync(con, tx, id, firma, zwischen, nach, ct);
            // New entries are those with no old row of the same database (case-insensitive) and
            // the same firm; a database that moved to another firm was deleted above and is
            // inserted again here.
            foreach (var n in neu.Where(n => !alt.Any(a =>
                         string.Equals(a.Datenbank, n.Datenbank, StringComparison.OrdinalIgnoreCase) && a.FirmaId == n.FirmaId)))
            {
                // Grants of this firm that still name the new entry as their source are deleted
                // first, so leftover grants do not attach to the new database.
                await FreigabenDerQuelleLoeschenAsync(con, tx, n.FirmaId, n.Name, ct);
                using var name = Befehl(con, tx,
                    "INSERT INTO dbo.schnittstelle_datenbanken (firma_id, datenbank, name, beschreibbar, gesperrt) " +
                    "VALUES (@firma, @datenbank, @name, 0, 0);");
                name.Parameters.AddWithValue("@firma", (long)n.FirmaId);
                name.Parameters.AddWithValue("@datenbank", n.Datenbank);
                name.Parameters.AddWithValue("@name", n.Name);
                await name.ExecuteNonQueryAsync(ct);
            }
            // Raised even if nothing differed between old and new, since the whole replacement
            // ran.
            await StandErhoehenAsync(con, tx, ct);
            return true;

            // Matches an old row to the new list by database name only, ignoring case, and takes
            // the first hit; callers compare its firm and name themselves.
            SchnittstelleDatenbankZuordnung? Alt(
                (long Id, int FirmaId, string Datenbank, string Name) a)
                => neu.FirstOrDefault(n => string.Equals(n.Datenbank, a.Datenbank, StringComparison.OrdinalIgnoreCase));
        }, ct);
    }

    /// <summary>
    /// Used both when a database is dropped and before one is added, so grants that refer to a
    /// source name by text do not outlive it.
    /// </summary>
    private static async Task FreigabenDerQuelleLoeschenAsync(SqlConnection con, SqlTransaction tx, int firma, string quelle,
        CancellationToken ct)
    {
        using var weg = Befehl(con, tx, "DELETE FROM dbo.schnittstelle_freigaben WHERE firma_id = @firma AND quelle = @quelle;");
        weg.Parameters.AddWithValue("@firma", (long)firma);
        weg.Parameters.AddWithValue("@quelle", quelle);
        await weg.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Moves the grants' source to the new name and renames the database row in one batch, so both
    /// stay in step.
    /// </summary>
    private static async Task BenenneAsync(SqlConnection con, SqlTransaction tx, long id, int firma, string von, string nach,
        CancellationToken ct)
    {
        using var cmd = Befehl(con, tx, @"
UPDATE dbo.schnittstelle_freigaben SET quelle = @nach WHERE firma_id = @firma AND quelle = @von;
UPDATE dbo.schnittstelle_datenbanken SET name = @nach WHERE id = @id;");
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@firma", (long)firma);
        cmd.Parameters.AddWithValue("@von", von);
        cmd.Parameters.AddWithValue("@nach", nach);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Gibt den Verwaltungsschlüssel zurück — vorhandenen, sonst den hier gesetzten. Setzen und Lesen laufen in einem Befehl,
    /// sodass gleichzeitige Erstanlagen denselben gespeicherten Schlüssel zurückbekommen.
    /// </summary>
    public Task<string> VerwaltungsschluesselSicherstellenAsync(string neuerSchluessel, CancellationToken ct = default)
    {
        // Null, empty or whitespace-only keys are refused, so the stored key can only be set to a
        // non-blank value.
        if (string.IsNullOrWhiteSpace(neuerSchluessel)) throw new ArgumentException("Kein Schlüssel.", nameof(neuerSchluessel));
        return MitVerbindungAsync(async con =>
        {
            // The update only fills an absent or empty key; the SELECT then returns whatever is
            // stored, so a later caller gets the first stored key, not its own. LEN ignores
            // trailing spaces, so a key of only spaces also counts as empty.
            using var cmd = Befehl(con, null,
                @"
UPDATE dbo.schnittstelle_stand SET verwaltungsschluessel = @k
WHERE id = 1 AND (verwaltungsschluessel IS NULL OR LEN(verwaltungsschluessel) = 0);
SELECT verwaltungsschluessel FROM dbo.schnittstelle_stand WHERE id = 1;");
            cmd.Parameters.AddWithValue("@k", neuerSchluessel);
            // If the status row is missing, the update changes nothing and the SELECT returns no
            // row, so ExecuteScalar yields null and the exception is thrown.
            return await cmd.ExecuteScalarAsync(ct) as string
                ?? throw new InvalidOperationException("schnittstelle_stand hat keine Zeile.");
        }, ct);
    }

    /// <summary>
    /// Adds the parameters of the access fields; the caller adds firm, technical user and creator.
    /// </summary>
    private static void ZugangWerte(SqlCommand cmd, SchnittstelleZugang z)
    {
        cmd.Parameters.AddWithValue("@name", z.Name);
        cmd.Parameters.AddWithValue("@hash", z.SchluesselHash);
        cmd.Parameters.AddWithValue("@ende", z.SchluesselEnde);
        cmd.Parameters.AddWithValue("@aktiv", z.Aktiv);
        // The expiry is converted to UTC and stored without a kind; no expiry is stored as NULL.
        cmd.Parameters.AddWithValue("@bis", z.GueltigBis.HasValue
            ? DateTime.SpecifyKind(z.GueltigBis.Value.ToUniversalTime(), DateTimeKind.Unspecified) : (object)DBNull.Value);
        // Blank address lists become NULL, otherwise the text is stored without surrounding
        // whitespace.
        cmd.Parameters.AddWithValue("@adressen", string.IsNullOrWhiteSpace(z.ErlaubteAdressen)
            ? (object)DBNull.Value : z.ErlaubteAdressen.Trim());
        cmd.Parameters.AddWithValue("@ek", z.Einkaufspreise);
    }

    // ----------------------------------------------------------------------------------------------------------------------
    // Einlesen
    // ----------------------------------------------------------------------------------------------------------------------

    private static async Task<IReadOnlyList<SchnittstelleZugang>> ZugaengeLesenAsync(SqlConnection con, int? firmaId,
        string sql, CancellationToken ct)
    {
        // Only adds @firma when a firm id is given; the SQL text must then contain that parameter,
        // and without one it must not.
        using var cmd = Befehl(con, null, sql);
        if (firmaId is { } f) cmd.Parameters.AddWithValue("@firma", (long)f);
        var liste = new List<SchnittstelleZugang>();
        using var r = await cmd.ExecuteReaderAsync(ct);
        // Positions follow ZugangSpalten; the firm id is read as a 64-bit value and narrowed to
        // int, hash and key ending are trimmed, and nullable dates stay null.
        while (await r.ReadAsync(ct))
            liste.Add(new SchnittstelleZugang(r.GetInt64(0), (int)r.GetInt64(1), r.GetString(2), r.GetString(3).Trim(),
                r.GetString(4).Trim(), r.GetBoolean(5), r.IsDBNull(6) ? null : Utc(r.GetDateTime(6)), TextOderNull(r, 7),
                r.GetGuid(8), r.GetBoolean(9), r.GetGuid(10), Utc(r.GetDateTime(11)),
                r.IsDBNull(12) ? null : Utc(r.GetDateTime(12))));
        return liste;
    }

    private static async Task<IReadOnlyList<SchnittstelleDatenbank>> DatenbankenLesenAsync(SqlConnection con, string sql,
        int? firmaId, CancellationToken ct)
    {
        using var cmd = Befehl(con, null, sql);
        if (firmaId is { } f) cmd.Parameters.AddWithValue("@firma", (long)f);
        var liste = new List<SchnittstelleDatenbank>();
        using var r = await cmd.ExecuteReaderAsync(ct);
        // Positions follow DatenbankSpalten; angelegt_am is read as non-null and marked as UTC.
        while (await r.ReadAsync(ct))
            liste.Add(new SchnittstelleDatenbank(r.GetInt64(0), (int)r.GetInt64(1), r.GetString(2), r.GetString(3),
                r.GetBoolean(4), r.GetBoolean(5), Utc(r.GetDateTime(6))));
        return liste;
    }

    private static async Task<IReadOnlyList<SchnittstelleFreigabe>> FreigabenLesenAsync(SqlConnection con, string sql,
        int? firmaId, CancellationToken ct)
    {
        // Shares the row mapping with FreigabenAsync through FreigabenAusBefehlAsync.
        using var cmd = Befehl(con, null, sql);
        if (firmaId is { } f) cmd.Parameters.AddWithValue("@firma", (long)f);
        return await FreigabenAusBefehlAsync(cmd, ct);
    }

    private static async Task<IReadOnlyList<SchnittstelleFreigabe>> FreigabenAusBefehlAsync(SqlCommand cmd, CancellationToken ct)
    {
        var liste = new List<SchnittstelleFreigabe>();
        using var r = await cmd.ExecuteReaderAsync(ct);
        // The kind text goes through ArtAus, and each NULL or unparsable column list becomes an
        // empty list through Liste.
        while (await r.ReadAsync(ct))
            liste.Add(new SchnittstelleFreigabe(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3),
                ArtAus(r.GetString(4)), Liste(TextOderNull(r, 5)), Liste(TextOderNull(r, 6)), Liste(TextOderNull(r, 7)),
                Liste(TextOderNull(r, 8))));
        return liste;
    }

    private static async Task<long> StandLesenAsync(SqlConnection con, SqlTransaction? tx, CancellationToken ct)
    {
        // A missing status row, or a value that is not a long, gives 0.
        using var cmd = Befehl(con, tx, "SELECT stand FROM dbo.schnittstelle_stand WHERE id = 1;");
        return await cmd.ExecuteScalarAsync(ct) is long l ? l : 0;
    }

    private static async Task<long> StandErhoehenAsync(SqlConnection con, SqlTransaction tx, CancellationToken ct)
    {
        // Creates the status row with 0 if it is missing, then increments; on an empty table the
        // first call returns 1. The lock keeps concurrent first calls from both inserting.
        using var cmd = Befehl(con, tx, @"
IF NOT EXISTS (SELECT 1 FROM dbo.schnittstelle_stand WITH (UPDLOCK, HOLDLOCK) WHERE id = 1)
    INSERT INTO dbo.schnittstelle_stand (id, stand) VALUES (1, 0);
UPDATE dbo.schnittstelle_stand SET stand = stand + 1 OUTPUT INSERTED.stand WHERE id = 1;");
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// Any kind other than Tabelle maps to "bereich".
    /// </summary>
    private static string ArtText(SchnittstelleFreigabeArt art)
        => art == SchnittstelleFreigabeArt.Tabelle ? "tabelle" : "bereich";

    /// <summary>
    /// Ignores case and surrounding whitespace; null or any other text yields Bereich.
    /// </summary>
    private static SchnittstelleFreigabeArt ArtAus(string? text)
        => string.Equals(text?.Trim(), "tabelle", StringComparison.OrdinalIgnoreCase)
            ? SchnittstelleFreigabeArt.Tabelle : SchnittstelleFreigabeArt.Bereich;

    /// <summary>
    /// A null list is written as the empty JSON array "[]".
    /// </summary>
    private static string Json(IReadOnlyList<string> liste)
        => JsonSerializer.Serialize(liste ?? Array.Empty<string>());

    /// <summary>
    /// Blank input and invalid JSON both give an empty list; blank entries are dropped, so ["a","
    /// ",""] gives only "a".
    /// </summary>
    private static IReadOnlyList<string> Liste(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
        try
        {
            return JsonSerializer.Deserialize<string[]>(json)?.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray()
                ?? Array.Empty<string>();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Used for every nullable text column, turning NULL into null instead of letting GetString
    /// throw.
    /// </summary>
    private static string? TextOderNull(SqlDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// Datumsspalten sind <c>datetime2</c> ohne Zone — gelesen kommen sie als „unspecified", sind
    /// aber UTC; ohne diese Umdeutung vergleicht jeder aufrufende Rechner mit seiner Ortszeit.
    /// </summary>
    private static DateTime Utc(DateTime d) => d.Kind == DateTimeKind.Utc ? d : DateTime.SpecifyKind(d, DateTimeKind.Utc);

    /// <summary>
    /// The caller owns the command and disposes it; passing a transaction is needed whenever the
    /// connection has one open.
    /// </summary>
    private static SqlCommand Befehl(SqlConnection con, SqlTransaction? tx, string sql)
    {
        var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        return cmd;
    }

    /// <summary>
    /// Opens a new connection for each call and disposes it when the work finishes or fails.
    /// </summary>
    private async Task<T> MitVerbindungAsync<T>(Func<SqlConnection, Task<T>> arbeit, CancellationToken ct)
    {
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            return await arbeit(con);
        }
        catch (SqlException x) when (x.Number is TabelleFehlt)
        {
            throw new SchnittstelleNichtVerfuegbarException();
        }
    }

    /// <summary>
    /// Runs the work in one transaction on a fresh connection and commits only if the work returns
    /// without an exception.
    /// </summary>
    private async Task<T> InTransaktionAsync<T>(Func<SqlConnection, SqlTransaction, Task<T>> arbeit, CancellationToken ct)
    {
        try
        {
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync(ct);
            try
            {
                var ergebnis = await arbeit(con, tx);
                await tx.CommitAsync(ct);
                return ergebnis;
            }
            catch
            {
                // Rolls back with no cancellation token, so a cancelled operation still undoes its
                // changes.
                try { await tx.RollbackAsync(CancellationToken.None); }
                catch (InvalidOperationException) { /* die Transaktion ist bereits beendet */ }
                throw;
            }
        }
        catch (SqlException x) when (x.Number is TabelleFehlt)
        {
            throw new SchnittstelleNichtVerfuegbarException();
        }
    }

}
