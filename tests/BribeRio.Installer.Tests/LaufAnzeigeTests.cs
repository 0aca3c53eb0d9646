/*
 * Checks the pure helpers behind the run screen. These are the transfer speed meter and its
 * remaining-time estimate, the smoothing of that estimate, and clock and transfer texts built as
 * key-plus-value parts. They also include the Russian plural choice, the percentage ranges of
 * setup phases and the reading of a step's free-text detail into a text part. The tests compare
 * text parts by key and values, not by rendered text.
 */
using BribeRio.Installer.Services;
using Xunit;

namespace BribeRio.Installer.Tests;

// what the run screen shows while a step loads and installs (jobs 1, 4, 7, 8)
public class LaufAnzeigeTests
{
    private const long MB = 1024 * 1024;

    /// <summary>
    /// Compares key and value list, not the instances themselves.
    /// </summary>
    private static void Gleich(TextBaustein erwartet, TextBaustein ist)
    {
        Assert.Equal(erwartet.Schluessel, ist.Schluessel);
        Assert.Equal(erwartet.Werte, ist.Werte);
    }

    [Fact]
    public void Tempo_und_Restzeit_eines_Downloads()
    {
        var tempo = new TempoMesser();
        tempo.Probe(TimeSpan.Zero, 0);
        // Two samples: 10 MB in 5 s gives 2 MB per second.
        tempo.Probe(TimeSpan.FromSeconds(5), 10 * MB);
        Assert.Equal(2.0 * MB, tempo.BytesProSekunde);
        // 2100 left at 1000 per second is 2.1 s, and 3 s is expected, so partial seconds round up.
        Assert.Equal(TimeSpan.FromSeconds(3), TempoMesser.Restzeit(0, 2100, 1000));
    }

    [Fact]
    public void Tempo_Fenster_und_Grenzen()
    {
        // Samples older than 5 s drop out of the window.
        var tempo = new TempoMesser(TimeSpan.FromSeconds(5));
        tempo.Probe(TimeSpan.Zero, 0);
        // The samples span only 0.4 s, too short for a speed.
        tempo.Probe(TimeSpan.FromSeconds(0.4), 100);
        Assert.Equal(0, tempo.BytesProSekunde); // under half a second
        tempo.Probe(TimeSpan.FromSeconds(10.4), 1100); // the sample at 0 falls out, two stay
        // (1100 − 100) / (10.4 − 0.4) = 100 bytes per second.
        Assert.Equal(100, tempo.BytesProSekunde, 6);
        tempo.Probe(TimeSpan.FromSeconds(20), 50); // shrinking count
        // A falling byte count gives 0, not a negative speed.
        Assert.Equal(0, tempo.BytesProSekunde);
        // More loaded than the total gives no time.
        Assert.Null(TempoMesser.Restzeit(200, 100, 1000));
        // 86401 bytes at 1 per second is just over a day, which gives no time.
        Assert.Null(TempoMesser.Restzeit(0, 86401, 1));
    }

    [Fact]
    public void Restzeit_wird_nach_20_Sekunden_geglaettet()
    {
        var t0 = new DateTime(2026, 1, 1);
        var glaettung = new RestzeitGlaettung();
        // The first estimate alone returns nothing.
        Assert.Null(glaettung.Melde(t0, TimeSpan.FromSeconds(100)));
        // A negative estimate 10 s later still returns nothing.
        Assert.Null(glaettung.Melde(t0.AddSeconds(10), TimeSpan.FromSeconds(-5)));
        // From 20 s on a value comes back, 90 s rather than the raw 60 s.
        Assert.Equal(TimeSpan.FromSeconds(90), glaettung.Melde(t0.AddSeconds(20), TimeSpan.FromSeconds(60)));
        glaettung.Zuruecksetzen();
        // After a reset, null estimates return nothing, even 30 s apart.
        Assert.Null(glaettung.Melde(t0.AddSeconds(40), null));
        Assert.Null(glaettung.Melde(t0.AddSeconds(70), null));
    }

    [Fact]
    public void Uhr_des_Transferfensters()
        => Assert.Equal(("3:07", "1:03:07"), (TransferText.Uhr(TimeSpan.FromSeconds(187)), TransferText.Uhr(TimeSpan.FromSeconds(3787))));

    [Fact]
    public void Transferzeile_als_Bausteine()
    {
        // This stand yields no parts at all.
        Assert.Empty(LaufTexte.Transfer(new TransferStand(0, 100, 5), TimeSpan.FromMinutes(5)));
        // 3 MB loaded with a total of 0 gives two parts: loaded with speed (3.0 and 0.0) and "less
        // than a minute" for 30 s.
        var teile = LaufTexte.Transfer(new TransferStand(3 * MB, 0, 1), TimeSpan.FromSeconds(30));
        Assert.Equal(2, teile.Count);
        Gleich(new TextBaustein("Lauf.Transfer.GeladenMitTempo", 3.0, 0.0), teile[0]);
        Gleich(new TextBaustein("Lauf.Restzeit.WenigerAlsEineMinute"), teile[1]);
        // Just under half a MB shows as 0.0 against 60.0; with no remaining time only one part
        // comes back.
        var mitGesamt = LaufTexte.Transfer(new TransferStand(MB / 2 - 1, 60 * MB), null);
        Gleich(new TextBaustein("Lauf.Transfer.VonCa", 0.0, 60.0), Assert.Single(mitGesamt));
    }

    /// <summary>
    /// 75 s falls in the minutes zone with count 1.
    /// </summary>
    [Theory]
    [InlineData(75, "Lauf.Restzeit.Minuten.Eins", 1)]
    [InlineData(5460, "Lauf.Restzeit.Stunden.", 2)] // 91 min: at least two hours
    public void Restzeit_Zonen(int sekunden, string schluessel, int zahl)
        => Gleich(new TextBaustein(schluessel, zahl), LaufTexte.Restzeit(TimeSpan.FromSeconds(sekunden)));

    /// <summary>
    /// Russian plural choice: 21 takes the one form, 22 the few form, 11 and 12 the many form.
    /// </summary>
    [Theory]
    [InlineData(21, "ru", "Eins")]
    [InlineData(11, "ru", "Viele")]
    [InlineData(22, "ru", "Wenige")]
    [InlineData(12, "ru", "Viele")]
    public void Mehrzahlform(int zahl, string sprache, string form)
        => Assert.Equal(form, LaufTexte.Mehrzahl(zahl, sprache));

    [Fact]
    public void Phasen_der_Laufzeitpakete_und_des_SqlSetups()
    {
        // Package 1 of 3 spans 33 to 66.
        var paket = SchrittPhasen.LaufzeitPaket(1, 3);
        Assert.Equal((33.0, 66.0), (paket.Von, paket.Bis), Toleranz);
        // Loading takes the first 40 % of the package: 33 + 0.4 × 33 = 46.2.
        var laden = SchrittPhasen.LaufzeitLaden(paket);
        Assert.Equal((33.0, 46.2), (laden.Von, laden.Bis), Toleranz);
        // Index 7 is clamped to the last package, 66 to 99.
        var letztes = SchrittPhasen.LaufzeitPaket(7, 3); // index clamped
        Assert.Equal((66.0, 99.0), (letztes.Von, letztes.Bis), Toleranz);
        Assert.Equal(new Teilphase(0, 99), SchrittPhasen.LaufzeitPaket(0, 1));
        // SQL setup progress is clamped into 46 to 99.
        Assert.Equal(46, SchrittPhasen.SqlSetup.Bei(-1));
        Assert.Equal(99, SchrittPhasen.SqlSetup.Bei(150));
        // After the typical duration the unpacking phase stands at 40 + 6 × (1 − e⁻¹) ≈ 43.79; at
        // zero time it is at 40.
        Assert.Equal(40 + 6 * (1 - Math.Exp(-1)), SchrittPhasen.SqlEntpacken.NachZeit(SchrittPhasen.SqlEntpackenTypisch, SchrittPhasen.SqlEntpackenTypisch), 9);
        Assert.Equal(40, SchrittPhasen.SqlEntpacken.NachZeit(TimeSpan.Zero, SchrittPhasen.SqlEntpackenTypisch));
    }

    /// <summary>
    /// Tuple comparer with a 1e-9 tolerance for values like 46.2 that come from floating-point
    /// arithmetic.
    /// </summary>
    private static readonly IEqualityComparer<(double, double)> Toleranz =
        EqualityComparer<(double, double)>.Create((a, b) => Math.Abs(a.Item1 - b.Item1) < 1e-9 && Math.Abs(a.Item2 - b.Item2) < 1e-9);

    /// <summary>
    /// Each detail text maps to a key and values; surrounding spaces are ignored, and numbers and
    /// names are taken out of the text.
    /// </summary>
    [Theory]
    [InlineData("  installiert  ", "Lauf.Detail.Installiert")]
    [InlineData("keiner gefunden", "Lauf.Detail.KeinerGefunden")]
    [InlineData("Rollback läuft", "Lauf.Detail.Rollback")]
    [InlineData("12,5 / 300 MB", "Lauf.Detail.MbVonMb", 12.5, 300.0)]
    [InlineData("40 MB heruntergeladen (gesamt)", "Lauf.Detail.MbGeladen", 40.0)]
    [InlineData("SQLEXPRESS (Datenbank vorhanden)", "Lauf.Detail.GefundenMitDatenbank", "SQLEXPRESS")]
    [InlineData("BRIO gefunden", "Lauf.Detail.Gefunden", "BRIO")]
    [InlineData(".NET 10 wird geladen …", "Lauf.Detail.PaketLaden", ".NET 10")]
    [InlineData("wird installiert …", "Lauf.Detail.WirdInstalliert")]
    [InlineData("Desktop wird installiert …", "Lauf.Detail.PaketInstallieren", "Desktop")]
    public void Detailtext_wird_Baustein(string text, string schluessel, params object[] werte)
    {
        var detail = SchrittDetailDeutung.Deute(text);
        Assert.NotNull(detail);
        Gleich(new TextBaustein(schluessel, werte), detail.Text);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("installiert - Neustart empfohlen")] // hyphen, not the en dash
    public void Unbekannter_Detailtext_gibt_keinen_Baustein(string? text)
        => Assert.Null(SchrittDetailDeutung.Deute(text));
}
