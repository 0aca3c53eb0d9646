using System.Reflection;

namespace BribeRio.Installer.Services;

/// <summary>
/// Vergleicht Feed- und eigene Version für das Selbstupdate.
/// </summary>
public static class InstallerVersionCheck
{
    /// <summary>True, wenn die Feed-Version neuer ist als die eigene.</summary>
    public static bool IsUpdateAvailable(string feedVersion, string ownVersion)
    {
        if (string.IsNullOrWhiteSpace(feedVersion))
        {
            return false;
        }
        // If the own version is unknown, any non-empty feed version counts as newer.
        if (string.IsNullOrWhiteSpace(ownVersion))
        {
            return true;
        }
        if (Version.TryParse(feedVersion, out var feed) && Version.TryParse(ownVersion, out var own))
        {
            return feed > own;
        }
        // 1.2.3-beta: nicht als Version lesbar, buchstabenweise vergleichen.
        return string.Compare(ownVersion, feedVersion, StringComparison.Ordinal) < 0;
    }

    /// <summary>True, wenn das Selbstupdate angeboten werden soll.</summary>
    public static bool SelbstupdateAnbieten(string feedVersion, string ownVersion, bool laeuftAlsEinzeldatei)
        => !laeuftAlsEinzeldatei && IsUpdateAvailable(feedVersion, ownVersion);

    /// <summary>
    /// True bei Single-File-Start (leerer Pfad der Start-Assembly).
    /// </summary>
    public static bool LaeuftAlsEinzeldatei()
        => string.IsNullOrEmpty(Assembly.GetEntryAssembly()?.Location);
}
