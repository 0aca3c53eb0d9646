/*
 * Finds the highest app version among members seen within the last 14 days. It then lists the
 * members who are not Offline and run an older version. Veraltete first gets that reference
 * version from NeuesteVersion and returns an empty list when none exists.
 */
using System.Linq;
using BribeRio.SharedModels.Common;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

public static class TeamVersionsvergleich
{
    public static readonly TimeSpan Zeitraum = TimeSpan.FromDays(14);

    public static string NeuesteVersion(
        IEnumerable<TeamMemberStatus> mitglieder,
        DateTime nowUtc)
    {
        var neueste = "";
        foreach (var m in mitglieder ?? [])
        {
            if (string.IsNullOrWhiteSpace(m.AppVersion)) continue;
            if (m.LastSeenUtc is null) continue;
            // Members last seen more than Zeitraum before nowUtc don't count. A future LastSeenUtc
            // gives a negative difference and is kept.
            if (nowUtc - m.LastSeenUtc.Value > Zeitraum) continue;

            // Replaces the current best whenever it is older than the candidate. For example,
            // "1.2.0" followed by "1.10.0" yields "1.10.0", because both parse as Version.
            if (neueste.Length == 0
                || UserPresenceCalculator.IsVersionOutdated(neueste, m.AppVersion))
            {
                neueste = m.AppVersion.Trim();
            }
        }

        return neueste;
    }

    public static List<TeamMemberStatus> Veraltete(
        IEnumerable<TeamMemberStatus> mitglieder,
        DateTime nowUtc)
    {
        // The list is built once because it is enumerated twice.
        var liste = mitglieder?.ToList() ?? [];
        var neueste = NeuesteVersion(liste, nowUtc);
        if (neueste.Length == 0)
            return [];

        return liste
            .Where(m => m.Status != UserPresenceStatus.Offline)
            .Where(m => !string.IsNullOrWhiteSpace(m.AppVersion))
            .Where(m => UserPresenceCalculator.IsVersionOutdated(m.AppVersion!.Trim(), neueste))
            .ToList();
    }
}
