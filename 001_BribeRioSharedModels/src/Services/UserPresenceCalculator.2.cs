/*
 * Derives a presence status from a last-seen time, formats German relative last-seen text, and
 * compares app version strings. Both time methods clamp future timestamps to zero elapsed time, so
 * clock skew shows as Online or "gerade eben".
 */
using System.Globalization;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

public static class UserPresenceCalculator
{
    public static readonly TimeSpan OnlineThreshold = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan InaktivThreshold = TimeSpan.FromMinutes(10);

    public static UserPresenceStatus FromLastSeen(DateTime lastSeenUtc, DateTime nowUtc)
    {
        var diff = nowUtc - lastSeenUtc;
        if (diff < TimeSpan.Zero)
            diff = TimeSpan.Zero;

        // Under 2 minutes is Online. From exactly 2 up to and including 10 minutes is Inaktiv. 10
        // minutes and 1 second is Offline.
        if (diff < OnlineThreshold)
            return UserPresenceStatus.Online;

        if (diff <= InaktivThreshold)
            return UserPresenceStatus.Inaktiv;

        return UserPresenceStatus.Offline;
    }

    public static string RelativeText(DateTime lastSeenLocal, DateTime nowLocal)
    {
        var diff = nowLocal - lastSeenLocal;
        if (diff < TimeSpan.Zero)
            diff = TimeSpan.Zero;

        if (diff < TimeSpan.FromMinutes(1))
            return "gerade eben";

        // Minutes are truncated, so 59.9 minutes shows "vor 59 Min.".
        if (diff < TimeSpan.FromHours(1))
            return $"vor {(int)diff.TotalMinutes} Min.";

        // The calendar-day checks run only after the one-hour case. An entry from 23:50 seen at
        // 00:30 the next day therefore shows "vor 40 Min.", not "Gestern".
        if (lastSeenLocal.Date == nowLocal.Date)
            return "Heute " + lastSeenLocal.ToString("HH:mm", CultureInfo.InvariantCulture);

        if (lastSeenLocal.Date == nowLocal.Date.AddDays(-1))
            return "Gestern " + lastSeenLocal.ToString("HH:mm", CultureInfo.InvariantCulture);

        // Counts whole calendar days. Two to six days ago gives "vor N Tagen"; anything older
        // shows the date.
        var tage = (nowLocal.Date - lastSeenLocal.Date).Days;
        if (tage < 7)
            return $"vor {tage} Tagen";

        return lastSeenLocal.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    public static bool IsVersionOutdated(string clientVersion, string latestVersion)
    {
        if (string.IsNullOrWhiteSpace(clientVersion) || string.IsNullOrWhiteSpace(latestVersion))
            return false;

        // Only when both strings parse as Version are they compared numerically, where "1.10" is
        // newer than "1.9". Otherwise ordinal string order decides, and there "1.10" sorts before
        // "1.9".
        if (Version.TryParse(clientVersion, out var ours) &&
            Version.TryParse(latestVersion, out var latest))
        {
            return ours < latest;
        }

        return string.Compare(clientVersion, latestVersion, StringComparison.Ordinal) < 0;
    }
}
