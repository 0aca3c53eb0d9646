using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Vergleicht die App-Versionen der Team-Mitglieder anhand ihrer letzten Lebenszeichen
/// und ermittelt Mitglieder mit veralteter Version.
/// </summary>
public static class TeamVersionsvergleich
{
    /// <summary>Aktiv-Grace ab dem letzten nachgewiesenen Lebenszeichen in der Sitzung.</summary>
    public static readonly TimeSpan Zeitraum = TimeSpan.FromDays(14);

    /// <summary>Neueste App-Version laut aktiven Desktop-Sitzungen, oder leerer String.</summary>
    public static string NeuesteVersion(IEnumerable<TeamMemberStatus> mitglieder, DateTime nowUtc)
    {
        // An empty result means no member qualified; Veraltete then reports nobody.
        var neueste = "";
        foreach (var m in mitglieder ?? Enumerable.Empty<TeamMemberStatus>())
        {
            if (string.IsNullOrWhiteSpace(m.AppVersion)) continue;
            if (!m.LastSeenUtc.HasValue) continue;
            // Members last seen more than 14 days ago are ignored; exactly 14 days still counts.
            if (nowUtc - m.LastSeenUtc.Value > Zeitraum) continue;
            // The first qualifying version seeds the value; later ones replace it only when the
            // current value is older.
            if (neueste.Length == 0 || UserPresenceCalculator.IsVersionOutdated(neueste, m.AppVersion))
                neueste = m.AppVersion.Trim();
        }
        return neueste;
    }

    /// <summary>Mitarbeiter mit aktiver Sitzung aelterer Version als <see cref="NeuesteVersion"/>.</summary>
    public static List<TeamMemberStatus> Veraltete(IEnumerable<TeamMemberStatus> mitglieder, DateTime nowUtc)
    {
        // Materialised once so NeuesteVersion and the filter read the same items.
        var liste = (mitglieder ?? Enumerable.Empty<TeamMemberStatus>()).ToList();
        var neueste = NeuesteVersion(liste, nowUtc);
        if (neueste.Length == 0) return new List<TeamMemberStatus>();

        // Only non-Offline members are reported, even though the newest version may come from an
        // Offline member seen within 14 days.
        return liste
            .Where(m => m.Status != UserPresenceStatus.Offline)
            .Where(m => !string.IsNullOrWhiteSpace(m.AppVersion))
            .Where(m => UserPresenceCalculator.IsVersionOutdated(m.AppVersion.Trim(), neueste))
            .ToList();
    }
}
