using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Services;

/// <summary>Baut die Zeilen des Fortschrittsfelds: Stand, Tempo, Restzeit.</summary>
public static class TransferText
{
    public static string Zeile(TransferStand stand, InstallerSprache? sprache = null)
    {
        var s = sprache ?? InstallerSprache.Instanz;
        // Below 1 KiB/s no speed is shown; 1,572,864 B/s shows as 1.5.
        var tempo = stand.BytesProSekunde >= 1024
            ? (double?)Math.Round(stand.BytesProSekunde / 1_048_576.0, 1)
            : null;

        var text = stand.Gesamt > 0
            ? tempo is { } t
                ? s.F("Dienste.Transfer.VonMbTempo", Mb(stand.Geladen), Mb(stand.Gesamt), t)
                : s.F("Dienste.Transfer.VonMb", Mb(stand.Geladen), Mb(stand.Gesamt))
            : tempo is { } tt
                ? s.F("Dienste.Transfer.MbTempo", Mb(stand.Geladen), tt)
                : s.F("Dienste.Transfer.Mb", Mb(stand.Geladen));

        // A zero remaining time is left out of the line.
        if (stand.Restzeit is { } rest && rest > TimeSpan.Zero)
            text += " · " + s.F("Dienste.Transfer.Rest", Dauer(rest, s));

        return text;
    }

    /// <summary>
    /// Below 10 MiB one decimal is kept, e.g. 5,767,168 bytes gives 5.5; from 10 MiB on whole
    /// numbers.
    /// </summary>
    private static double Mb(long bytes) => Math.Round(bytes / 1_048_576.0, bytes / 1_048_576.0 < 10 ? 1 : 0);

    public static string Dauer(TimeSpan dauer, InstallerSprache? sprache = null)
    {
        var s = sprache ?? InstallerSprache.Instanz;
        // Rounded up with at least 1, so 0.2 s reads as 1 second and 61 s as 2 minutes.
        if (dauer.TotalSeconds < 60) return s.F("Dienste.Zeit.Sekunden", Math.Max(1, (int)Math.Ceiling(dauer.TotalSeconds)));
        if (dauer.TotalMinutes < 60) return s.F("Dienste.Zeit.Minuten", (int)Math.Ceiling(dauer.TotalMinutes));
        return s.F("Dienste.Zeit.Stunden", $"{(int)dauer.TotalHours}:{dauer.Minutes:00}");
    }

    public static string Uhr(TimeSpan dauer) => dauer.TotalHours >= 1
        ? $"{(int)dauer.TotalHours}:{dauer.Minutes:00}:{dauer.Seconds:00}"
        : $"{(int)dauer.TotalMinutes}:{dauer.Seconds:00}";
}
