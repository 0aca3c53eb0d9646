using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Services;

/// <summary>
/// Der Fortschrittstext als Bausteine, die erst die benutzte Sprache in Sätze fasst. Die Mehrzahlform hängt von der Sprache ab: die Russische rechnet anders als die Deutsche.
/// </summary>
public static class LaufTexte
{
    /// <summary>Das binäre Megabyte (2^20 Byte), in dem die Oberfläche Größen und Tempo zeigt.</summary>
    private const double Mebibyte = 1048576.0;

    /// <summary>
    /// Den Fortschritt eines Aufkommens als Bausteine: geladene Mebibyte, bei bekanntem Umfang auch die gesamten, das Tempo, sobald eines gemessen ist, und
    /// die restliche Zeit, wo sie mitgegeben wird. Ohne geladene Bytes bleibt die Liste leer.
    /// </summary>
    /// <param name="transfer">Das Aufkommen des Laufs, <c>null</c> ohne Messung.</param>
    /// <param name="restzeit">Die geschätzte restliche Zeit bis zum Ende, wo eine entsteht.</param>
    public static IReadOnlyList<TextBaustein> Transfer(TransferStand? transfer, TimeSpan? restzeit)
    {
        // Stays empty when nothing has been loaded yet, so no transfer text and no remaining time
        // appear before the first byte.
        var teile = new List<TextBaustein>();
        if (transfer is null || transfer.Geladen <= 0) return teile;
        // Rounded to whole MiB, so 3,145,728 bytes shows 3, and anything under half a MiB shows 0.
        var geladen = Math.Round(transfer.Geladen / Mebibyte);
        // One decimal place: 1,572,864 bytes per second shows 1.5.
        var tempo = Math.Round(transfer.BytesProSekunde / Mebibyte, 1);
        // The rate is tested on raw bytes, not on the rounded value, so a very slow rate still
        // picks the with-rate text and shows 0.
        var mitTempo = transfer.BytesProSekunde > 0;
        // A total of zero or less means the size is unknown, so only the loaded amount is shown.
        if (transfer.Gesamt > 0)
        {
            var gesamt = Math.Round(transfer.Gesamt / Mebibyte);
            teile.Add(mitTempo ? new TextBaustein("Lauf.Transfer.VonCaMitTempo", geladen, gesamt, tempo) : new TextBaustein("Lauf.Transfer.VonCa", geladen, gesamt));
        }
        else
        {
            teile.Add(mitTempo ? new TextBaustein("Lauf.Transfer.GeladenMitTempo", geladen, tempo) : new TextBaustein("Lauf.Transfer.Geladen", geladen));
        }
        if (restzeit is { } rest) teile.Add(Restzeit(rest));
        return teile;
    }

    /// <summary>Eine restliche Zeit als Baustein: unter einer Minute ohne Zahl, bis anderthalb Stunden in gerundeten Minuten, danach in Stunden, mindestens zwei.</summary>
    public static TextBaustein Restzeit(TimeSpan rest)
    {
        // The zones join without gaps: under 60 s there is no number, 60–89 s is fixed at one
        // minute, and under 90 min uses rounded minutes.
        if (rest < TimeSpan.FromSeconds(60)) return new TextBaustein("Lauf.Restzeit.WenigerAlsEineMinute");
        if (rest < TimeSpan.FromSeconds(90)) return new TextBaustein("Lauf.Restzeit.Minuten.Eins", 1);
        if (rest < TimeSpan.FromMinutes(90)) { var minuten = (int)Math.Round(rest.TotalMinutes, MidpointRounding.AwayFromZero); return new TextBaustein("Lauf.Restzeit.Minuten.", minuten); }
        // 150 min is 2.5 h, which rounds to 3. The floor of two keeps the hour form from ever
        // saying one hour.
        var stunden = Math.Max(2, (int)Math.Round(rest.TotalHours, MidpointRounding.AwayFromZero));
        return new TextBaustein("Lauf.Restzeit.Stunden.", stunden);
    }

    /// <summary>
    /// Die Mehrzahlform einer Zahl in einer Sprache: im Deutschen genügen Eins und Viele, im Russischen hängen Eins und Wenige an der Endziffer,
    /// mit der Elf als Ausnahme der Eins und der Zwölf bis Vierzehn als Ausnahme der Wenigen.
    /// </summary>
    public static string Mehrzahl(int zahl, string sprache)
    {
        var n = Math.Abs(zahl);
        // Every language except "ru" uses the two-form rule, so 0 and 2 both give "Viele".
        if (sprache != "ru") return n == 1 ? "Eins" : "Viele";
        // Worked numbers: 21 gives Eins, 11 gives Viele, 22 gives Wenige, 12 gives Viele and 0
        // gives Viele. Math.Abs throws OverflowException for int.MinValue.
        var mod100 = n % 100; var mod10 = n % 10;
        if (mod10 == 1 && mod100 != 11) return "Eins";
        if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)) return "Wenige";
        return "Viele";
    }

    /// <summary>Eine Dauer als Baustein: Sekunden bis zu einer Minute, dann gerundete Minuten, jeweils mindestens eine.</summary>
    public static TextBaustein Dauer(TimeSpan dauer) => dauer < TimeSpan.FromSeconds(60)
        ? new TextBaustein("Lauf.Dauer.Sekunden", Math.Max(1, (int)Math.Round(dauer.TotalSeconds)))
        : new TextBaustein("Lauf.Dauer.Minuten", Math.Max(1, (int)Math.Round(dauer.TotalMinutes, MidpointRounding.AwayFromZero)));

    /// <summary>
    /// Die Gesamtzeit als Baustein: unter einer Minute ein Satz ohne Zahl, darüber gerundete Minuten, mindestens eine.
    /// </summary>
    public static TextBaustein Gesamtdauer(TimeSpan dauer) => dauer < TimeSpan.FromSeconds(60)
        ? new TextBaustein("Lauf.Fertig.Dauer.WenigerAlsEineMinute")
        : new TextBaustein("Lauf.Fertig.Dauer.Minuten.", Math.Max(1, (int)Math.Round(dauer.TotalMinutes, MidpointRounding.AwayFromZero)));
}
