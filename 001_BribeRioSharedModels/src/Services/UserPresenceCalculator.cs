using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Reine Berechnung von Online-Status und Relativtext ohne I/O (fuer Unit-Tests und Desktop/WASM).
/// </summary>
public static class UserPresenceCalculator
{
    /// <summary>
    /// Online is under 2 minutes, Inaktiv is from 2 up to and including 10 minutes, and Offline is
    /// beyond that.
    /// </summary>
    public static readonly TimeSpan OnlineThreshold = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan InaktivThreshold = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Leitet den Status aus dem letzten Lebenszeichen (UTC) und der aktuellen UTC-Zeit ab.
    /// </summary>
    public static UserPresenceStatus FromLastSeen(DateTime lastSeenUtc, DateTime nowUtc)
    {
        var delta = nowUtc - lastSeenUtc;
        // A last-seen time in the future counts as just seen, so the user shows Online.
        if (delta < TimeSpan.Zero)
            delta = TimeSpan.Zero;

        if (delta < OnlineThreshold)
            return UserPresenceStatus.Online;
        // Exactly 2:00 and exactly 10:00 both give Inaktiv; 10:01 gives Offline.
        if (delta <= InaktivThreshold)
            return UserPresenceStatus.Inaktiv;
        return UserPresenceStatus.Offline;
    }

    /// <summary>
    /// Deutscher Relativtext fuer die Team-Letztes-gesehen-Spalte. Alle Zeiten in Lokal
    /// (Anzeige-Strings, keine Speicherzeiten).
    /// </summary>
    public static string RelativeText(DateTime lastSeenLocal, DateTime nowLocal)
    {
        var delta = nowLocal - lastSeenLocal;
        if (delta < TimeSpan.Zero)
            delta = TimeSpan.Zero;

        if (delta < TimeSpan.FromMinutes(1))
            return "gerade eben";
        // Minutes are truncated: 59 min 59 s gives "vor 59 Min.".
        if (delta < TimeSpan.FromMinutes(60))
            return $"vor {(int)delta.TotalMinutes} Min.";
        // Calendar days are compared, not 24-hour spans, so 23:50 yesterday is "Gestern" at 00:30.
        if (lastSeenLocal.Date == nowLocal.Date)
            return "Heute " + lastSeenLocal.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        var yesterday = nowLocal.Date.AddDays(-1);
        if (lastSeenLocal.Date == yesterday)
            return "Gestern " + lastSeenLocal.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        // Here dayDiff is at least 2; 6 gives "vor 6 Tagen", and 7 or more shows the date.
        var dayDiff = (nowLocal.Date - lastSeenLocal.Date).Days;
        if (dayDiff < 7)
            return $"vor {dayDiff} Tagen";

        return lastSeenLocal.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>True, wenn <paramref name="clientVersion"/> aelter als <paramref name="latestVersion"/> ist.</summary>
    public static bool IsVersionOutdated(string clientVersion, string latestVersion)
    {
        // A blank version on either side is never outdated.
        if (string.IsNullOrWhiteSpace(clientVersion) || string.IsNullOrWhiteSpace(latestVersion))
            return false;
        // Numeric comparison when both parse: "1.10.0" is newer than "1.9.0". Otherwise the
        // strings are compared ordinally, character by character.
        if (Version.TryParse(clientVersion, out var a) && Version.TryParse(latestVersion, out var b))
            return a < b;
        return string.Compare(clientVersion, latestVersion, StringComparison.Ordinal) < 0;
    }
}
