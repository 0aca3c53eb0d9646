/*
 * Tests three parts of the installer services through the results they expect: the overall setup
 * progress bar, the choice of where the installer file is kept, and the readers of the Guard and
 * Recovery update feeds. Komplett builds the eight-step status list of a full setup. The bar test
 * passes such lists to one Gesamtfortschritt, call after call, so each expectation depends on the
 * calls before it. Feed renders one feed as raw JSON text from a few varying fields, and both feed
 * readers get that text; Sha is the valid checksum they share.
 */
using BribeRio.Installer.Services;
using Xunit;
using S = BribeRio.Installer.Services.EinrichtungsSchrittStatus;

namespace BribeRio.Installer.Tests;

// overall setup bar (job 1), installer placement (13), Guard and Recovery feeds (14, 15)
public class AngebotTests
{
    /// <summary>
    /// Step list of a full setup in fixed order: suchen is done, sqlinstall takes the given status,
    /// percent and transfer, and the other six steps all take rest. A percent of -1 stands for no
    /// percent given, as the comment on loaded bytes below shows.
    /// </summary>
    private static SchrittStand[] Komplett(S sql, double prozent = -1, TransferStand? transfer = null, S rest = S.Ausstehend) =>
    [
        new("suchen", S.Fertig), new("sqlinstall", sql, prozent, transfer),
        new("dbanlegen", rest), new("speichern", rest), new("laufzeit", rest), new("app", rest), new("verknuepfung", rest), new("claude", rest),
    ];

    [Fact]
    public void Gesamtfortschritt_nach_Gewichten_und_nie_rueckwaerts()
    {
        var bar = new Gesamtfortschritt();
        // The expected 32 fits a weight of 2 for the finished suchen plus 60 for sqlinstall at
        // half: 2 + 60 × 0.5 = 32. The last argument compares to 9 decimal places.
        Assert.Equal(32, bar.Aktualisieren(EinrichtungsUmfang.Komplett, Komplett(S.Laeuft, 50)), 9);
        // A lower percent (10), and then an empty step list, still expect 32, so the bar keeps its
        // highest value and never falls back.
        Assert.Equal(32, bar.Aktualisieren(EinrichtungsUmfang.Komplett, Komplett(S.Laeuft, 10)), 9);
        Assert.Equal(32, bar.Aktualisieren(EinrichtungsUmfang.Komplett, []), 9);
        // loaded bytes count when no percent is given; a running step stops at 0.99
        Assert.Equal(2 + 60 * 0.75, bar.Aktualisieren(EinrichtungsUmfang.Komplett, Komplett(S.Laeuft, -1, new TransferStand(75, 100))), 9);
        // sqlinstall at 100 percent while still running, with every later step skipped, expects
        // 99, not 100. Only the next call, with sqlinstall done, expects 100.
        Assert.Equal(99, bar.Aktualisieren(EinrichtungsUmfang.Komplett, Komplett(S.Laeuft, 100, rest: S.Uebersprungen)), 9);
        Assert.Equal(100, bar.Aktualisieren(EinrichtungsUmfang.Komplett, Komplett(S.Fertig, rest: S.Uebersprungen)));
        // Clears the kept highest value; without this, the following expectation of 0 could not
        // hold after 100.
        bar.Zuruecksetzen();
        // workstation: "claude" weighs nothing, so a bar of only claude stays at 0
        Assert.Equal(0, bar.Aktualisieren(EinrichtungsUmfang.NurProgramm, [new("claude", S.Laeuft, 50)]));
    }

    /// <summary>
    /// Read in order, the rows expect the following. No running path keeps the running path. Paths
    /// differing only in case use the stable path. A build that is not a single file keeps the
    /// running path. A stable copy with the same content, or with a newer version (1.1 over 1.0),
    /// is used. The same version with other content, or no stable copy at all, is copied.
    /// </summary>
    [Theory]
    [InlineData(null, "/p/x.exe", true, false, false, null, null, InstallerAblageEntscheidung.LaufendenPfadNutzen)]
    [InlineData("/P/X.exe", "/p/x.exe", true, true, false, null, null, InstallerAblageEntscheidung.StabilenPfadNutzen)]
    [InlineData("/t/setup.exe", "/p/x.exe", false, false, false, null, null, InstallerAblageEntscheidung.LaufendenPfadNutzen)]
    [InlineData("/t/setup.exe", "/p/x.exe", true, true, true, "1.0", "1.0", InstallerAblageEntscheidung.StabilenPfadNutzen)]
    [InlineData("/t/setup.exe", "/p/x.exe", true, true, false, "1.0", "1.1", InstallerAblageEntscheidung.StabilenPfadNutzen)]
    [InlineData("/t/setup.exe", "/p/x.exe", true, true, false, "1.0", "1.0", InstallerAblageEntscheidung.Kopieren)]
    [InlineData("/t/setup.exe", "/p/x.exe", true, false, false, "1.0", null, InstallerAblageEntscheidung.Kopieren)]
    public void Installer_Ablage_Entscheidung(string? laufend, string stabil, bool einzeldatei, bool stabilDa, bool gleicherInhalt,
        string? laufendeVersion, string? stabileVersion, InstallerAblageEntscheidung entscheidung)
        => Assert.Equal(entscheidung, InstallerAblage.Entscheide(laufend, stabil, einzeldatei, stabilDa, gleicherInhalt, laufendeVersion, stabileVersion));

    /// <summary>
    /// A 64-character hex checksum in mixed case; the readers are expected to return it in lower
    /// case.
    /// </summary>
    private const string Sha = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

    /// <summary>
    /// Builds feed JSON by plain interpolation, so groesse goes in unquoted and a value given with
    /// quotes, such as "5", becomes a JSON string. The default display name is a single blank.
    /// </summary>
    private static string Feed(string produkt, string url, string sha = Sha, string groesse = "1024", string name = " ") =>
        $$"""{"produkt":"{{produkt}}","fassung":"1.2.0","anzeigename":"{{name}}","url":"{{url}}","sha256":"{{sha}}","groesse":{{groesse}}}""";

    [Fact]
    public void Guard_Feed_wird_gelesen_und_geprueft()
    {
        var gut = GuardFeedLeser.Deuten(Feed("BribeRio Guard", "https://updates-secondary.example/guard/g.zip"));
        Assert.Equal(GuardFeedLage.Bereit, gut.Lage);
        Assert.Equal(Sha.ToLowerInvariant(), gut.Feed!.Sha256);
        // The feed's blank name is still expected to give a non-blank Anzeigename after reading.
        Assert.False(string.IsNullOrWhiteSpace(gut.Feed.Anzeigename));
        // Product names are compared with case: BribeRio guard is rejected as Inhalt.
        Assert.Equal(GuardFeedLeser.Gruende.Inhalt, GuardFeedLeser.Deuten(Feed("BribeRio guard", "https://updates-secondary.example/guard/g.zip")).Grund);
        // A download on the other host gives FremdeAdresse, and a three-character checksum gives
        // OhnePruefsumme.
        Assert.Equal(GuardFeedLeser.Gruende.FremdeAdresse, GuardFeedLeser.Deuten(Feed("BribeRio Guard", "https://updates-primary.example/guard/g.zip")).Grund);
        Assert.Equal(GuardFeedLeser.Gruende.OhnePruefsumme, GuardFeedLeser.Deuten(Feed("BribeRio Guard", "https://updates-secondary.example/guard/g.zip", sha: "abc")).Grund);
        // 1073741825 is one byte above 1 GiB (1073741824) and is rejected. The next line rejects a
        // size sent as a JSON string as well.
        Assert.Equal(GuardFeedLeser.Gruende.Inhalt, GuardFeedLeser.Deuten(Feed("BribeRio Guard", "https://updates-secondary.example/guard/g.zip", groesse: "1073741825")).Grund);
        Assert.Equal(GuardFeedLeser.Gruende.Inhalt, GuardFeedLeser.Deuten(Feed("BribeRio Guard", "https://updates-secondary.example/guard/g.zip", groesse: "\"5\"")).Grund);
    }

    [Fact]
    public async Task Recovery_Feed_wird_gelesen_und_geprueft()
    {
        var gut = RecoveryFeedLeser.Deuten(Feed("BribeRio Recovery", "https://updates-secondary.example/recovery/r.zip", name: "Recovery 1.2"));
        Assert.Equal((RecoveryFeedLage.Bereit, "Recovery 1.2"), (gut.Lage, gut.Feed!.Anzeigename));
        // A size of 0 is rejected too, and a given display name is kept as written.
        Assert.Equal(RecoveryFeedLeser.Gruende.Inhalt, RecoveryFeedLeser.Deuten(Feed("BribeRio Recovery", "https://updates-secondary.example/recovery/r.zip", groesse: "0")).Grund);
        // a feed whose signature fails loads as null: rejected, not thrown
        Assert.Equal(RecoveryFeedLeser.Gruende.Inhalt, (await RecoveryFeedLeser.LadenAsync(_ => Task.FromResult<string?>(null), CancellationToken.None)).Grund);
        // A network failure thrown by the loader gives NichtGeprueft instead of an exception. This
        // is set apart from a null feed, which counts as Inhalt.
        Assert.Equal(RecoveryFeedLage.NichtGeprueft, (await RecoveryFeedLeser.LadenAsync(_ => throw new HttpRequestException(), CancellationToken.None)).Lage);
    }
}
