/*
 * Records client heartbeats in dbo.User_Sessions and lists the current firm's recently active
 * sessions. Writes take the firm id from the passed session, while reads ask the injected provider
 * on every call. Each method opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

/// Heartbeat- und Online-Status-Repo für User_Sessions.
public class SqlUserSessionsRepository : IUserSessionsRepository
{
    private readonly Func<SqlConnection> _connectionFactory;
    /// <summary>
    /// Called on each read, so a changed firm takes effect on the next GetSessionsAsync call.
    /// </summary>
    private readonly Func<int> _firmaIdProvider;

    public SqlUserSessionsRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
    {
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    /// <summary>
    /// The MERGE runs with HOLDLOCK so that two concurrent heartbeats for the same firm/user/device
    /// cannot both miss the match and insert duplicate rows.
    /// </summary>
    public async Task UpsertHeartbeatAsync(UserSession session, bool isSessionStart)
    {
        if (session is null) throw new ArgumentNullException(nameof(session));
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // MERGE ist hier bewusst: pro User/Device hochstens EINE Zeile, egal wie oft der Client
        // seinen Heartbeat schickt. app_version/computer_name/os_version koennen sich zwischen
        // Heartbeats aendern (andere App-Version, anderer Rechner am selben User-Account) und werden
        // deshalb in JEDEM Fall aktualisiert; started_at NUR bei einem echten Session-Start.
        cmd.CommandText = @"
MERGE dbo.User_Sessions WITH (HOLDLOCK) AS t
USING (SELECT @firma_id AS firma_id, @user_id AS user_id, @device_id AS device_id) AS s
    ON t.firma_id = s.firma_id AND t.user_id = s.user_id AND t.device_id = s.device_id
WHEN MATCHED THEN UPDATE SET
    last_seen_at  = @now,
    app_version   = @app_version,
    computer_name = @computer_name,
    os_version    = @os_version,
    started_at    = CASE WHEN @is_session_start = 1 THEN @now ELSE t.started_at END
WHEN NOT MATCHED THEN INSERT
    (firma_id, user_id, device_id, computer_name, app_version, os_version, started_at, last_seen_at, erstmals_gesehen_am)
    VALUES (s.firma_id, s.user_id, s.device_id, @computer_name, @app_version, @os_version, @now, @now, @now);";
        // One UTC timestamp is used for every time column. A new row gets the same value in
        // started_at, last_seen_at and erstmals_gesehen_am, and erstmals_gesehen_am is never
        // updated afterwards.
        var now = DateTime.UtcNow;
        cmd.Parameters.AddWithValue("@firma_id", session.Firma_Id);
        cmd.Parameters.AddWithValue("@user_id", session.User_Id);
        // A null DeviceId becomes "", which is part of the match key, so all of one user's
        // heartbeats without a device id share a single row.
        cmd.Parameters.AddWithValue("@device_id", session.DeviceId ?? "");
        cmd.Parameters.AddWithValue("@computer_name", session.ComputerName ?? "");
        cmd.Parameters.AddWithValue("@app_version", session.AppVersion ?? "");
        // Unlike the other text fields, a missing OS version is stored as NULL.
        cmd.Parameters.AddWithValue("@os_version", (object?)session.OsVersion ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@now", now);
        // Only matters for an existing row; a newly inserted row always gets started_at = now.
        cmd.Parameters.AddWithValue("@is_session_start", isSessionStart ? 1 : 0);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<UserSession>> GetSessionsAsync()
    {
        var list = new List<UserSession>();
        using var con = _connectionFactory();
        await con.OpenAsync();
        using var cmd = con.CreateCommand();
        // Nur Sessions der aktuellen Firma (Privacy) und nur in den letzten 30 Tagen.
        cmd.CommandText = @"
SELECT *
FROM dbo.User_Sessions
WHERE firma_id = @firma_id
  AND last_seen_at >= @cutoff
ORDER BY last_seen_at DESC;";
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        // last_seen_at is written in UTC, so the cutoff is also UTC. A session last seen 31 days
        // ago is left out.
        cmd.Parameters.AddWithValue("@cutoff", DateTime.UtcNow.AddDays(-30));
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(SqlModelMapper.Map<UserSession>(r));
        return list;
    }
}
