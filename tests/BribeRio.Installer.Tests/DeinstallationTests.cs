using BribeRio.Installer.Services;
using Xunit;

namespace BribeRio.Installer.Tests;

/// <summary>Uninstall (job 17): step order, Pflicht steps, point of no return, restart and the SQL-instance rule.</summary>
public class DeinstallationTests
{
    private static readonly DeinstallationsAusgang Ok = DeinstallationsAusgang.Erledigt("ok");

    /// <summary>Every action answers Ok and notes its step; <paramref name="anders"/> answers for a step in its place.</summary>
    private static DeinstallationsAktionen Aktionen(List<string> lauf, Func<string, CancellationToken, DeinstallationsAusgang>? anders = null,
        List<bool>? registry = null, List<string>? sql = null)
    {
        DeinstallationsAusgang A(string s, CancellationToken ct = default) { lauf.Add(s); return anders?.Invoke(s, ct) ?? Ok; }
        return new DeinstallationsAktionen
        {
            AppBeendenAsync = ct => Task.FromResult(A("beenden", ct)),
            ProgrammLoeschenAsync = ct => Task.FromResult(A("programm", ct)),
            VerknuepfungenLoeschen = () => A("verknuepfungen"),
            EintragLoeschen = () => A("eintrag"),
            SchnittstelleAbbauenAsync = ct => Task.FromResult(A("schnittstelle", ct)),
            SqlServerLoeschenAsync = (instanz, _, ct) => { sql?.Add(instanz); return Task.FromResult(A("sql", ct)); },
            DatenLoeschenAsync = ct => Task.FromResult(A("daten", ct)),
            InstallerLoeschenAsync = ct => Task.FromResult(A("installer", ct)),
            RegistryAufraeumen = geht => { registry?.Add(geht); return A("registry"); },
        };
    }

    [Fact]
    public async Task Deinstallation_mit_allen_Optionen_laeuft_alle_Schritte_in_Reihenfolge()
    {
        var lauf = new List<string>(); var registry = new List<bool>(); var sql = new List<string>();
        var d = new Deinstallation(new DeinstallationsOptionen { SqlInstanz = "BRIO", DatenBehalten = false, SchnittstelleEntfernen = true },
            Aktionen(lauf, registry: registry, sql: sql));
        var unumkehrbar = 0;
        d.UnumkehrbarGeworden += () => unumkehrbar++;

        Assert.Equal(DeinstallationsGesamt.Erfolg, await d.AusfuehrenAsync(CancellationToken.None));
        string[] reihe = ["beenden", "programm", "verknuepfungen", "eintrag", "schnittstelle", "sql", "daten", "installer", "registry"];
        Assert.Equal(reihe, lauf);
        Assert.Equal(reihe, d.Schritte.Select(s => s.Schluessel));
        Assert.Equal(["BRIO"], sql);
        Assert.Equal([true], registry);
        Assert.Equal(100, d.Prozent);
        Assert.Equal(1, unumkehrbar);
        Assert.False(d.NeustartNoetig);
    }

    [Fact]
    public void Ohne_Optionen_sechs_Schritte()
        => Assert.Equal(["beenden", "programm", "verknuepfungen", "eintrag", "installer", "registry"],
            new Deinstallation(new DeinstallationsOptionen { SqlInstanz = " " }, new DeinstallationsAktionen()).Schritte.Select(s => s.Schluessel));

    [Fact]
    public async Task Scheitert_ein_Pflichtschritt_endet_der_Lauf()
    {
        var lauf = new List<string>();
        var d = new Deinstallation(new DeinstallationsOptionen(),
            Aktionen(lauf, (s, _) => s == "beenden" ? DeinstallationsAusgang.Fehler("läuft noch") : null!));
        Assert.Equal(DeinstallationsGesamt.Gescheitert, await d.AusfuehrenAsync(CancellationToken.None));
        Assert.Equal(["beenden"], lauf);
        Assert.False(d.Unumkehrbar);
        Assert.Equal(EinrichtungsSchrittStatus.Fehler, d.Schritt("beenden").Status);

        // an exception counts as a failure of its step
        d = new Deinstallation(new DeinstallationsOptionen(), Aktionen(lauf, (s, _) => s == "programm" ? throw new IOException("Datei gesperrt") : null!));
        Assert.Equal(DeinstallationsGesamt.Gescheitert, await d.AusfuehrenAsync(CancellationToken.None));
        Assert.Equal("Datei gesperrt", d.Schritt("programm").Meldung);
        Assert.True(d.Unumkehrbar);
    }

    [Fact]
    public async Task Fehler_eines_freiwilligen_Schritts_gibt_Hinweise_und_Registry_erfaehrt_es()
    {
        var lauf = new List<string>(); var registry = new List<bool>();
        var d = new Deinstallation(new DeinstallationsOptionen(), Aktionen(lauf, (s, _) => s switch
        {
            "installer" => new DeinstallationsAusgang(false, "gesperrt", BeimNeustart: true),
            "eintrag" => DeinstallationsAusgang.Nichts("kein Eintrag"),
            _ => null!,
        }, registry));
        Assert.Equal(DeinstallationsGesamt.MitHinweisen, await d.AusfuehrenAsync(CancellationToken.None));
        Assert.Equal(6, lauf.Count);
        Assert.Equal([false], registry);
        Assert.Equal(EinrichtungsSchrittStatus.Uebersprungen, d.Schritt("eintrag").Status);
        Assert.False(d.NeustartNoetig); // only the failed step asked for a restart
    }

    [Fact]
    public async Task Abbruch_vor_dem_Programmschritt_ab_dort_laeuft_alles_zu_Ende()
    {
        using var cts = new CancellationTokenSource();
        var lauf = new List<string>();
        var d = new Deinstallation(new DeinstallationsOptionen(), Aktionen(lauf, (s, ct) =>
        {
            if (s == "beenden") { cts.Cancel(); ct.ThrowIfCancellationRequested(); }
            return null!;
        }));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => d.AusfuehrenAsync(cts.Token));
        Assert.Equal(DeinstallationsGesamt.Offen, d.Gesamt);
        Assert.Equal(EinrichtungsSchrittStatus.Ausstehend, d.Schritt("beenden").Status);
        Assert.Equal(0, d.Prozent);

        using var spaeter = new CancellationTokenSource();
        lauf.Clear();
        d = new Deinstallation(new DeinstallationsOptionen(), Aktionen(lauf, (s, ct) =>
        {
            if (s == "programm") spaeter.Cancel();
            Assert.False(ct.IsCancellationRequested && s != "beenden");
            return null!;
        }));
        Assert.Equal(DeinstallationsGesamt.Erfolg, await d.AusfuehrenAsync(spaeter.Token));
        Assert.Equal(6, lauf.Count);
    }

    [Theory]
    [InlineData(" --DEINSTALLIEREN ", true)]
    [InlineData("--deinstallieren=ja", false)]
    [InlineData(null, false)]
    public void Startargument(string? argument, bool gesetzt)
        => Assert.Equal(gesetzt, Deinstallation.StartArgumentGesetzt(["--x", argument!]));

    [Theory]
    [InlineData(".", " BRIO ", true, "PC", true)]
    [InlineData("(local)", "BRIO", true, null, true)]
    [InlineData("pc", "BRIO", true, " PC ", true)]
    [InlineData("anderer", "BRIO", true, "PC", false)]
    [InlineData(".", "BRIO", false, "PC", false)]
    [InlineData(".", "__new__", true, "PC", false)]
    [InlineData(".", "mssqlserver", true, "PC", false)]
    [InlineData(".", "BR IO", true, "PC", false)]
    [InlineData(".", "a;b", true, "PC", false)]
    [InlineData(".", " ", true, "PC", false)]
    public void Sql_Instanz_nur_lokal_selbst_angelegt_und_installiert(string server, string instanz, bool lokal, string? rechner, bool entfernbar)
    {
        var gefragt = new List<string>();
        Assert.Equal(entfernbar, Deinstallation.SqlInstanzEntfernbar(server, instanz, lokal, rechner, n => { gefragt.Add(n); return true; }));
        if (entfernbar) Assert.Equal([instanz.Trim()], gefragt);
    }

    [Fact]
    public void Sql_Instanz_gilt_als_nicht_installiert_wenn_die_Pruefung_scheitert()
    {
        Assert.False(Deinstallation.SqlInstanzEntfernbar(".", "BRIO", true, "PC", _ => false));
        Assert.False(Deinstallation.SqlInstanzEntfernbar(".", "BRIO", true, "PC", _ => throw new InvalidOperationException()));
    }
}
