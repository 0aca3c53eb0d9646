/*
 * Stores and reads order reservations in SQL Server for the caller's firm. The three write
 * operations build a JSON request with AuftragsReservierungFormat and stamp it with firm and user
 * in MitKontext. RufeAsync then passes that request as the single @auftrag parameter to a stored
 * procedure and returns the text it produces. A null return means the schema objects are missing
 * and becomes the OhneMigration result. The read methods go through LiesAsync, which adds
 * @firma_id to every query and maps each row with SqlModelMapper. Both helpers open a fresh
 * connection per call and turn missing-object errors into empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels.Lager.Reservierung;

namespace BribeRio.Database.SqlRepository;

/// <inheritdoc cref="ILagerReservierungRepository" />
public sealed class SqlLagerReservierungRepository : ILagerReservierungRepository
{
    /// <summary>Fehlernummer: Objekt nicht vorhanden → Migration nicht eingespielt (Altstand).</summary>
    private const int FehlerObjektFehlt = 208;

    /// <summary>Fehlernummer: gespeicherte Prozedur nicht vorhanden → Migration nicht eingespielt.</summary>
    private const int FehlerProzedurFehlt = 2812;

    /// <summary>
    /// Upper bound on product ids per IN list in GetZuteilungenAsync, which keeps each command well
    /// below SQL Server's limit on parameters per request.
    /// </summary>
    private const int ParameterJeBlock = 500;

    /// <summary>
    /// Invoked once per database call, so each call owns and disposes its own connection.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Invoked on every call rather than once at construction, so each request uses the firm
    /// current at that moment.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;

    /// <summary>
    /// Erstellt ein Repository. Firma und Benutzer des Aufrufers werden in den JSON-Auftrag der
    /// Prozeduren ergaenzt.
    /// </summary>
    /// <param name="connectionFactory">Liefert eine neue, noch nicht geoeffnete Verbindung.</param>
    /// <param name="firmaIdProvider">Gibt die Firma des Aufrufers.</param>
    /// <param name="userIdProvider">Gibt die Benutzer-ID des Aufrufers.</param>
    public SqlLagerReservierungRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        // The providers are only stored here; none is invoked until a read or write runs.
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <summary>Erkennt „Migration fehlt" — diese Faelle liefern ein leeres Ergebnis statt eines Fehlers.</summary>
    internal static bool IstMigrationFehlt(SqlException ex)
    {
        // Only these two numbers count, so any other SqlException, such as a constraint violation,
        // still reaches the caller.
        return ex.Number == FehlerObjektFehlt || ex.Number == FehlerProzedurFehlt;
    }

    /// <inheritdoc />
    public async Task<ReservierungsAbgleichErgebnis> AbgleichenAsync(ReservierungsAbgleichAuftrag auftrag)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        // The request is completed with caller context before the call; a null reply means the
        // procedure or an object it uses is missing, so OhneMigration is returned instead of
        // parsing.
        JObject auftragsObjekt = MitKontext(AuftragsReservierungFormat.BaueAbgleich(auftrag));
        string? json = await RufeAsync("dbo.AuftragReservierungAbgleichen", auftragsObjekt);
        return json == null ? ReservierungsAbgleichErgebnis.OhneMigration() : AuftragsReservierungFormat.LiesAbgleich(json);
    }

    /// <inheritdoc />
    public async Task<VerkaufsBuchungsErgebnis> VerkaufBuchenAsync(VerkaufsBuchungsAuftrag auftrag)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        JObject auftragsObjekt = MitKontext(AuftragsReservierungFormat.BaueVerkauf(auftrag));
        // Same pattern as AbgleichenAsync, against the sales booking procedure.
        string? json = await RufeAsync("dbo.LagerVerkaufBuchen", auftragsObjekt);
        return json == null ? VerkaufsBuchungsErgebnis.OhneMigration() : AuftragsReservierungFormat.LiesVerkauf(json);
    }

    /// <inheritdoc />
    public async Task<ReservierungsAusgleichErgebnis> AusgleichenAsync(ReservierungsAusgleichAuftrag auftrag)
    {
        ArgumentNullException.ThrowIfNull(auftrag);
        JObject auftragsObjekt = MitKontext(AuftragsReservierungFormat.BaueAusgleich(auftrag));
        string? json = await RufeAsync("dbo.AuftragReservierungenAusgleichen", auftragsObjekt);
        return json == null ? ReservierungsAusgleichErgebnis.OhneMigration() : AuftragsReservierungFormat.LiesAusgleich(json);
    }

    /// <summary>
    /// Ergaenzt firma_id (immer) und benutzer_id (nur wenn im Auftrag nicht gesetzt) aus dem
    /// Kontext des Aufrufers.
    /// </summary>
    private JObject MitKontext(JObject auftrag)
    {
        // firma_id is overwritten unconditionally, so whatever the builder put there never reaches
        // the procedure, while benutzer_id is only filled when absent or JSON null.
        auftrag["firma_id"] = _firmaIdProvider();
        JToken? vorhandeneBenutzerId = auftrag["benutzer_id"];
        if (vorhandeneBenutzerId == null || vorhandeneBenutzerId.Type == JTokenType.Null)
        {
            Guid? benutzerId = _userIdProvider();
            // A null or empty Guid from the provider leaves benutzer_id unset, so the procedure
            // receives no user rather than a zero id.
            if (benutzerId is { } id && id != Guid.Empty)
            {
                // Format "D" writes 32 hex digits in hyphenated groups, e.g. 8-4-4-4-12
                // characters.
                auftrag["benutzer_id"] = id.ToString("D");
            }
        }

        // The same object is mutated and returned.
        return auftrag;
    }

    /// <summary>
    /// Ruft eine Prozedur mit dem Einzelparameter @auftrag (NVARCHAR(MAX)). Liefert <c>null</c>, solange die
    /// Prozedur nicht existiert.
    /// </summary>
    private async Task<string?> RufeAsync(string prozedur, JObject auftrag)
    {
        try
        {
            // The connection is disposed when the try block is left, including when a
            // missing-object error is caught below.
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = prozedur;
            // Sixty seconds, double the default command timeout, since one call may process a
            // whole request.
            cmd.CommandTimeout = 60;
            // Size -1 makes the parameter NVARCHAR(MAX), so long JSON is not truncated.
            cmd.Parameters.Add(new SqlParameter("@auftrag", System.Data.SqlDbType.NVarChar, -1)
            {
                Value = AuftragsReservierungFormat.AlsText(auftrag)
            });
            // The first column of every row is appended in order, so a result split over several
            // rows becomes one string; NULL cells are skipped, and with no rows the result is an
            // empty string, not null.
            var text = new System.Text.StringBuilder();
            await using SqlDataReader reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                if (!reader.IsDBNull(0))
                {
                    text.Append(reader.GetString(0));
                }
            }

            return text.ToString();
        }
        catch (SqlException fehler) when (IstMigrationFehlt(fehler))
        {
            // Null is reserved for this case, letting the callers tell it apart from an empty
            // reply.
            return null;
        }
    }

    // ------------------------------------------------------------------ Lesen

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuftragReservierung>> GetFuerBelegAsync(string belegTyp, string belegNummer)
    {
        // Blank input returns an empty list without a query; values are trimmed, so " 4711 "
        // matches "4711".
        if (string.IsNullOrWhiteSpace(belegTyp) || string.IsNullOrWhiteSpace(belegNummer))
        {
            return Array.Empty<AuftragReservierung>();
        }

        return await LiesAsync<AuftragReservierung>(
            """
            SELECT * FROM dbo.auftrag_reservierungen
             WHERE firma_id = @firma_id AND beleg_typ = @beleg_typ AND beleg_nummer = @beleg_nummer
             ORDER BY position_index, id;
            """,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@beleg_typ", belegTyp.Trim());
                cmd.Parameters.AddWithValue("@beleg_nummer", belegNummer.Trim());
            });
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuftragReservierung>> GetFuerProduktAsync(int produktId, bool nurAktive = true)
    {
        // Non-positive ids cannot match and skip the round trip.
        if (produktId <= 0)
        {
            return Array.Empty<AuftragReservierung>();
        }

        return await LiesAsync<AuftragReservierung>(
            """
            SELECT * FROM dbo.auftrag_reservierungen
             WHERE firma_id = @firma_id AND produkt_id = @produkt_id AND (@nur_aktive = 0 OR aktiv = 1)
             ORDER BY prioritaet_datum, id;
            """,
            cmd =>
            {
                cmd.Parameters.AddWithValue("@produkt_id", produktId);
                // With false, @nur_aktive = 0 is true and inactive reservations are returned too.
                cmd.Parameters.AddWithValue("@nur_aktive", nurAktive);
            });
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuftragReservierungZuteilung>> GetZuteilungenAsync(
        IReadOnlyCollection<int> produktIds = null)
    {
        // Null means every allocation of the firm; an empty collection is different and yields an
        // empty list without any query.
        if (produktIds == null)
        {
            return await LiesAsync<AuftragReservierungZuteilung>(
                """
                SELECT * FROM dbo.auftrag_reservierung_zuteilungen WHERE firma_id = @firma_id ORDER BY produkt_id, lagerort_id, id;
                """,
                _ => { });
        }

        // Non-positive ids and duplicates are dropped first; 1200 remaining ids then run as three
        // queries of 500, 500 and 200.
        var ids = produktIds.Where(i => i > 0).Distinct().ToList();
        var ergebnis = new List<AuftragReservierungZuteilung>();
        for (int start = 0; start < ids.Count; start += ParameterJeBlock)
        {
            List<int> block = ids.Skip(start).Take(ParameterJeBlock).ToList();
            // Only generated placeholder names enter the SQL text, e.g. "@p0, @p1, @p2" for three
            // ids; names restart at @p0 because each block has its own command.
            string inParameter = string.Join(", ", block.Select((_, i) => "@p" + i));
            ergebnis.AddRange(await LiesAsync<AuftragReservierungZuteilung>(
                $"""
                SELECT * FROM dbo.auftrag_reservierung_zuteilungen
                 WHERE firma_id = @firma_id AND produkt_id IN ({inParameter}) ORDER BY produkt_id, lagerort_id, id;
                """,
                cmd =>
                {
                    for (int i = 0; i < block.Count; i++)
                    {
                        cmd.Parameters.AddWithValue("@p" + i, block[i]);
                    }
                }));
        }

        // Blocks are appended in sequence and ids are not sorted beforehand, so ordering by
        // product holds within each block but not across the combined list.
        return ergebnis;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuftragReservierungProtokoll>> GetProtokollAsync(
        int? produktId = null,
        string belegTyp = null,
        string belegNummer = null,
        int limit = 200)
    {
        return await LiesAsync<AuftragReservierungProtokoll>(
            """
            SELECT TOP (@limit) * FROM dbo.auftrag_reservierung_protokoll
             WHERE firma_id = @firma_id
               AND (@produkt_id IS NULL OR produkt_id = @produkt_id)
               AND (@beleg_typ IS NULL OR beleg_typ = @beleg_typ)
               AND (@beleg_nummer IS NULL OR beleg_nummer = @beleg_nummer)
             ORDER BY zeitpunkt_utc DESC, id DESC;
            """,
            cmd =>
            {
                // The limit is clamped, so 0 becomes 1 and 10000 becomes 5000.
                cmd.Parameters.AddWithValue("@limit", Math.Clamp(limit, 1, 5000));
                // Null filters are sent as DBNull so the IS NULL branch switches that filter off;
                // a whitespace-only string trims to "" and still filters.
                cmd.Parameters.AddWithValue("@produkt_id", (object)produktId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@beleg_typ", (object)belegTyp?.Trim() ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@beleg_nummer", (object)belegNummer?.Trim() ?? DBNull.Value);
            });
    }

    private async Task<List<T>> LiesAsync<T>(string sql, Action<SqlCommand> parameter) where T : new()
    {
        // Read once per query; every statement passed in must reference @firma_id, which keeps all
        // reads within the caller's firm.
        int firmaId = _firmaIdProvider();
        try
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync();
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            // Caller-specific parameters are added after @firma_id, so a callback must not add
            // that name again.
            parameter(cmd);
            var liste = new List<T>();
            await using SqlDataReader reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // One object per row, in the order the query sorts them.
                liste.Add(SqlModelMapper.Map<T>(reader));
            }

            return liste;
        }
        catch (SqlException fehler) when (IstMigrationFehlt(fehler))
        {
            // A missing table or view yields an empty list, matching the write helpers' treatment
            // of a missing migration.
            return new List<T>();
        }
    }
}
