using System.Collections.ObjectModel;
using BribeRio.Database;
using BribeRio.Database.SupabaseRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Auftragsabschluss;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Exceptions;
using Xunit;
using static BribeRio.Tests.Database.SupabaseDatenbank;

namespace BribeRio.Tests.Database;

/// <summary>
/// The database functions of documents, payments, payment ledger, document state, order completion and incoming-document
/// editing, each reached through its repository as the program calls it.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseFunktionen1Tests
{
    private static Dokument Beleg(string typ = "Rechnung") => new()
    {
        DokumentTyp = typ, DokumentStatus = "Offen", Nr = 1, Datum = DateTime.Now, Brutto = 119m, Bemerkung = "alt",
    };

    private static Guid Benutzer(DatabaseSupabase db) => Guid.Parse(db.Session!.User!.Id!);

    private static async Task<List<PaymentTransaction>> VorgaengeAsync(DatabaseSupabase db, int altId)
        => (await db.Client.From<PaymentTransaction>().Where(x => x.AltZahlungId == altId).Get()).Models;

    [Fact]
    public async Task Zahlung_wird_im_Ledger_gespiegelt_und_der_Nachlauf_holt_fehlende_Spiegel_nach()
    {
        var db = await AnmeldenAsync();
        var dok = await db.Dokumente.AddDokumentAsync(Beleg());
        var zahlung = await db.Dokumente.AddDokumentZahlungseingangAsync(
            new ZahlungseingangModel { DokumentId = dok.ID, Betrag = 100m, Zahlungsdatum = DateTime.Today });
        var vorgang = Assert.Single(await VorgaengeAsync(db, zahlung!.Id));
        Assert.Equal(100m, vorgang.Betrag);
        Assert.Equal(PaymentTransactionStatus.Bestaetigt, vorgang.Status);

        // Stored past the mirror: the ledger reports the drift and the follow-up run mirrors it once.
        var ohneSpiegel = (await db.Client.From<ZahlungseingangModel>().Insert(new ZahlungseingangModel
        {
            DokumentId = dok.ID, Betrag = 19m, FirmaId = db.FirmenModel!.Id, UserId = Benutzer(db), Zahlungsdatum = DateTime.Today,
        })).Model!;
        Assert.Equal(1, (await db.Zahlungsledger.GetEuerDatenAsync(DateTime.Today, DateTime.Today)).NichtUebernommeneAltzahlungen);
        Assert.Equal(1, await db.ZahlungsledgerSchreiber.NachlaufAsync());
        Assert.Equal(0, await db.ZahlungsledgerSchreiber.NachlaufAsync());
        var daten = await db.Zahlungsledger.GetEuerDatenAsync(DateTime.Today, DateTime.Today);
        Assert.Equal((0, 0m), (daten.NichtUebernommeneAltzahlungen, daten.BetragsdifferenzAltNeu));
        Assert.Equal(2, daten.Vorgaenge.Count);

        await db.Dokumente.DeleteDokumentZahlungseingangAsync(ohneSpiegel.Id);
        Assert.Equal(PaymentTransactionStatus.Storniert, Assert.Single(await VorgaengeAsync(db, ohneSpiegel.Id)).Status);
    }
}
