using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>Status eines Teammitglieds fuer das Team-Widget.</summary>
public sealed class TeamMemberStatus
{
    public Guid UserId { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so display code needs no null check.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>App-Version zum Zeitpunkt des letzten Heartbeats.</summary>
    public string AppVersion { get; init; } = "";
    public UserPresenceStatus Status { get; init; }
    public DateTime? LastSeenUtc { get; init; }
    public bool IstIch { get; init; }
}
