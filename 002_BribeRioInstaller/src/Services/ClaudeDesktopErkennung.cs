using BribeRio.SharedModels.Mcp;

namespace BribeRio.Installer.Services;

/// <summary>Liegt bereits eine Claude-Desktop-Einrichtung im Profil vor?</summary>
public static class ClaudeDesktopErkennung
{
    /// <summary>
    /// <c>null</c>, wenn sich die Frage nicht beantworten lässt: der Installer läuft nicht als Sitzungsbenutzer
    /// oder die Prüfung schlägt fehl.
    /// </summary>
    public static bool? Erkannt(InstallerBenutzerLage? lage, Func<bool>? imProfilGefunden = null)
    {
        // Only for the session user is the current profile the one to inspect. A null lage also
        // yields null.
        if (lage?.IstSitzungsbenutzer != true) return null;
        // An exception from the check becomes null, not false.
        try { return (imProfilGefunden ?? ClaudeDesktopKonfiguration.ClaudeGefunden).Invoke(); }
        catch { return null; }
    }
}
