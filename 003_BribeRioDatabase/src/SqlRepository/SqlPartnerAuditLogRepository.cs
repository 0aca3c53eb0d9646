/*
 * Reads one company's audit trail from partner_audit_log, newest entry first and capped at a count
 * the caller gives, and turns each row into a PartnerAuditLog through Map. Each call opens its own
 * connection from the factory. The connection, command and reader are disposed when the method
 * returns.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Partner;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// ADO.NET-Implementierung von <see cref="IPartnerAuditLogRepository"/> gegen die
/// SQL-Tabelle <c>partner_audit_log</c>.
/// </summary>
public sealed class SqlPartnerAuditLogRepository : IPartnerAuditLogRepository
{
    /// <summary>
    /// Must return a new, unopened connection on every call, because each method opens the
    /// connection itself and disposes it at the end.
    /// </summary>
    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;
    private readonly Func<Guid?> _userIdProvider;
    private const string Tbl = "partner_audit_log";

    public SqlPartnerAuditLogRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
    {
        _connectionFactory = connectionFactory;
        _firmaIdProvider = firmaIdProvider;
        _userIdProvider = userIdProvider;
    }

    public async Task<List<PartnerAuditLog>> GetByFirmaIdAsync(int firmaId, int maxEintraege = 100)
    {
        var list = new List<PartnerAuditLog>();
        await using var con = _connectionFactory();
        await con.OpenAsync();
        await using var cmd = con.CreateCommand();
        // The table name is a compile-time constant placed in the text, while the company and the
        // row cap go in as parameters. TOP (@max) needs its parentheses to take a parameter. A cap
        // of 0 returns an empty list.
        cmd.CommandText = $@"
SELECT TOP (@max) id, firma_id, partner_firma_id, verknuepfung_id, aktion,
       details, user_id, user_name, ip_adresse, user_agent, zeitstempel
FROM dbo.[{Tbl}]
WHERE firma_id = @firma_id
ORDER BY zeitstempel DESC;";
        cmd.Parameters.AddWithValue("@firma_id", firmaId);
        cmd.Parameters.AddWithValue("@max", maxEintraege);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Nullable ids become null and nullable text columns become empty strings. id, firma_id,
    /// aktion, user_id and zeitstempel are read without a null check and must hold values. aktion
    /// is cast from its stored int to AuditAktion.
    /// </summary>
    private static PartnerAuditLog Map(SqlDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        FirmaId = r.GetInt32(r.GetOrdinal("firma_id")),
        PartnerFirmaId = r.IsDBNull(r.GetOrdinal("partner_firma_id")) ? null : r.GetInt32(r.GetOrdinal("partner_firma_id")),
        VerknuepfungId = r.IsDBNull(r.GetOrdinal("verknuepfung_id")) ? null : r.GetInt32(r.GetOrdinal("verknuepfung_id")),
        Aktion = (AuditAktion)r.GetInt32(r.GetOrdinal("aktion")),
        Details = r.IsDBNull(r.GetOrdinal("details")) ? "" : r.GetString(r.GetOrdinal("details")),
        UserId = r.GetGuid(r.GetOrdinal("user_id")),
        UserName = r.IsDBNull(r.GetOrdinal("user_name")) ? "" : r.GetString(r.GetOrdinal("user_name")),
        IpAdresse = r.IsDBNull(r.GetOrdinal("ip_adresse")) ? "" : r.GetString(r.GetOrdinal("ip_adresse")),
        UserAgent = r.IsDBNull(r.GetOrdinal("user_agent")) ? "" : r.GetString(r.GetOrdinal("user_agent")),
        Zeitstempel = r.GetDateTime(r.GetOrdinal("zeitstempel")),
    };
}
