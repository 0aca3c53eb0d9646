/*
 * Checks contra-account lookup by bank connection or cash account within a chart of accounts, and
 * the order in which a document is checked before a contra account is filled in. It also checks
 * when an assignment is protected from being overwritten by the AI.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kontierung;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class KontierungTests
{
    /// <summary>
    /// Three entries: a general bank entry, one for bank connection 7 whose number carries
    /// surrounding spaces, and a cash entry.
    /// </summary>
    private static readonly GegenkontoZuordnung Band = new()
    {
        Kontenrahmen = "SKR03",
        Eintraege = [new() { Schluessel = "Bankkonto", Kontonummer = "1200" }, new() { Schluessel = "bankverbindung:7", Kontonummer = " 1210 " }, new() { Schluessel = "Kasse", Kontonummer = "1000" }],
    };

    [Fact]
    public void GegenkontoZuordnungRegeln_Nummer_NurImBestaetigtenRahmen()
    {
        // The chart name matches case-insensitively, the stored number is trimmed, and the entry
        // for connection 7 beats the general "Bankkonto" entry.
        Assert.Equal("1210", GegenkontoZuordnungRegeln.NummerFuerBankverbindung(Band, "skr03", 7, istHauptkonto: true));
        // Connection 8 has no own entry; as the main account it falls back to "Bankkonto".
        Assert.Equal("1200", GegenkontoZuordnungRegeln.NummerFuerBankverbindung(Band, "SKR03", 8, istHauptkonto: true));
        // A non-main connection without its own entry gets no number at all.
        Assert.Null(GegenkontoZuordnungRegeln.NummerFuerBankverbindung(Band, "SKR03", 8, istHauptkonto: false));
        // A chart other than the one stored yields null even for a known connection.
        Assert.Null(GegenkontoZuordnungRegeln.NummerFuerBankverbindung(Band, "SKR04", 7, istHauptkonto: true));
        // An empty account name with payment type "Barzahlung" resolves to "Kasse"; the named
        // account "Sparbuch" has no entry and yields null.
        Assert.Equal("1000", GegenkontoZuordnungRegeln.NummerFuerGeldkonto(Band, "SKR03", "", "Barzahlung"));
        Assert.Null(GegenkontoZuordnungRegeln.NummerFuerGeldkonto(Band, "SKR03", "Sparbuch", "Barzahlung"));
    }

    [Fact]
    public void GegenkontoZuordnungRegeln_Pruefe_ReihenfolgeDerBefunde()
    {
        // Fresh expense document each time: gross -119, fully paid with 119, and a posting account
        // that begins with "4930".
        BelegModel Beleg() => new() { Belegtyp = Belegtyp.Ausgabe, Brutto = -119m, BezahltBetrag = 119m, Sachkonto = "4930 Buerobedarf" };

        var storniert = Beleg();
        storniert.IstStorniert = true;
        storniert.Belegtyp = Belegtyp.Einnahme;
        // Cancellation is checked before document type, so a cancelled income reports Storniert
        // rather than KeineEingangsrechnung.
        Assert.Equal(GegenkontoZuordnungBefund.Storniert, GegenkontoZuordnungRegeln.Pruefe(storniert, "1200"));
        var einnahme = Beleg();
        einnahme.Belegtyp = Belegtyp.Einnahme;
        Assert.Equal(GegenkontoZuordnungBefund.KeineEingangsrechnung, GegenkontoZuordnungRegeln.Pruefe(einnahme, "1200"));
        var offen = Beleg();
        // 100 paid against 119 due counts as not paid.
        offen.BezahltBetrag = 100m;
        Assert.Equal(GegenkontoZuordnungBefund.NichtBezahlt, GegenkontoZuordnungRegeln.Pruefe(offen, "1200"));
        // "4930" equals the account number at the start of "4930 Buerobedarf", which gives
        // GleichSachkonto.
        Assert.Equal(GegenkontoZuordnungBefund.GleichSachkonto, GegenkontoZuordnungRegeln.Pruefe(Beleg(), "4930"));

        var beleg = Beleg();
        // The passed number is trimmed before it is stored; once a contra account is set, a
        // further Ergaenze returns false.
        Assert.True(GegenkontoZuordnungRegeln.Ergaenze(beleg, " 1200 "));
        Assert.Equal("1200", beleg.Gegenkonto);
        Assert.False(GegenkontoZuordnungRegeln.Ergaenze(beleg, "1000"));
    }

    [Fact]
    public void KontierungSchutz_BestaetigtOderVonHandGeschuetzt()
    {
        // A source starting with "benutzer" is protected even unconfirmed, while source "KI" is
        // protected only once confirmed.
        Assert.True(KontierungSchutz.IstKiGeschuetzt(new LineKontierung { Quelle = "benutzer (Import)" }));
        Assert.True(KontierungSchutz.IstKiGeschuetzt(new LineKontierung { IstBestaetigt = true, Quelle = "KI" }));
        Assert.False(KontierungSchutz.IstKiGeschuetzt(new LineKontierung { Quelle = "KI" }));
    }
}
