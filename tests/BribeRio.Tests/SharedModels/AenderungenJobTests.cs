/*
 * Unit tests of how activity entries and stock movements become change records, who may see them,
 * and how changed customer fields are reported. No database is involved: the records are built in
 * memory and checked through tuple comparisons.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Aenderungen;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class AenderungenJobTests
{
    [Fact]
    public void AenderungsAbbildung_UndSichtbarkeit_EigeneOderAlle()
    {
        Guid anna = Guid.NewGuid();
        // A user action, an action with ClientType "mcp" and a stock movement are each mapped to a
        // change record.
        var angelegt = AenderungsAbbildung.AusAktivitaet(new ActivityLog { Module = "Kunde", Action = "Angelegt", UserId = anna, Username = "anna" });
        var durchKi = AenderungsAbbildung.AusAktivitaet(new ActivityLog { Module = "Kunde", Action = "Geaendert", UserId = anna, ClientType = "mcp" });
        var gebucht = AenderungsAbbildung.AusLagerbewegung(new Lagerbewegung { Id = 7, ProduktId = 3, BewegungTyp = 5, MengeDelta = -2, Referenz = "Rechnung 42", UserId = anna });

        Assert.Equal((AenderungsBereich.Kunden, AenderungsUrheber.Person, "anna"), (angelegt.Bereich, angelegt.Urheber, angelegt.Wer));
        // The "mcp" entry is credited to the AI with the display name "Ihre KI", and its user id
        // is dropped even though the log carried anna's id.
        Assert.Equal((AenderungsUrheber.Ki, "Ihre KI", (Guid?)null), (durchKi.Urheber, durchKi.Wer, durchKi.BenutzerId));
        // The movement's text joins the signed delta and the reference: "-2 · Rechnung 42".
        Assert.Equal(("VerkaufRechnung", "-2 · Rechnung 42"), (gebucht.Aktion, gebucht.Text));

        // With this viewer for anna and the Kunden area, only anna's own customer record is
        // visible; the AI-made record and the stock booking are not.
        var nurEigene = new AenderungsBetrachter(anna, null, false, new HashSet<AenderungsBereich> { AenderungsBereich.Kunden });
        Assert.Equal((true, false, false), (AenderungsSichtbarkeit.DarfSehen(angelegt, nurEigene), AenderungsSichtbarkeit.DarfSehen(durchKi, nurEigene), AenderungsSichtbarkeit.DarfSehen(gebucht, nurEigene)));
    }

    [Fact]
    public void AenderungsFelder_KurzeKontonummerGeaendert_WirdGemeldet()
    {
        // A changed account number is still reported, but both the old and the new value come out
        // as "••••".
        var vorher = new Dictionary<string, object?> { ["Kontonummer"] = "12345678" };
        var felder = AenderungsFelder.AusKunde(vorher, new KundeMitKonto { Kontonummer = "87654321" }, new[] { "Kontonummer" });

        Assert.Equal(new[] { new AenderungsFeld("Kunde.Kontonummer", "••••", "••••") }, felder);
    }

    // A customer view that adds a bank field.
    private sealed class KundeMitKonto : Kunde
    {
        public string Kontonummer { get; set; } = "";
    }
}
