/*
 * Builds the transfer window's texts from a TransferStand: the progress line with loaded and total
 * megabytes, the speed and the remaining time, plus duration and clock formats. Every text comes
 * from a localization key via F, using the given language or else the shared instance.
 */
using System;
using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Services;

/// <summary>Zeile, Restzeit und Uhr des Transferfensters aus einem <see cref="TransferStand"/>.</summary>
public static class TransferText
{
    /// <summary>„12 von 60 MB · 14 MB/s · ca. 40 Sekunden“</summary>
    public static string Zeile(TransferStand stand, InstallerSprache? sprache = null)
    {
        var t = sprache ?? InstallerSprache.Instanz;
        var geladen = Mb(stand.Geladen);
        // Speeds below 1024 B/s get no speed figure, so the keys without speed are used. For
        // example, 5,242,880 B/s gives 5.0.
        double? tempo = stand.BytesProSekunde >= 1024
            ? Math.Round(stand.BytesProSekunde / (1024.0 * 1024.0), 1)
            : null;

        string zeile;
        // A total of zero or less counts as unknown size and selects the keys without a total.
        if (stand.Gesamt > 0)
            zeile = tempo is { } mitTempo
                ? t.F("Dienste.Transfer.VonMbTempo", geladen, Mb(stand.Gesamt), mitTempo)
                : t.F("Dienste.Transfer.VonMb", geladen, Mb(stand.Gesamt));
        else
            zeile = tempo is { } nurTempo
                ? t.F("Dienste.Transfer.MbTempo", geladen, nurTempo)
                : t.F("Dienste.Transfer.Mb", geladen);

        if (stand.Restzeit is { } rest && rest > TimeSpan.Zero)
            zeile += " · " + t.F("Dienste.Transfer.Rest", Dauer(rest, t));

        return zeile;
    }

    private static double Mb(long bytes)
    {
        var mb = bytes / (1024.0 * 1024.0);
        // Below 10 MB one decimal is kept, so 3,670,016 bytes gives 3.5. From 10 MB on, values
        // round to whole numbers, so 12.6 gives 13.
        return mb < 10 ? Math.Round(mb, 1) : Math.Round(mb);
    }

    /// <summary>„ca. 40 Sekunden“ – zum Runden aufwärts: 0,8 Sekunden sind nicht „noch 0“.</summary>
    public static string Dauer(TimeSpan dauer, InstallerSprache? sprache = null)
    {
        var t = sprache ?? InstallerSprache.Instanz;
        if (dauer.TotalSeconds < 60)
            return t.F("Dienste.Zeit.Sekunden", Math.Max(1, (int)Math.Ceiling(dauer.TotalSeconds)));
        if (dauer.TotalMinutes < 60)
            return t.F("Dienste.Zeit.Minuten", (int)Math.Ceiling(dauer.TotalMinutes));
        // 3790 seconds gives "1:03".
        return t.F("Dienste.Zeit.Stunden", $"{(int)dauer.TotalHours}:{dauer.Minutes:00}");
    }

    /// <summary>„3:07“ unter einer Stunde, sonst „1:03:07“.</summary>
    public static string Uhr(TimeSpan dauer)
        => dauer.TotalHours < 1
            ? $"{(int)dauer.TotalMinutes}:{dauer.Seconds:00}"
            : $"{(int)dauer.TotalHours}:{dauer.Minutes:00}:{dauer.Seconds:00}";
}
