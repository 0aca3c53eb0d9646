/*
 * Covers the auto-update decision for each situation, when a version rejected for its checksum
 * stays locked, which feed URLs are allowed and ECDsa P-384 signature checking of the feed. It
 * also checks that a download cut off short of its announced length raises an IOException and
 * leaves no file behind.
 */
using System.Security.Cryptography;
using BribeRio.SharedModels.Update;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class UpdateTests
{
    /// <summary>
    /// The baseline is installed 1.0.0, feed 2.0.0 from an allowed URL with a checksum and a normal
    /// single start; each test changes one aspect.
    /// </summary>
    private static AutoUpdateLage Lage(string feed = "2.0.0", string gesperrt = "", string bereit = "") =>
        new(OptionAn: true, Installiert: "1.0.0", FeedVersion: feed, FeedUrl: "https://updates-primary.example/updates/p.zip",
            LaeuftAusInstallationsordner: true, Sonderstart: false, AndereInstanzLaeuft: false,
            GesperrteVersion: gesperrt, BereitVersion: bereit, FeedHatPruefsumme: true);

    [Fact]
    public void AutoUpdateRegel_Entscheide_JeLage()
    {
        // No newer version means nothing is done.
        Assert.Equal(AutoUpdateEntscheidung.Nichts, AutoUpdateRegel.Entscheide(Lage(feed: "1.0.0")));
        Assert.Equal(AutoUpdateEntscheidung.ImHintergrundLaden, AutoUpdateRegel.Entscheide(Lage()));
        // A feed URL outside the allowed sources only shows the update.
        Assert.Equal(AutoUpdateEntscheidung.NurAnzeigen, AutoUpdateRegel.Entscheide(Lage() with { FeedUrl = "https://anderswo.example/updates/p.zip" }));
        // "v2.0" matches 2.0.0, so the "v" prefix and the missing patch part do not stop
        // installing at once.
        Assert.Equal(AutoUpdateEntscheidung.JetztInstallieren, AutoUpdateRegel.Entscheide(Lage(bereit: "v2.0")));
        // While another instance runs, a ready update is only shown.
        Assert.Equal(AutoUpdateEntscheidung.NurAnzeigen, AutoUpdateRegel.Entscheide(Lage(bereit: "2.0.0") with { AndereInstanzLaeuft = true }));
        // Eine wegen Pruefsumme verworfene Fassung wird nie installiert, auch wenn sie bereitliegt.
        Assert.Equal(AutoUpdateEntscheidung.NurAnzeigen, AutoUpdateRegel.Entscheide(Lage(gesperrt: "2.0.0", bereit: "2.0.0")));
    }

    [Fact]
    public void AutoUpdateRegel_GesperrtNachStart_NurSolangeNeuer()
    {
        // The lock stays while the locked version is newer than the installed one and is dropped
        // once the installed version has caught up.
        Assert.Equal("2.0.0", AutoUpdateRegel.GesperrtNachStart("2.0.0", "1.9.9"));
        Assert.Null(AutoUpdateRegel.GesperrtNachStart("2.0.0", "2.0.0"));
    }

    /// <summary>
    /// The host is compared without regard to case, but plain http, an explicit port, a differently
    /// cased path or user info before the host are all rejected.
    /// </summary>
    [Theory]
    [InlineData("https://UPDATES-SECONDARY.example/updates/p.zip", true)]
    [InlineData("http://updates-primary.example/updates/p.zip", false)]
    [InlineData("https://updates-primary.example:8443/updates/p.zip", false)]
    [InlineData("https://updates-primary.example/Updates/p.zip", false)]
    [InlineData("https://ich@updates-primary.example/updates/p.zip", false)]
    public void UpdateQuelle_IstErlaubt_NurVertrauteQuellen(string url, bool erlaubt) =>
        Assert.Equal(erlaubt, UpdateQuelle.IstErlaubt(url));

    [Fact]
    public void UpdateFeedSignatur_IstEcht_NurUnveraendertMitBekanntemSchluessel()
    {
        // A fresh key pair whose public point is passed as Base64 X and Y coordinates.
        using var schluessel = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var q = schluessel.ExportParameters(false).Q;
        var herausgeber = new[] { new UpdateHerausgeber(Convert.ToBase64String(q.X!), Convert.ToBase64String(q.Y!)) };
        var inhalt = "{\"version\":\"2.0.0\"}"u8.ToArray();
        var signatur = schluessel.SignData(inhalt, HashAlgorithmName.SHA384, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The fixed-length r‖s signature is sent as URL-safe Base64 without padding and with a
        // trailing newline, and the check still has to accept it.
        var urlSicher = Convert.ToBase64String(signatur).Replace('+', '-').Replace('/', '_').TrimEnd('=') + "\n";

        Assert.True(UpdateFeedSignatur.IstEcht(inhalt, urlSicher, herausgeber));
        // The built-in publisher list does not contain the fresh key, so the same signature is
        // rejected.
        Assert.False(UpdateFeedSignatur.IstEcht(inhalt, urlSicher, UpdateFeedSignatur.Herausgeber));
        // Flipping one bit of the content invalidates the signature.
        inhalt[0] ^= 1;
        Assert.False(UpdateFeedSignatur.IstEcht(inhalt, urlSicher, herausgeber));
    }

    [Fact]
    public async Task UpdateQuelle_LadeAsync_VerwirftAbgeschnittenenDownload()
    {
        // A fresh temporary folder, deleted with its contents in finally.
        var ordner = Directory.CreateTempSubdirectory().FullName;
        using var http = new HttpClient(new AbgeschnittenHandler());
        try
        {
            await Assert.ThrowsAsync<IOException>(() => UpdateQuelle.LadeAsync(
                http, "https://updates-primary.example/updates/p.zip", Path.Combine(ordner, "p.zip"), null, CancellationToken.None));
            Assert.Empty(Directory.GetFiles(ordner)); // neither the target nor the .teil file
        }
        finally { Directory.Delete(ordner, true); }
    }

    // 3 of the 10 announced bytes arrive
    private sealed class AbgeschnittenHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage anfrage, CancellationToken ct)
        {
            var inhalt = new ByteArrayContent([1, 2, 3]);
            // Content is three bytes but the header announces ten, so the reader sees the stream
            // end early.
            inhalt.Headers.ContentLength = 10;
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = inhalt });
        }
    }
}
