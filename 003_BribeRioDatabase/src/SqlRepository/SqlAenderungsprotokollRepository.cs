/*
 * Writes activity entries and reads time windows from several history tables for the company given
 * by the firma provider. Each call opens its own connection and first checks through OBJECT_ID
 * that the source table exists. A table that is missing raises AenderungsquelleFehltException. The
 * check results are kept in a dictionary shared by all calls, but only positive answers are
 * stored, so a table created later is found on the next call. The read methods all delegate to
 * LiesAsync with a table, a time column and a callback that marks the mapped time as UTC.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Eingang;
using BribeRio.SharedModels.Reklamationen;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository;

public sealed class SqlAenderungsprotokollRepository : IAenderungsprotokollRepository
{
    /// <summary>
    /// Upper bound for rows per read; the requested count is clamped to 1..5000, so 0 becomes 1 and
    /// 20000 becomes 5000.
    /// </summary>
    public const int HoechstensJeAbfrage = 5000;

    /// <summary>
    /// Column list is left open on purpose: SchreibeAktivitaetAsync appends the optional user_id
    /// column and the closing parenthesis.
    /// </summary>
    private const string Einfuegen =
        "INSERT INTO dbo.activity_logs (" +
        "id, [timestamp], firma_id, mitarbeiter_id, username, " +
        "module, action, entity_type, entity_id, entity_display_name, " +
        "details, change_summary, ip_address, client_type, app_version, " +
        "severity, icon, color, created_at";

    /// <summary>
    /// Must stay in the same order as the columns in Einfuegen; created_at is filled by the server
    /// with SYSUTCDATETIME rather than by a parameter.
    /// </summary>
    private const string Werte =
        "@id, @zeit, @firma, @mitarbeiter, @username, " +
        "@module, @action, @entity_type, @entity_id, @entity_name, " +
        "@details, @summary, @ip, @client, @version, " +
        "@severity, @icon, @color, SYSUTCDATETIME()";

    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;
    /// <summary>
    /// Cache keys are either a table name or "table.column", compared case-insensitively; only true
    /// is ever stored.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _vorhanden =
        new(StringComparer.OrdinalIgnoreCase);

    public SqlAenderungsprotokollRepository(
        Func<SqlConnection> connectionFactory,
        Func<int> firmaIdProvider,
        Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
    }

    /// <summary>
    /// A false answer is not cached, so each call while the table is absent queries the server
    /// again.
    /// </summary>
    public async Task<bool> AktivitaetsprotokollBereitAsync(CancellationToken ct = default)
    {
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        return await TabelleDaAsync(con, "activity_logs", ct);
    }

    public async Task SchreibeAktivitaetAsync(ActivityLog eintrag, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(eintrag);
        var firma = _firmaIdProvider();
        // FirmaId 0 counts as unset; any other value must match the current company, and the row
        // is always written with the provider's company.
        if (eintrag.FirmaId != 0 && eintrag.FirmaId != firma)
            throw new InvalidOperationException(
                $"Aktivität der Firma {eintrag.FirmaId} gehört nicht zur angemeldeten Firma {firma}.");

        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        if (!await TabelleDaAsync(con, "activity_logs", ct))
            throw new AenderungsquelleFehltException("activity_logs");

        // The user_id column is optional, and both the column list and the parameter list depend
        // on the same flag so they stay aligned.
        var mitUrsprung = await SpalteDaAsync(con, "activity_logs", "user_id", ct);
        await using var cmd = con.CreateCommand();
        cmd.CommandText = Einfuegen
            + (mitUrsprung ? ", user_id" : "") + ") VALUES ("
            + Werte + (mitUrsprung ? ", @user_id" : "") + ");";
        cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier).Value =
            eintrag.Id == Guid.Empty ? Guid.NewGuid() : eintrag.Id;
        // Entries without a timestamp get the current UTC time; given times are normalized to UTC
        // first.
        cmd.Parameters.Add("@zeit", SqlDbType.DateTime2).Value =
            AlsUtc(eintrag.Timestamp == default ? DateTime.UtcNow : eintrag.Timestamp);
        cmd.Parameters.Add("@firma", SqlDbType.Int).Value = firma;
        cmd.Parameters.Add("@mitarbeiter", SqlDbType.Int).Value =
            (object?)eintrag.MitarbeiterId ?? DBNull.Value;
        // Each text is cut to its column length instead of failing, e.g. a 250-character username
        // is stored as its first 200 characters.
        Text(cmd, "@username", eintrag.Username, 200);
        Text(cmd, "@module", eintrag.Module, 100);
        Text(cmd, "@action", eintrag.Action, 100);
        Text(cmd, "@entity_type", eintrag.EntityType, 100);
        Text(cmd, "@entity_id", eintrag.EntityId, 100);
        Text(cmd, "@entity_name", eintrag.EntityDisplayName, 500);
        // Size -1 means nvarchar(max), so details are never truncated; null becomes an empty
        // string.
        cmd.Parameters.Add("@details", SqlDbType.NVarChar, -1).Value = eintrag.Details ?? "";
        Text(cmd, "@summary", eintrag.ChangeSummary, 1000);
        Text(cmd, "@ip", eintrag.IpAddress, 50);
        // Blank values fall back to fixed defaults for client, severity, icon and color.
        Text(cmd, "@client", string.IsNullOrWhiteSpace(eintrag.ClientType) ? "Desktop" : eintrag.ClientType, 50);
        Text(cmd, "@version", eintrag.AppVersion, 50);
        Text(cmd, "@severity", string.IsNullOrWhiteSpace(eintrag.Severity) ? "Info" : eintrag.Severity, 50);
        Text(cmd, "@icon", string.IsNullOrWhiteSpace(eintrag.Icon) ? "Information" : eintrag.Icon, 50);
        Text(cmd, "@color", string.IsNullOrWhiteSpace(eintrag.Color) ? "#64748B" : eintrag.Color, 50);
        // The entry's own UserId wins, then the provider's user; with neither, NULL is stored.
        if (mitUrsprung)
            cmd.Parameters.Add("@user_id", SqlDbType.UniqueIdentifier).Value =
                (object?)eintrag.UserId ?? (object?)_userIdProvider() ?? DBNull.Value;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public Task<IReadOnlyList<ActivityLog>> LiesAktivitaetenAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
        => LiesAsync<ActivityLog>(
            "activity_logs", "timestamp", vonUtc, bisUtc, hoechstens,
            m => m.Timestamp = Utc(m.Timestamp), ct);

    public Task<IReadOnlyList<LoggerModel>> LiesLoggerAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
        => LiesAsync<LoggerModel>(
            "Logger", "created_at", vonUtc, bisUtc, hoechstens,
            m => m.Datum = Utc(m.Datum), ct);

    public Task<IReadOnlyList<BelegHistorie>> LiesBelegchronikAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
        => LiesAsync<BelegHistorie>(
            "beleg_historie", "erstellt_am_utc", vonUtc, bisUtc, hoechstens,
            m => m.ErstelltAmUtc = Utc(m.ErstelltAmUtc), ct);

    public Task<IReadOnlyList<Lagerbewegung>> LiesLagerbewegungenAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
        => LiesAsync<Lagerbewegung>(
            "lagerbewegungen", "datum", vonUtc, bisUtc, hoechstens,
            m => m.Datum = Utc(m.Datum), ct);

    public Task<IReadOnlyList<LagerplatzHistorie>> LiesLagerplatzHistorieAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
        => LiesAsync<LagerplatzHistorie>(
            "lagerplatz_historie", "zeitstempel", vonUtc, bisUtc, hoechstens,
            m => m.Zeitstempel = Utc(m.Zeitstempel), ct);

    public Task<IReadOnlyList<EingangHistorie>> LiesEingangHistorieAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
        => LiesAsync<EingangHistorie>(
            "eingang_historie", "erstellt_am_utc", vonUtc, bisUtc, hoechstens,
            m => m.ErstelltAmUtc = Utc(m.ErstelltAmUtc), ct);

    public Task<IReadOnlyList<ReklamationHistorie>> LiesReklamationHistorieAsync(
        DateTime vonUtc, DateTime bisUtc, int hoechstens, CancellationToken ct = default)
        => LiesAsync<ReklamationHistorie>(
            "reklamation_historie", "erstellt_am_utc", vonUtc, bisUtc, hoechstens,
            m => m.ErstelltAmUtc = Utc(m.ErstelltAmUtc), ct);

    /// <summary>
    /// The window is half-open: rows with time &gt;= von and &lt; bis, newest first, at most the
    /// clamped count. Table and column names are spliced into the SQL in brackets while all values
    /// go through parameters. Every caller in this class passes constant names.
    /// </summary>
    private async Task<IReadOnlyList<T>> LiesAsync<T>(
        string tabelle, string zeitSpalte, DateTime vonUtc, DateTime bisUtc, int hoechstens,
        Action<T> alsUtc, CancellationToken ct) where T : new()
    {
        var firma = _firmaIdProvider();
        await using var con = _connectionFactory();
        await con.OpenAsync(ct);
        if (!await TabelleDaAsync(con, tabelle, ct))
            throw new AenderungsquelleFehltException(tabelle);

        await using var cmd = con.CreateCommand();
        cmd.CommandText =
            $"SELECT TOP (@n) * FROM dbo.[{tabelle}] WHERE firma_id = @firma AND [{zeitSpalte}] >= @von AND [{zeitSpalte}] < @bis "
            + $"ORDER BY [{zeitSpalte}] DESC;";
        cmd.Parameters.Add("@n", SqlDbType.Int).Value = Math.Clamp(hoechstens, 1, HoechstensJeAbfrage);
        cmd.Parameters.Add("@firma", SqlDbType.Int).Value = firma;
        // Local bounds are converted to UTC and Unspecified ones are taken as UTC, so both ends
        // are compared on the same basis.
        cmd.Parameters.Add("@von", SqlDbType.DateTime2).Value = AlsUtc(vonUtc);
        cmd.Parameters.Add("@bis", SqlDbType.DateTime2).Value = AlsUtc(bisUtc);

        var liste = new List<T>();
        await using var leser = await cmd.ExecuteReaderAsync(ct);
        while (await leser.ReadAsync(ct))
        {
            var eintrag = SqlModelMapper.Map<T>(leser);
            // The callback runs after mapping, so every returned time carries DateTimeKind.Utc.
            alsUtc(eintrag);
            liste.Add(eintrag);
        }
        return liste;
    }

    private async Task<bool> TabelleDaAsync(SqlConnection con, string tabelle, CancellationToken ct)
    {
        if (_vorhanden.TryGetValue(tabelle, out var jetzt)) return jetzt;
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@name, N'U') IS NOT NULL THEN 1 ELSE 0 END;";
        // The name is schema-qualified and bracketed, and OBJECT_ID with type U matches user
        // tables only.
        cmd.Parameters.Add("@name", SqlDbType.NVarChar, 300).Value = "dbo.[" + tabelle + "]";
        jetzt = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 1;
        // Only positive results are cached; a missing table is checked again on every call.
        if (jetzt) _vorhanden[tabelle] = true;
        return jetzt;
    }

    private async Task<bool> SpalteDaAsync(SqlConnection con, string tabelle, string spalte, CancellationToken ct)
    {
        // The combined key shares the cache with table names without colliding, because table keys
        // contain no dot here.
        string schluessel = tabelle + "." + spalte;
        if (_vorhanden.TryGetValue(schluessel, out var jetzt)) return jetzt;
        await using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT CASE WHEN COL_LENGTH(@tabelle, @spalte) IS NOT NULL THEN 1 ELSE 0 END;";
        cmd.Parameters.Add("@tabelle", SqlDbType.NVarChar, 300).Value = "dbo.[" + tabelle + "]";
        cmd.Parameters.Add("@spalte", SqlDbType.NVarChar, 128).Value = spalte;
        jetzt = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 1;
        if (jetzt) _vorhanden[schluessel] = true;
        return jetzt;
    }

    private static void Text(SqlCommand cmd, string name, string wert, int laenge)
    {
        var v = wert ?? "";
        // Cut to the declared parameter size so the value fits the column; null is sent as an
        // empty string, never as NULL.
        if (v.Length > laenge) v = v[..laenge];
        cmd.Parameters.Add(name, SqlDbType.NVarChar, laenge).Value = v;
    }

    /// <summary>
    /// Values read back with Unspecified kind are labelled UTC without shifting the clock time;
    /// other kinds go through AlsUtc.
    /// </summary>
    private static DateTime Utc(DateTime gespeichert)
        => gespeichert.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(gespeichert, DateTimeKind.Utc)
            : AlsUtc(gespeichert);

    /// <summary>
    /// Unspecified is taken as already UTC, e.g. 12:00 stays 12:00; Local is converted, e.g. 12:00
    /// at UTC+2 becomes 10:00 UTC.
    /// </summary>
    private static DateTime AlsUtc(DateTime zeit) => zeit.Kind switch
    {
        DateTimeKind.Unspecified => DateTime.SpecifyKind(zeit, DateTimeKind.Utc),
        DateTimeKind.Local => zeit.ToUniversalTime(),
        _ => zeit,
    };
}
