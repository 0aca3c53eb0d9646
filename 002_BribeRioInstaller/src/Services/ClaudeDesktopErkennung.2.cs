using BribeRio.SharedModels.Mcp;

namespace BribeRio.Installer.Services;

/// <summary>Prüft im Sitzungsbenutzerprofil, ob Claude Desktop installiert ist.</summary>
public static class ClaudeDesktopErkennung
{
    public static bool? Erkannt(InstallerBenutzerLage? lage, Func<bool>? imProfilGefunden = null)
    {
        // Only the session user's profile is meaningful; otherwise the result is unknown (null),
        // not false.
        if (lage?.IstSitzungsbenutzer != true)
            return null;

        try
        {
            // A supplied check replaces the real profile lookup; any exception from either yields
            // null.
            var pruefer = imProfilGefunden ?? ClaudeDesktopKonfiguration.ClaudeGefunden;
            return pruefer();
        }
        catch
        {
            return null;
        }
    }
}
