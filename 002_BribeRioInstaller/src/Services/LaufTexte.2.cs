/*
 * Turns download progress, remaining time and durations into TextBaustein values, each a text key
 * with numeric arguments, and picks plural categories per language. Byte counts become whole
 * mebibytes and speeds keep one decimal. Times are bucketed into seconds, minutes or hours by
 * fixed thresholds.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.Installer.Services;

public static class LaufTexte
{
    private const double Mebibyte = 1024.0 * 1024.0;

    public static IReadOnlyList<TextBaustein> Transfer(TransferStand? transfer, TimeSpan? restzeit)
    {
        var zeilen = new List<TextBaustein>();
        // No lines at all while nothing has been loaded.
        if (transfer is null || transfer.Geladen <= 0)
            return zeilen;

        // Example: 52,428,800 bytes loaded gives 50; 1,572,864 bytes per second gives 1.5.
        var geladenMiB = Math.Round(transfer.Geladen / Mebibyte);
        var miBProSekunde = Math.Round(transfer.BytesProSekunde / Mebibyte, 1);
        var mitTempo = transfer.BytesProSekunde > 0;
        // Without a known total the line shows only the loaded amount; the speed is added only
        // when it is above zero.
        if (transfer.Gesamt > 0)
        {
            var gesamtMiB = Math.Round(transfer.Gesamt / Mebibyte);
            zeilen.Add(mitTempo
                ? new TextBaustein("Lauf.Transfer.VonCaMitTempo", geladenMiB, gesamtMiB, miBProSekunde)
                : new TextBaustein("Lauf.Transfer.VonCa", geladenMiB, gesamtMiB));
        }
        else
        {
            zeilen.Add(mitTempo
                ? new TextBaustein("Lauf.Transfer.GeladenMitTempo", geladenMiB, miBProSekunde)
                : new TextBaustein("Lauf.Transfer.Geladen", geladenMiB));
        }
        if (restzeit is { } rest)
            zeilen.Add(Restzeit(rest));
        return zeilen;
    }

    public static TextBaustein Restzeit(TimeSpan rest)
    {
        // Buckets are under 60 s, then 60 to 89 s as one minute, then under 90 minutes as rounded
        // minutes (150 s gives 2.5, rounded half away from zero to 3), and otherwise whole hours,
        // at least 2.
        if (rest < TimeSpan.FromSeconds(60))
            return new TextBaustein("Lauf.Restzeit.WenigerAlsEineMinute");
        if (rest < TimeSpan.FromSeconds(90))
            return new TextBaustein("Lauf.Restzeit.Minuten.Eins", 1);
        if (rest < TimeSpan.FromMinutes(90))
        {
            var minuten = (int)Math.Round(rest.TotalMinutes, MidpointRounding.AwayFromZero);
            return new TextBaustein("Lauf.Restzeit.Minuten.", minuten);
        }
        var stunden = Math.Max(2, (int)Math.Round(rest.TotalHours, MidpointRounding.AwayFromZero));
        return new TextBaustein("Lauf.Restzeit.Stunden.", stunden);
    }

    public static string Mehrzahl(int zahl, string sprache)
    {
        int wert = Math.Abs(zahl);
        if (sprache == "ru")
        {
            // Russian forms: 1, 21, 101 give Eins but 11 and 111 give Viele; 2 to 4 and 22 to 24
            // give Wenige except 12 to 14; everything else gives Viele. Other languages
            // distinguish only 1 from the rest, and the sign is ignored.
            int hundert = wert % 100, einer = wert % 10;
            if (einer == 1 && hundert != 11) return "Eins";
            if (einer >= 2 && einer <= 4 && (hundert < 12 || hundert > 14)) return "Wenige";
            return "Viele";
        }
        return wert == 1 ? "Eins" : "Viele";
    }

    public static TextBaustein Dauer(TimeSpan dauer)
    {
        if (dauer < TimeSpan.FromSeconds(60))
        {
            // Math.Round without a mode rounds half to even, unlike the minute branches; a very
            // short duration still shows at least 1 second.
            var sekunden = Math.Max(1, (int)Math.Round(dauer.TotalSeconds));
            return new TextBaustein("Lauf.Dauer.Sekunden", sekunden);
        }
        var minuten = Math.Max(1, (int)Math.Round(dauer.TotalMinutes, MidpointRounding.AwayFromZero));
        return new TextBaustein("Lauf.Dauer.Minuten", minuten);
    }

    public static TextBaustein Gesamtdauer(TimeSpan dauer)
    {
        // Unlike Dauer, anything under a minute collapses to one key without a number.
        if (dauer < TimeSpan.FromSeconds(60))
            return new TextBaustein("Lauf.Fertig.Dauer.WenigerAlsEineMinute");
        var minuten = Math.Max(1, (int)Math.Round(dauer.TotalMinutes, MidpointRounding.AwayFromZero));
        return new TextBaustein("Lauf.Fertig.Dauer.Minuten.", minuten);
    }
}
