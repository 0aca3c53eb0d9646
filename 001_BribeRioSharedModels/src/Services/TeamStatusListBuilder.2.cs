/*
 * Turns active company users and their session records into a sorted team presence list. Each
 * active user is paired with their most recent session. The signed-in user is treated as seen
 * right now and gets the caller's own app version. UserPresenceCalculator then maps the last-seen
 * time to a presence status.
 */
using System.Linq;
using BribeRio.SharedModels.Common;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

public static class TeamStatusListBuilder
{
    public static List<TeamMemberStatus> Build(
        IEnumerable<BenutzerFirma> benutzer,
        IEnumerable<UserSession> sessions,
        DateTime nowUtc,
        Guid? angemeldetUserId = null,
        string? eigeneVersion = null)
    {
        // Keeps one session per user: the one with the highest LastSeenAt. Users without any
        // session are absent from the dictionary.
        var latestPerUser = sessions
            .GroupBy(s => s.User_Id)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.LastSeenAt).First());

        // Inactive users are dropped. The rows are ordered by the numeric Status value, then
        // newest LastSeenUtc first. A null last-seen counts as DateTime.MinValue, so those rows
        // come last within their status.
        var result = benutzer
            .Where(b => b.Aktiv)
            .Select(b =>
            {
                // A missing key leaves session null, so lastSeen becomes null and Status falls
                // back to Offline.
                latestPerUser.TryGetValue(b.User_Id, out var session);

                // Guid.Empty never matches, so passing it produces no self row.
                var istIch = angemeldetUserId.HasValue
                    && angemeldetUserId.Value != Guid.Empty
                    && b.User_Id == angemeldetUserId.Value;

                var lastSeen = istIch
                    ? nowUtc
                    : session?.LastSeenAt;

                // A blank eigeneVersion falls back to the session's version, and to an empty
                // string when there is no session.
                var version = istIch && !string.IsNullOrWhiteSpace(eigeneVersion)
                    ? eigeneVersion!
                    : session?.AppVersion ?? "";

                return new TeamMemberStatus
                {
                    UserId = b.User_Id,
                    Name = BuildName(b),
                    LastSeenUtc = lastSeen,
                    AppVersion = version,
                    IstIch = istIch,
                    Status = lastSeen.HasValue
                        ? UserPresenceCalculator.FromLastSeen(lastSeen.Value, nowUtc)
                        : UserPresenceStatus.Offline
                };
            })
            .OrderBy(e => (int)e.Status)
            .ThenByDescending(e => e.LastSeenUtc ?? DateTime.MinValue)
            .ToList();

        return result;
    }

    private static string BuildName(BenutzerFirma b)
    {
        // Trim drops the separating space when one part is empty, so Vorname "" and Nachname
        // "Meier" give "Meier". When both are empty, Benutzername is used, or "" if that is null.
        var full = $"{b.Vorname} {b.Nachname}".Trim();
        return string.IsNullOrWhiteSpace(full) ? (b.Benutzername ?? "") : full;
    }
}
