/*
 * Reads and appends audit entries in the audit table, always restricted to the firm returned by
 * the firm provider at the moment of each call. Both read methods clamp the row limit with
 * Begrenze, build a parameterized SELECT ordered newest first, and hand the command to LiesAsync,
 * which maps columns by position. AddAsync runs the immutability guard, overwrites the firm, fills
 * in a missing user from the user provider, inserts the row and writes the generated id back onto
 * the same object it returns. Each call opens and disposes its own connection from the factory.
 */
using Microsoft.Data.SqlClient;

using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Realisierung von <see cref="IOssAuditRepository"/> gegen <c>dbo.[oss_audit_log]</c>.
///
/// Bewusst KEIN <c>UpdateAsync</c>/<c>DeleteAsync</c> — die Tabelle ist insert-only.
/// </summary>
public sealed class SqlOssAuditRepository : IOssAuditRepository
{
    private const string Tbl = "oss_audit_log";
    /// <summary>
    /// The column order here fixes the ordinals LiesAsync reads (0 = id … 12 = quelle), so adding
    /// or reordering a column means changing both places together.
    /// </summary>
    private const string Spalten =
        "id, firma_id, zeitpunkt, benutzer, aktion, entitaets_typ, entitaets_id, feld, " +
        "alt_wert, neu_wert, begruendung, regel_version, quelle";

    /// <summary>
    /// The three delegates are invoked on every call rather than once in the constructor, so a firm
    /// or user switched after construction applies to the next query.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;

    public SqlOssAuditRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <summary>
    /// Both bounds are inclusive, and id DESC breaks ties between entries with the same timestamp
    /// so paging stays stable; a limit of 0 becomes 1 and 10000 becomes 5000.
    /// </summary>
    public async Task<IReadOnlyList<OssAuditEintrag>> GetAsync(DateTime vonUtc, DateTime bisUtc, int maxAnzahl = 500)
    {
        int grenze = Begrenze(maxAnzahl);
        using var con = _connectionFactory();
        await con.OpenAsync();

        using var cmd = con.CreateCommand();
        cmd.CommandText =
            $"SELECT TOP (@top) {Spalten}\r\n" +
            $"FROM dbo.[{Tbl}]\r\n" +
            "WHERE firma_id = @firma_id AND zeitpunkt >= @von AND zeitpunkt <= @bis\r\n" +
            "ORDER BY zeitpunkt DESC, id DESC;";
        // TOP takes a parameter here, so the clamped limit never becomes part of the SQL text.
        cmd.Parameters.AddWithValue("@top", grenze);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider.Invoke());
        // The explicit DateTime2 type keeps full precision; AddWithValue would infer the older
        // DateTime type for a DateTime value.
        cmd.Parameters.Add("@von", System.Data.SqlDbType.DateTime2).Value = vonUtc;
        cmd.Parameters.Add("@bis", System.Data.SqlDbType.DateTime2).Value = bisUtc;

        return await LiesAsync(cmd);
    }

    public async Task<IReadOnlyList<OssAuditEintrag>> GetFuerEntitaetAsync(string entitaetsTyp,
        string entitaetsId, int maxAnzahl = 200)
    {
        int grenze = Begrenze(maxAnzahl);
        using var con = _connectionFactory();
        await con.OpenAsync();

        using var cmd = con.CreateCommand();
        cmd.CommandText =
            $"SELECT TOP (@top) {Spalten}\r\n" +
            $"FROM dbo.[{Tbl}]\r\n" +
            "WHERE firma_id = @firma_id\r\n" +
            "  AND entitaets_typ = @typ\r\n" +
            "  AND (@id IS NULL OR entitaets_id = @id)\r\n" +
            "ORDER BY zeitpunkt DESC, id DESC;";
        cmd.Parameters.AddWithValue("@top", grenze);
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider.Invoke());
        cmd.Parameters.AddWithValue("@typ", entitaetsTyp ?? string.Empty);
        cmd.Parameters.AddWithValue("@id", (object?)entitaetsId ?? DBNull.Value);

        return await LiesAsync(cmd);
    }

    /// <summary>
    /// Mutates the passed entry (FirmaId, possibly Benutzer, Id) and returns that same instance;
    /// Zeitpunkt is written exactly as the caller set it.
    /// </summary>
    public async Task<OssAuditEintrag> AddAsync(OssAuditEintrag eintrag)
    {
        if (eintrag is null) throw new ArgumentNullException(nameof(eintrag));

        // Vor dem Schreiben sicherstellen, dass der Eintrag nur eingefuegt wird.
        OssAuditImmutabilityGuard.EnsureInsertOnly(eintrag);

        // Firma IMMER aus dem Repo-Kontext — nie dem Aufrufer ueberlassen (Mandantentrennung).
        eintrag.FirmaId = _firmaIdProvider.Invoke();
        // Benutzer aus dem Sitzungskontext nachziehen, falls der Aufrufer keinen angegeben hat.
        if (string.IsNullOrWhiteSpace(eintrag.Benutzer))
            eintrag.Benutzer = _userIdProvider.Invoke()?.ToString();

        using var con = _connectionFactory();
        await con.OpenAsync();

        using var cmd = con.CreateCommand();
        cmd.CommandText =
            $"INSERT INTO dbo.[{Tbl}]\r\n" +
            "(firma_id, zeitpunkt, benutzer, aktion, entitaets_typ, entitaets_id,\r\n" +
            " feld, alt_wert, neu_wert, begruendung, regel_version, quelle)\r\n" +
            "OUTPUT INSERTED.id\r\n" +
            "VALUES (@firma_id, @zeitpunkt, @benutzer, @aktion, @typ, @entid,\r\n" +
            "        @feld, @alt, @neu, @grund, @regel, @quelle);";

        cmd.Parameters.AddWithValue("@firma_id", eintrag.FirmaId);
        cmd.Parameters.Add("@zeitpunkt", System.Data.SqlDbType.DateTime2).Value = eintrag.Zeitpunkt;
        cmd.Parameters.AddWithValue("@benutzer", (object?)eintrag.Benutzer ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@aktion", eintrag.Aktion ?? string.Empty);
        cmd.Parameters.AddWithValue("@typ", eintrag.EntitaetsTyp ?? string.Empty);
        cmd.Parameters.AddWithValue("@entid", (object?)eintrag.EntitaetsId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@feld", (object?)eintrag.Feld ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@alt", (object?)eintrag.AltWert ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@neu", (object?)eintrag.NeuWert ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@grund", (object?)eintrag.Begruendung ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@regel", (object?)eintrag.RegelVersion ?? DBNull.Value);
        // A blank source is stored as "UI", the same default LiesAsync applies when reading a NULL
        // quelle.
        cmd.Parameters.AddWithValue("@quelle", string.IsNullOrWhiteSpace(eintrag.Quelle) ? "UI" : eintrag.Quelle);

        // The scalar is the id from OUTPUT INSERTED.id; if nothing comes back, Id keeps whatever
        // value it had before.
        var ergebnis = await cmd.ExecuteScalarAsync();
        if (ergebnis is not null && ergebnis is not DBNull)
            eintrag.Id = Convert.ToInt64(ergebnis);
        return eintrag;
    }

    // ---------------------------------------------------------------
    // Helfer
    // ---------------------------------------------------------------

    /// <summary>Begrenzt die Anzahl auf einen sinnvollen Bereich (Schutz vor versehentlich riesigen Abfragen).</summary>
    private static int Begrenze(int gewuenscht)
        => gewuenscht < 1 ? 1 : (gewuenscht > 5000 ? 5000 : gewuenscht);

    /// <summary>
    /// GetInt64 and GetInt32 expect bigint and int columns and throw if the stored types differ;
    /// the reader is disposed before the list is returned.
    /// </summary>
    private static async Task<IReadOnlyList<OssAuditEintrag>> LiesAsync(SqlCommand cmd)
    {
        var liste = new List<OssAuditEintrag>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            liste.Add(new OssAuditEintrag
            {
                Id = r.GetInt64(0),
                FirmaId = r.GetInt32(1),
                // Als Utc interpretieren, falls der Treiber es als Unspecified liefert.
                Zeitpunkt = DateTime.SpecifyKind(r.GetDateTime(2), DateTimeKind.Utc),
                Benutzer = r.IsDBNull(3) ? null : r.GetString(3),
                Aktion = r.IsDBNull(4) ? string.Empty : r.GetString(4),
                EntitaetsTyp = r.IsDBNull(5) ? string.Empty : r.GetString(5),
                EntitaetsId = r.IsDBNull(6) ? null : r.GetString(6),
                Feld = r.IsDBNull(7) ? null : r.GetString(7),
                AltWert = r.IsDBNull(8) ? null : r.GetString(8),
                NeuWert = r.IsDBNull(9) ? null : r.GetString(9),
                Begruendung = r.IsDBNull(10) ? null : r.GetString(10),
                RegelVersion = r.IsDBNull(11) ? null : r.GetString(11),
                Quelle = r.IsDBNull(12) ? "UI" : r.GetString(12),
            });
        }
        return liste;
    }
}
