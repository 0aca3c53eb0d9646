namespace BribeRio.Installer.Services;

/// <summary>
/// Prüft, ob der Feed eine neuere Installer-Version meldet und ob ein Selbstupdate angeboten wird.
/// </summary>
public static class InstallerVersionCheck
{
    /// <summary>True, wenn der Feed eine neuere Version meldet als die laufende.</summary>
    public static bool IsUpdateAvailable(string feedVersion, string ownVersion)
    {
        // An empty feed value never offers an update.
        if (string.IsNullOrWhiteSpace(feedVersion)) return false;
        // If the own version is unknown, any non-empty feed value counts as newer.
        if (string.IsNullOrWhiteSpace(ownVersion)) return true;
        if (Version.TryParse(feedVersion, out var feed) && Version.TryParse(ownVersion, out var own))
            return feed > own;
        // Fallback when either side is not a plain dotted number: an ordinal character comparison,
        // so culture and case rules play no part.
        return string.Compare(ownVersion, feedVersion, StringComparison.Ordinal) < 0;
    }

    /// <summary>
    /// True, wenn der Nutzer ein Selbstupdate angeboten bekommen soll: der Installer
    /// läuft nicht als einzelne Datei UND der Feed hat eine neuere Version.
    /// </summary>
    public static bool SelbstupdateAnbieten(string feedVersion, string ownVersion, bool laeuftAlsEinzeldatei)
        => !laeuftAlsEinzeldatei && IsUpdateAvailable(feedVersion, ownVersion);

    /// <summary>True, wenn der Installer als einzelne .exe ohne Programmordner-Inhalt läuft.</summary>
    public static bool LaeuftAlsEinzeldatei()
        => string.IsNullOrEmpty(System.Reflection.Assembly.GetEntryAssembly()?.Location);
}
