namespace BribeRio.Installer.Services;

/// <summary>Das Ergebnis der Ablage: der geltende Pfad, ob kopiert wurde, die Meldung und ob sie eine Warnung ist.</summary>
public sealed record InstallerAblageErgebnis(string Pfad, bool Kopiert, string Meldung, bool Warnung = false)
{
    /// <summary>
    /// Warnings go to the warning log and everything else to info. Nothing else happens here.
    /// </summary>
    public void Protokollieren()
    {
        if (Warnung) InstallerLogService.Warn(Meldung);
        else InstallerLogService.Info(Meldung);
    }
}
