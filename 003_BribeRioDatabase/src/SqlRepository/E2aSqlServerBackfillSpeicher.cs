/*
 * Persists a backfill of document positions in SQL Server through raw ADO.NET. It keeps a seed
 * anchor per company, run rows in E2aBackfillRun, a backup of each document's old position JSON,
 * and one protocol row per document and run. Each method opens and disposes its own connection, so
 * the only shared state is the two fields set in the constructor. The queries tie the methods
 * together: a document counts as open until ProtokolliereBelegAsync writes its item row for the
 * run. Position writes only succeed when the document's RowVer still matches the marker read
 * earlier.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Services;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Persistenzadapter E2a: roher ADO.NET-Zugriff direkt auf den SQL-Server.
/// Der Verbindungsstring wird von außen übergeben und hier nur als
/// Verbindungsparameter genutzt.
/// </summary>
public sealed class E2aSqlServerBackfillSpeicher : IE2aBackfillSpeicher
{
    /// <summary>
    /// Connection string only; every method builds a fresh SqlConnection from it and disposes it
    /// before returning, so no connection outlives a call.
    /// </summary>
    private readonly string _verbindung;
    /// <summary>
    /// Already bracketed column name that is pasted into the SQL text, because identifiers cannot
    /// be passed as parameters; the constructor only sets it after the whitelist check.
    /// </summary>
    private readonly string _positionsspalte;

    /// <summary>
    /// Throws ArgumentException for a null, empty or whitespace connection string, or for a column
    /// not in ZulaessigePositionsspalten. The match ignores letter case, so a name differing from a
    /// listed one only in case is accepted and kept as passed.
    /// </summary>
    public E2aSqlServerBackfillSpeicher(string verbindungsstring, string positionsspalte)
    {
        if (string.IsNullOrWhiteSpace(verbindungsstring))
        {
            throw new ArgumentException(
                "Ohne Verbindungsstring geht nichts.", nameof(verbindungsstring));
        }

        // Nur die von E2aSchemaPreflight bestätigte Spalte wird eingesetzt.
        if (!E2aSchemaPreflight.ZulaessigePositionsspalten.Contains(
                positionsspalte, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Unzulässige Positionsspalte \"" + positionsspalte + "\".",
                nameof(positionsspalte));
        }

        _verbindung = verbindungsstring;
        // Brackets the accepted name, e.g. "PositionenJson" becomes "[PositionenJson]".
        _positionsspalte = "[" + positionsspalte + "]";
    }

    /// <summary>
    /// Both statements run as one batch. The UPDATE only fills the seed while it is NULL, so the
    /// first call stores a new Guid and later calls return the stored one. The Guid generated on
    /// those later calls is discarded.
    /// </summary>
    public async Task<Guid> HoleOderErzeugeSeedAnkerAsync(int firmaId, CancellationToken abbruch)
    {
        using var verbindung = new SqlConnection(_verbindung);
        await verbindung.OpenAsync(abbruch).ConfigureAwait(false);

        const string sql =
            "UPDATE dbo.[Firmen] SET [PositionsIdentitaetSeed] = @neu " +
            "WHERE [id] = @firmaId AND [PositionsIdentitaetSeed] IS NULL;" +
            "SELECT [PositionsIdentitaetSeed] FROM dbo.[Firmen] WHERE [id] = @firmaId;";

        using var befehl = new SqlCommand(sql, verbindung);
        befehl.Parameters.Add("@neu", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
        befehl.Parameters.Add("@firmaId", SqlDbType.Int).Value = firmaId;

        var wert = await befehl.ExecuteScalarAsync(abbruch).ConfigureAwait(false);
        // Guid.Empty results when no company row has this id, because the SELECT then returns no
        // row.
        return wert is null or DBNull ? Guid.Empty : (Guid)wert;
    }

    /// <summary>
    /// Returns the run with the highest Id for the company, or null if none exists. Only
    /// NamespaceId and LetzterFehler are checked for NULL; the other columns are read directly, and
    /// the ordinals below must follow the SELECT list order.
    /// </summary>
    public async Task<E2aLaufZeile?> LiesLetztenLaufAsync(int firmaId, CancellationToken abbruch)
    {
        using var verbindung = new SqlConnection(_verbindung);
        await verbindung.OpenAsync(abbruch).ConfigureAwait(false);

        const string sql = "SELECT TOP 1 [Id], [FirmaId], [SeedVersion], [NamespaceId], [SeedAnker], " +
            "[Status], [DokumenteGesamt], [DokumenteErfolgreich], [DokumenteUebersprungen], " +
            "[PositionenErgaenzt], [LetzterFehler] " +
            "FROM dbo.[E2aBackfillRun] WHERE [FirmaId] = @firmaId ORDER BY [Id] DESC;";

        using var befehl = new SqlCommand(sql, verbindung);
        befehl.Parameters.Add("@firmaId", SqlDbType.Int).Value = firmaId;

        using var reader = await befehl.ExecuteReaderAsync(abbruch).ConfigureAwait(false);
        if (!await reader.ReadAsync(abbruch).ConfigureAwait(false))
        {
            return null;
        }

        return new E2aLaufZeile
        {
            RunId = reader.GetInt32(0),
            FirmaId = reader.GetInt32(1),
            SeedVersion = reader.GetInt32(2),
            NamespaceId = reader.IsDBNull(3) ? null : reader.GetString(3),
            SeedAnker = reader.GetGuid(4),
            Status = reader.GetString(5),
            DokumenteGesamt = reader.GetInt32(6),
            DokumenteErfolgreich = reader.GetInt32(7),
            DokumenteUebersprungen = reader.GetInt32(8),
            PositionenErgaenzt = reader.GetInt32(9),
            LetzterFehler = reader.IsDBNull(10) ? null : reader.GetString(10)
        };
    }

    /// <summary>
    /// Inserts a run row with BackfillVersion fixed at 1 and Status defaulting to "Offen". OUTPUT
    /// inserted.[Id] returns the new identity, which is written into the passed object; that same
    /// object is returned.
    /// </summary>
    public async Task<E2aLaufZeile> StarteLaufAsync(E2aLaufZeile lauf, CancellationToken abbruch)
    {
        using var verbindung = new SqlConnection(_verbindung);
        await verbindung.OpenAsync(abbruch).ConfigureAwait(false);

        const string sql =
            "INSERT INTO dbo.[E2aBackfillRun] " +
            "  ([FirmaId], [BackfillVersion], [SeedVersion], [NamespaceId], [SeedAnker], [Status]) " +
            "OUTPUT inserted.[Id] " +
            "VALUES (@firmaId, @backfill, @seedVersion, @namespaceId, @anker, @status);";

        using var befehl = new SqlCommand(sql, verbindung);
        befehl.Parameters.Add("@firmaId", SqlDbType.Int).Value = lauf.FirmaId;
        befehl.Parameters.Add("@backfill", SqlDbType.Int).Value = 1;
        befehl.Parameters.Add("@seedVersion", SqlDbType.Int).Value = lauf.SeedVersion;
        befehl.Parameters.Add("@namespaceId", SqlDbType.NVarChar, 64)
            .Value = (object?)lauf.NamespaceId ?? DBNull.Value;
        befehl.Parameters.Add("@anker", SqlDbType.UniqueIdentifier).Value = lauf.SeedAnker;
        befehl.Parameters.Add("@status", SqlDbType.NVarChar, 40).Value = lauf.Status ?? "Offen";

        lauf.RunId = (int)(await befehl.ExecuteScalarAsync(abbruch).ConfigureAwait(false))!;
        return lauf;
    }

    /// <summary>
    /// Overwrites status, counters and error of the run with this RunId; if no row matches, nothing
    /// changes. AbgeschlossenAm gets the current UTC time only when the status is exactly
    /// 'Abgeschlossen'. Any other status clears it back to NULL.
    /// </summary>
    public async Task AktualisiereLaufAsync(E2aLaufZeile lauf, CancellationToken abbruch)
    {
        using var verbindung = new SqlConnection(_verbindung);
        await verbindung.OpenAsync(abbruch).ConfigureAwait(false);

        const string sql =
            "UPDATE dbo.[E2aBackfillRun] SET " +
            "  [Status] = @status, " +
            "  [AbgeschlossenAm] = CASE WHEN @status = N'Abgeschlossen' THEN SYSUTCDATETIME() ELSE NULL END, " +
            "  [DokumenteGesamt] = @gesamt, [DokumenteErfolgreich] = @ok, " +
            "  [DokumenteUebersprungen] = @skip, [PositionenErgaenzt] = @pos, " +
            "  [LetzterFehler] = @fehler " +
            "WHERE [Id] = @id;";

        using var befehl = new SqlCommand(sql, verbindung);
        befehl.Parameters.Add("@status", SqlDbType.NVarChar, 40).Value = lauf.Status ?? "Offen";
        befehl.Parameters.Add("@gesamt", SqlDbType.Int).Value = lauf.DokumenteGesamt;
        befehl.Parameters.Add("@ok", SqlDbType.Int).Value = lauf.DokumenteErfolgreich;
        befehl.Parameters.Add("@skip", SqlDbType.Int).Value = lauf.DokumenteUebersprungen;
        befehl.Parameters.Add("@pos", SqlDbType.Int).Value = lauf.PositionenErgaenzt;
        befehl.Parameters.Add("@fehler", SqlDbType.NVarChar).Value = (object?)lauf.LetzterFehler ?? DBNull.Value;
        befehl.Parameters.Add("@id", SqlDbType.Int).Value = lauf.RunId;

        await befehl.ExecuteNonQueryAsync(abbruch).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the company's documents in ascending ID order whose position column is neither NULL
    /// nor blank after trimming. Documents that already have an E2aBackfillItem row for this run
    /// are excluded, so calling it again after an interruption yields only unprotocolled documents.
    /// Returns an empty list when none qualify.
    /// </summary>
    public async Task<IReadOnlyList<int>> LiesOffeneDokumentIdsAsync(
        int firmaId, int runId, CancellationToken abbruch)
    {
        var ids = new List<int>();
        using var verbindung = new SqlConnection(_verbindung);
        await verbindung.OpenAsync(abbruch).ConfigureAwait(false);

        // Belege der Firma mit gefüllter Positionsspalte, die in diesem Lauf
        // noch nicht protokolliert wurden.
        string sql =
            "SELECT d.[ID] FROM dbo.[Dokumente] d " +
            "WHERE d.[firma_id] = @firmaId " +
            "  AND d." + _positionsspalte + " IS NOT NULL " +
            "  AND LTRIM(RTRIM(d." + _positionsspalte + ")) <> '' " +
            "  AND NOT EXISTS (SELECT 1 FROM dbo.[E2aBackfillItem] i " +
            "                  WHERE i.[RunId] = @runId AND i.[DokumentId] = d.[ID]) " +
            "ORDER BY d.[ID];";

        using var befehl = new SqlCommand(sql, verbindung);
        befehl.Parameters.Add("@firmaId", SqlDbType.Int).Value = firmaId;
        befehl.Parameters.Add("@runId", SqlDbType.Int).Value = runId;

        using var reader = await befehl.ExecuteReaderAsync(abbruch).ConfigureAwait(false);
        while (await reader.ReadAsync(abbruch).ConfigureAwait(false))
        {
            ids.Add(reader.GetInt32(0));
        }
        return ids;
    }

    /// <summary>
    /// Returns null when no document has this ID. A null result from E2aPositionsJson.Lies is
    /// recorded as unreadable, with an empty position list, while the raw JSON is still returned
    /// for backup.
    /// </summary>
    public async Task<E2aRohbeleg?> LiesBelegAsync(int dokumentId, CancellationToken abbruch)
    {
        using var verbindung = new SqlConnection(_verbindung);
        await verbindung.OpenAsync(abbruch).ConfigureAwait(false);

        // Die Positionsspalte wurde im Konstruktor gegen
        // ZulaessigePositionsspalten geprüft.
        string sql =
            "SELECT d.[ID], d.[firma_id], d.[DokumentTyp], d.[Nr], d.[Datum], " +
            "       d.[DokumentStatus], d." + _positionsspalte + ", d.[RowVer] " +
            "FROM dbo.[Dokumente] d WHERE d.[ID] = @id;";

        using var befehl = new SqlCommand(sql, verbindung);
        befehl.Parameters.Add("@id", SqlDbType.Int).Value = dokumentId;

        using var reader = await befehl.ExecuteReaderAsync(abbruch).ConfigureAwait(false);
        if (!await reader.ReadAsync(abbruch).ConfigureAwait(false))
        {
            return null;
        }

        string? status = reader.IsDBNull(5) ? null : reader.GetString(5);
        string? json = reader.IsDBNull(6) ? null : reader.GetString(6);

        var positionen = E2aPositionsJson.Lies(json);

        return new E2aRohbeleg
        {
            DokumentId = reader.GetInt32(0),
            FirmaId = reader.GetInt32(1),
            DokumenttypCode = reader.IsDBNull(2) ? null : reader.GetString(2),
            Belegnummer = reader.IsDBNull(3) ? null : reader.GetInt32(3).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Belegdatum = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
            IstEntwurf = string.Equals(status, "Entwurf", StringComparison.Ordinal),
            PositionenJsonRoh = json,
            Positionen = positionen ?? Array.Empty<DokumentPositionSnapshot>(),
            PositionenUnlesbar = positionen == null,
            Nebenlaeufigkeitsmarke = reader.IsDBNull(7) ? null : E2aPositionsJson.AlsMarke((byte[])reader.GetValue(7))
        };
    }

    /// <summary>
    /// Stores the pre-write JSON and RowVer marker for one document in one run. The IF NOT EXISTS
    /// guard means a repeated call for the same run and document keeps the first stored version
    /// instead of overwriting it.
    /// </summary>
    public async Task SichereAsync(
        int runId, int dokumentId, string? positionenJsonVorher, string? rowVerVorher,
        CancellationToken abbruch)
    {
        using var verbindung = new SqlConnection(_verbindung);
        await verbindung.OpenAsync(abbruch).ConfigureAwait(false);

        // Existiert die Zeile schon, bleibt die ERSTE Fassung erhalten.
        const string sql =
            "IF NOT EXISTS (SELECT 1 FROM dbo.[E2aPositionsSicherung] " +
            "               WHERE [RunId] = @runId AND [DokumentId] = @dokumentId) " +
            "INSERT INTO dbo.[E2aPositionsSicherung] " +
            "  ([RunId], [DokumentId], [PositionenJsonVorher], [RowVerVorher]) " +
            "VALUES (@runId, @dokumentId, @json, @rowVer);";

        using var befehl = new SqlCommand(sql, verbindung);
        befehl.Parameters.Add("@runId", SqlDbType.Int).Value = runId;
        befehl.Parameters.Add("@dokumentId", SqlDbType.Int).Value = dokumentId;
        befehl.Parameters.Add("@json", SqlDbType.NVarChar).Value = (object?)positionenJsonVorher ?? DBNull.Value;
        // RowVer is stored as text here, in the marker form the caller passes in, limited to 32
        // characters by the parameter size.
        befehl.Parameters.Add("@rowVer", SqlDbType.NVarChar, 32).Value = (object?)rowVerVorher ?? DBNull.Value;

        await befehl.ExecuteNonQueryAsync(abbruch).ConfigureAwait(false);
    }

    /// <summary>
    /// Serializes NeuePositionen with default JsonSerializer options. This replaces the whole
    /// column content rather than merging into it.
    /// </summary>
    public async Task<E2aSchreibErgebnis> SchreibePositionenAsync(
        E2aSchreibauftrag auftrag, CancellationToken abbruch)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(auftrag.NeuePositionen);

        using var verbindung = new SqlConnection(_verbindung);
        await verbindung.OpenAsync(abbruch).ConfigureAwait(false);

        // WHERE RowVer = geprüfte Marke (Nebenläufigkeit) + OUTPUT der neuen
        // Marke. Keine zurückgegebene Marke = Nebenläufigkeitskonflikt.
        string sql =
            "UPDATE dbo.[Dokumente] SET " + _positionsspalte + " = @json " +
            "OUTPUT inserted.[RowVer] " +
            "WHERE [ID] = @id AND [RowVer] = @erwartet;";

        using var befehl = new SqlCommand(sql, verbindung);
        befehl.Parameters.Add("@json", SqlDbType.NVarChar).Value = json;
        befehl.Parameters.Add("@id", SqlDbType.Int).Value = auftrag.DokumentId;
        befehl.Parameters.Add("@erwartet", SqlDbType.VarBinary, 8)
            .Value = (object?)E2aPositionsJson.AusMarke(auftrag.ErwarteteMarke) ?? DBNull.Value;

        var ergebnis = await befehl.ExecuteScalarAsync(abbruch).ConfigureAwait(false);
        if (ergebnis is null or DBNull)
        {
            return new E2aSchreibErgebnis { Nebenlaeufigkeitskonflikt = true };
        }
        // The new RowVer is returned in marker form so the caller can record it or use it for a
        // further guarded write.
        var neueMarke = E2aPositionsJson.AlsMarke((byte[])ergebnis);
        return new E2aSchreibErgebnis { Erfolgreich = true, NeueMarke = neueMarke };
    }

    /// <summary>
    /// Returns null both when the document does not exist and when its position column is NULL;
    /// otherwise it returns whatever E2aPositionsJson.Lies makes of the stored text.
    /// </summary>
    public async Task<IReadOnlyList<DokumentPositionSnapshot>?> LiesPositionenAsync(
        int dokumentId, CancellationToken abbruch)
    {
        using var verbindung = new SqlConnection(_verbindung);
        await verbindung.OpenAsync(abbruch).ConfigureAwait(false);

        string sql =
            "SELECT d." + _positionsspalte + " FROM dbo.[Dokumente] d WHERE d.[ID] = @id;";
        using var befehl = new SqlCommand(sql, verbindung);
        befehl.Parameters.Add("@id", SqlDbType.Int).Value = dokumentId;

        var json = await befehl.ExecuteScalarAsync(abbruch).ConfigureAwait(false);
        return json is null or DBNull ? null : E2aPositionsJson.Lies((string)json);
    }

    /// <summary>
    /// Writes the outcome row for one document in one run; the IF NOT EXISTS guard keeps the first
    /// outcome if it is called twice. Once this row exists, LiesOffeneDokumentIdsAsync no longer
    /// returns the document for that run.
    /// </summary>
    public async Task ProtokolliereBelegAsync(E2aBelegProtokoll e, CancellationToken abbruch)
    {
        using var verbindung = new SqlConnection(_verbindung);
        await verbindung.OpenAsync(abbruch).ConfigureAwait(false);

        const string sql =
            "IF NOT EXISTS (SELECT 1 FROM dbo.[E2aBackfillItem] " +
            "               WHERE [RunId] = @runId AND [DokumentId] = @dokumentId) " +
            "INSERT INTO dbo.[E2aBackfillItem] " +
            "  ([RunId], [DokumentId], [AlterFingerprint], [NeuerFingerprint], " +
            "   [AlterRowVer], [NeuerRowVer], [AnzahlErgaenzterPositionen], " +
            "   [Status], [Sperrgrund], [Fehler]) " +
            "VALUES (@runId, @dokumentId, @altFp, @neuFp, @altRv, @neuRv, @anzahl, " +
            "        @status, @sperrgrund, @fehler);";

        using var befehl = new SqlCommand(sql, verbindung);
        befehl.Parameters.Add("@runId", SqlDbType.Int).Value = e.RunId;
        befehl.Parameters.Add("@dokumentId", SqlDbType.Int).Value = e.DokumentId;
        befehl.Parameters.Add("@altFp", SqlDbType.NVarChar, 64).Value = (object?)e.AlterFingerprint ?? DBNull.Value;
        befehl.Parameters.Add("@neuFp", SqlDbType.NVarChar, 64).Value = (object?)e.NeuerFingerprint ?? DBNull.Value;
        befehl.Parameters.Add("@altRv", SqlDbType.NVarChar, 32).Value = (object?)e.AlterRowVer ?? DBNull.Value;
        befehl.Parameters.Add("@neuRv", SqlDbType.NVarChar, 32).Value = (object?)e.NeuerRowVer ?? DBNull.Value;
        befehl.Parameters.Add("@anzahl", SqlDbType.Int).Value = e.AnzahlErgaenzterPositionen;
        // A null status is stored as "Unbekannt".
        befehl.Parameters.Add("@status", SqlDbType.NVarChar, 40).Value = e.Status ?? "Unbekannt";
        befehl.Parameters.Add("@sperrgrund", SqlDbType.NVarChar, 400)
            .Value = (object?)Kuerze(e.Sperrgrund, 400) ?? DBNull.Value;
        befehl.Parameters.Add("@fehler", SqlDbType.NVarChar).Value = (object?)e.Fehler ?? DBNull.Value;

        await befehl.ExecuteNonQueryAsync(abbruch).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null and strings of at most max characters unchanged. A longer string is cut to its
    /// first max characters, e.g. 450 characters with max 400 keeps characters 0 to 399.
    /// </summary>
    private static string? Kuerze(string? wert, int max)
        => wert is not null && wert.Length > max ? wert[..max] : wert;
}
