using BribeRio.Database;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using Xunit;
using static BribeRio.Tests.Database.SupabaseDatenbank;

namespace BribeRio.Tests.Database;

/// <summary>
/// Values that the jobs read back from a table that a model writes: the reply reference of a received mail, a payment
/// and a storage-place code without their account or place, and the delivered/sent flags of a document.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseModellTests
{
    [Fact]
    public async Task Empfangene_Mail_mit_Bezug_zaehlt_als_Antwort_der_Aussendung()
    {
        var db = await AnmeldenAsync();
        Assert.True(await db.EmailReceived.AddIfNewAsync(new EmailReceivedModel
        {
            KontoId = 1, FolderPath = "INBOX", UidValidity = 1, Uid = 1, Datum = DateTime.UtcNow,
            MessageId = "antwort@kunde.invalid", InReplyTo = "aussendung@firma.invalid",
        }));
        var antworten = await db.EmailMassenversand.ZaehleAntwortenAsync(["<aussendung@firma.invalid>"]);
        Assert.Equal(1, antworten["aussendung@firma.invalid"]);
    }

    [Fact]
    public async Task Zahlung_ohne_Konto_wird_unter_ohne_Konto_gefunden()
    {
        var db = await AnmeldenAsync();
        var zahlung = await db.RechnungeingangsBuch.AddZahlungseingangAsync(
            new ZahlungseingangModel { Betrag = 20m, Zahlungsart = "Bar", Zahlungsdatum = DateTime.Today });
        var ergebnis = await ((RechnungeingangsBuchRepository)db.RechnungeingangsBuch)
            .GetZahlungseingaengeUebersichtErgebnisAsync(new ZahlungUebersichtAbfrage { OhneKonto = true }, 50, 0, false);
        Assert.Equal(zahlung.Id, Assert.Single(ergebnis.Zeilen).Id);
    }

    [Fact]
    public async Task Neuer_Lagerplatzcode_ist_unzugeordnet()
    {
        var db = await AnmeldenAsync();
        var code = Assert.Single(await db.Lager.GenerateQrCodesAsync(1, EtikettenFormat.Klein)).Code;
        Assert.Contains(code, (await db.Lager.GetUnzugeordneteQrCodesAsync()).Select(q => q.Code));
    }

    [Fact]
    public async Task Geliefert_und_gesendet_aus_der_Dokumentliste_liest_der_Beleg_zurueck()
    {
        var db = await AnmeldenAsync();
        var dok = await db.Dokumente.AddDokumentAsync(new Dokument { DokumentTyp = "Rechnung", Nr = 1, Datum = DateTime.Now });
        await DokumentListenPatchRepository.Fuer(db).AnwendenAsync(new DokumentListenPatch
        {
            FirmaId = db.FirmenModel!.Id, DokumentId = dok.ID, ErwarteterTyp = "Rechnung",
            GeliefertAendern = true, Geliefert = true, GesendetAendern = true, Gesendet = true,
        });
        var gelesen = await db.Dokumente.GetDokumentByIdAsync(dok.ID);
        Assert.Equal<(bool?, bool?)>((true, true), (gelesen!.Geliefert, gelesen.DokumentGesendet));
    }
}
