using BribeRio.Installer.Services;
using Xunit;

namespace BribeRio.Installer.Tests;

/// <summary>Setup scope, error cards, app/installer state and repair source (jobs 1, 4, 6, 11, 13).</summary>
public class RegelnTests
{
    [Fact]
    public void Fehlerkarte_deutet_Exitcode_im_Diensttext()
    {
        var bild = FehlerDeutung.Deuten("sqlinstall", "Setup endete mit Exit code: 1618");
        Assert.Equal(new FehlerBild(FehlerArt.AndereInstallation, "sqlinstall", "OO-SQL-1618", false), bild);
    }

    [Theory]
    // 3010 is success with restart, checked before any mapping
    [InlineData("sqlinstall", "", 3010, FehlerArt.NeustartAusstehend, "OO-SQL-3010", true)]
    // hex read as uint: 0xFFFFFFFE is -2 (Abgebrochen), printed as eight hex digits
    [InlineData("sqlinstall", "code: 0xFFFFFFFE", null, FehlerArt.Abgebrochen, "OO-SQL-FFFFFFFE", false)]
    // an unmapped code falls back to the text but stays in the support code
    [InlineData("app", "exit code 7, SHA-256 stimmt nicht", null, FehlerArt.DownloadUnvollstaendig, "OO-APP-7", false)]
    // first text rule wins: "abgebrochen" before internet
    [InlineData("app", "Download abgebrochen", null, FehlerArt.Abgebrochen, "OO-APP-18", false)]
    [InlineData("sqlinstall", "Internet service down", null, FehlerArt.KeinInternet, "OO-SQL-10", false)]
    [InlineData("sqlinstall", "Dienst antwortet nicht", null, FehlerArt.DienstStartetNicht, "OO-SQL-16", false)]
    // unknown step: support code "LAUF", no text: Unbekannt (99)
    [InlineData("xyz", "", null, FehlerArt.Unbekannt, "OO-LAUF-99", false)]
    public void Fehlerdeutung_Regeln(string schritt, string text, int? code, FehlerArt art, string fehlercode, bool erfolg)
    {
        var bild = FehlerDeutung.Deuten(schritt, text, code);
        Assert.Equal((art, fehlercode, erfolg), (bild.Art, bild.Code, bild.IstErfolg));
        Assert.Equal(FehlerDeutung.IstBekannterSchritt(schritt) ? schritt : "", bild.Schritt);
    }

    [Theory]
    [InlineData(EinrichtungsUmfang.NurProgramm, true, 115, 1, 3)]
    [InlineData(EinrichtungsUmfang.Komplett, true, 115, 2, 5)]
    [InlineData(EinrichtungsUmfang.Komplett, false, 420, 5, 15)]
    public void Umfang_nach_Wahl_und_vorhandenem_Sql(EinrichtungsUmfang umfang, bool sql, int mb, int von, int bis)
        => Assert.Equal(new UmfangMenge(mb, von, bis), UmfangAngaben.Fuer(umfang, sql));

    [Theory]
    [InlineData(false, false, "3.1", "3.2", AppStand.NichtInstalliert)]
    [InlineData(true, false, null, null, AppStand.Laedt)]
    [InlineData(true, true, "3.1", " ", AppStand.Laedt)]
    [InlineData(false, true, "3.1", null, AppStand.FeedFehlt)]
    [InlineData(false, true, "3.9", "3.10", AppStand.UpdateVerfuegbar)]
    [InlineData(false, true, "3.10", "3.10", AppStand.Aktuell)]
    public void AppStand_Regeln(bool laedt, bool installiert, string? version, string? feed, AppStand stand)
        => Assert.Equal(stand, VerwaltungsRegeln.AppStandErmitteln(laedt, installiert, version, feed));

    [Theory]
    [InlineData("1.0", null, true, InstallerStand.Unbekannt)]
    [InlineData("1.2", "1.2", true, InstallerStand.Aktuell)]
    [InlineData("1.2", "1.10", true, InstallerStand.Selbstupdate)]
    [InlineData("1.2", "1.10", false, InstallerStand.NeuAufWebsite)]
    public void InstallerStand_Regeln(string eigen, string? feed, bool selbst, InstallerStand stand)
        => Assert.Equal(stand, VerwaltungsRegeln.InstallerStandErmitteln(eigen, feed, selbst));

    [Theory]
    [InlineData("", "1.0", false)]
    [InlineData("1.0", "", true)]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.9", "1.10", false)]
    public void Installerupdate_nach_Versionsnummer(string feed, string eigen, bool neuer)
    {
        Assert.Equal(neuer, InstallerVersionCheck.IsUpdateAvailable(feed, eigen));
        Assert.False(InstallerVersionCheck.SelbstupdateAnbieten(feed, eigen, laeuftAlsEinzeldatei: true));
    }

    [Theory]
    [InlineData("3.19", "3.19.0", true)]
    [InlineData(" beta ", "BETA", true)]
    [InlineData("3.19", "3.19a", false)]
    [InlineData(null, "3.19", false)]
    public void GleicheVersion_Regeln(string? a, string b, bool gleich)
        => Assert.Equal(gleich, VerwaltungsRegeln.GleicheVersion(a!, b));

    [Fact]
    public void Reparatur_waehlt_die_installierte_Fassung()
    {
        // feed package of exactly the installed version, with its hash
        Assert.Equal(new VerwaltungsRegeln.ReparaturQuelle("f.zip", "abc", "3.19.0", true),
            VerwaltungsRegeln.ReparaturQuelleWaehlen("3.19", " 3.19.0 ", "f.zip", "abc", false));
        // other feed version: the installed one from the storage, without hash
        Assert.Equal(new VerwaltungsRegeln.ReparaturQuelle(VerwaltungsRegeln.PaketAblage + "BribeRio_3.18.zip", null, "3.18", true),
            VerwaltungsRegeln.ReparaturQuelleWaehlen(" 3.18 ", "3.19", "f.zip", "abc", true));
        // not fetchable, or free text: the feed package, flagged as another version
        Assert.Equal(new VerwaltungsRegeln.ReparaturQuelle("f.zip", "abc", "3.19", false),
            VerwaltungsRegeln.ReparaturQuelleWaehlen("3.18", "3.19", "f.zip", "abc", false));
        Assert.Null(VerwaltungsRegeln.ReparaturQuelleWaehlen("beta", null, null, null, true));
    }

    [Fact]
    public void Gespeicherte_Verbindung_nur_mit_ConnectionString()
    {
        var ordner = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.Null(VerwaltungsRegeln.GespeicherteVerbindungLesen(ordner));
            var datei = Path.Combine(ordner, "local_sql.json");
            File.WriteAllText(datei, """{"ConnectionString":"Server=.\\BRIO","InstanceName":"BRIO"}""");
            Assert.Equal("BRIO", VerwaltungsRegeln.GespeicherteVerbindungLesen(ordner)?.InstanceName);
            File.WriteAllText(datei, """{"ConnectionString":" ","InstanceName":"BRIO"}""");
            Assert.Null(VerwaltungsRegeln.GespeicherteVerbindungLesen(ordner));
            File.WriteAllText(datei, "kein json");
            Assert.Null(VerwaltungsRegeln.GespeicherteVerbindungLesen(ordner));
        }
        finally { Directory.Delete(ordner, true); }
    }

    [Fact]
    public void Signaturpruefung_lehnt_fehlende_Datei_ab()
    {
        Assert.False(SignaturPruefung.IstMicrosoftSigniert(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe"), out var grund));
        Assert.Equal("Datei fehlt", grund);
    }
}
