/*
 * Each test signs in a new user through the fixture and drives database functions only through the
 * repositories of DatabaseSupabase, so the checks cover the same calls the program makes. Common
 * themes are payments mirrored into the payment ledger, state loaded once and refused once it is
 * stale, repeats under the same request or operation id answered with the first result, and error
 * messages raised by the database. The helpers supply a document template, the signed-in user's id
 * and the ledger transactions linked to a payment.
 */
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
/// The database functions of documents, payments, payment ledger, document state, order completion and the incoming
/// documents' SupabaseBelegBearbeitungAtomarRepository, each reached through its repository as the program calls it.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseFunktionen1Tests
{
    /// <summary>
    /// Bemerkung starts as "alt" so the list patch test can see the new remark appended, and Nr is
    /// fixed because each test runs under its own new company.
    /// </summary>
    private static Dokument Beleg(string typ = "Rechnung") => new()
    {
        DokumentTyp = typ, DokumentStatus = "Offen", Nr = 1, Datum = DateTime.Now, Brutto = 119m, Bemerkung = "alt",
    };

    /// <summary>
    /// Reads the id of the user that AnmeldenAsync signed in; the null-forgiving operators assume a
    /// session exists.
    /// </summary>
    private static Guid Benutzer(DatabaseSupabase db) => Guid.Parse(db.Session!.User!.Id!);

    /// <summary>
    /// Selects ledger transactions by AltZahlungId, the column that ties a mirror row to the
    /// payment id it came from.
    /// </summary>
    private static async Task<List<PaymentTransaction>> VorgaengeAsync(DatabaseSupabase db, int altId)
        => (await db.Client.From<PaymentTransaction>().Where(x => x.AltZahlungId == altId).Get()).Models;

    [Fact]
    public async Task Zahlung_wird_im_Ledger_gespiegelt_und_der_Nachlauf_holt_fehlende_Spiegel_nach()
    {
        var db = await AnmeldenAsync();
        var dok = await db.Dokumente.AddDokumentAsync(Beleg());
        // Stored through the repository, so exactly one confirmed mirror with the same 100 should
        // appear.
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
        // The 19 inserted straight into the table has no mirror yet, so the ledger report counts
        // one payment it has not taken over.
        Assert.Equal(1, (await db.Zahlungsledger.GetEuerDatenAsync(DateTime.Today, DateTime.Today)).NichtUebernommeneAltzahlungen);
        // The first run mirrors that one payment. The second finds nothing left and returns 0, so
        // repeated runs add no duplicates.
        Assert.Equal(1, await db.ZahlungsledgerSchreiber.NachlaufAsync());
        Assert.Equal(0, await db.ZahlungsledgerSchreiber.NachlaufAsync());
        var daten = await db.Zahlungsledger.GetEuerDatenAsync(DateTime.Today, DateTime.Today);
        Assert.Equal((0, 0m), (daten.NichtUebernommeneAltzahlungen, daten.BetragsdifferenzAltNeu));
        // The 100 and the 19 are now both in the ledger, with no missing mirror and no amount
        // difference.
        Assert.Equal(2, daten.Vorgaenge.Count);

        // Deleting through the repository keeps the mirror row and marks it Storniert, so exactly
        // one transaction is still linked to that payment.
        await db.Dokumente.DeleteDokumentZahlungseingangAsync(ohneSpiegel.Id);
        Assert.Equal(PaymentTransactionStatus.Storniert, Assert.Single(await VorgaengeAsync(db, ohneSpiegel.Id)).Status);
    }

    [Fact]
    public async Task Zahlung_und_Folgebeleg_werden_nur_auf_dem_geladenen_Stand_gebucht()
    {
        var db = await AnmeldenAsync();
        var firma = db.FirmenModel!.Id;
        var quelle = await db.Dokumente.AddDokumentAsync(Beleg("Auftrag"));
        // The cast assumes the object chosen for this client also implements document creation as
        // well as payment booking.
        var atomik = (IDokumentAnlageAtomik)DokumentZahlungsAtomikWahl.Fuer(db)!;

        // The loaded state is what every later call checks against; a call on a state older than
        // the stored one is refused.
        var stand = await atomik.LadeAsync(firma, new[] { quelle.ID });
        var zahlung = new ZahlungseingangModel { DokumentId = quelle.ID, Betrag = 50m, Zahlungsdatum = DateTime.Today };
        // A creation mutation on the current state succeeds and writes the new id back into the
        // passed model, which the next assertions rely on.
        Assert.True(await atomik.VersucheBuchenAsync(stand, Benutzer(db), new[] { new ZahlungsMutation(ZahlungsAenderung.Anlage, zahlung) }));
        Assert.True(zahlung.Id > 0);
        Assert.Single(await VorgaengeAsync(db, zahlung.Id));
        // The state changed with the booking: the old version is refused.
        Assert.False(await atomik.VersucheBuchenAsync(stand, Benutzer(db),
            new[] { new ZahlungsMutation(ZahlungsAenderung.Anlage, new ZahlungseingangModel { DokumentId = quelle.ID, Betrag = 1m }) }));

        // Reloading picks up the version that the booking above produced, so the creation below is
        // not refused as stale.
        stand = await atomik.LadeAsync(firma, new[] { quelle.ID });
        Assert.Equal(50m, Assert.Single(stand.Zahlungen).Betrag);
        var operation = Guid.NewGuid();
        var rechnung = Beleg();
        // Creates a Rechnung from the source; the result carries the source as reference and the
        // signed-in company.
        var neu = await atomik.VersucheAnlegenAsync(stand, Benutzer(db), rechnung, quelle.ID, "Rechnung", operation);
        Assert.Equal(quelle.ID, neu!.ReferenzDokumentID);
        Assert.Equal(firma, neu.FirmaID);
        // A repeat of the operation returns the stored document; a new one on the old state is refused.
        Assert.Equal(neu.ID, (await atomik.VersucheAnlegenAsync(stand, Benutzer(db), rechnung, quelle.ID, "Rechnung", operation))!.ID);
        Assert.Null(await atomik.VersucheAnlegenAsync(stand, Benutzer(db), rechnung, quelle.ID, "Rechnung", Guid.NewGuid()));

        var danach = await atomik.LadeAsync(firma, new[] { quelle.ID });
        // Documents come back in the order source, then new document, with exactly one link of
        // type Rechnung between them.
        Assert.Equal(new[] { quelle.ID, neu.ID }, danach.Dokumente.Select(d => d.ID));
        Assert.Equal("Rechnung", Assert.Single(danach.Links).LinkType);
        zahlung.Betrag = 60m;
        // A change mutation reuses the payment model with its stored id and updates the amount
        // from 50 to 60 on the fresh state.
        Assert.True(await atomik.VersucheBuchenAsync(danach, Benutzer(db), new[] { new ZahlungsMutation(ZahlungsAenderung.Aenderung, zahlung) }));
        Assert.Equal(60m, Assert.Single(await db.Dokumente.GetDokumentZahlungseingaengeByDokumentIdAsync(quelle.ID)).Betrag);

        // The source's plan gets the new id in place of the -1 marker; a plan other than the expected one is refused.
        const string plan = "{\"ErzeugteRechnungDokumentId\":-1}";
        // The first Abschlag expects no plan ("null") and stores the plan with the -1 replaced by
        // its own id.
        var abschlag = await atomik.VersucheAnlegenAsync(await atomik.LadeAsync(firma, new[] { quelle.ID }), Benutzer(db),
            rechnung, quelle.ID, "Abschlag", Guid.NewGuid(), plan, "null");
        stand = await atomik.LadeAsync(firma, new[] { quelle.ID });
        // Expecting the literal plan with -1 no longer matches the stored plan, so the database
        // raises an error naming Abschlagsplan.
        var ex = await Assert.ThrowsAsync<PostgrestException>(() =>
            atomik.VersucheAnlegenAsync(stand, Benutzer(db), rechnung, quelle.ID, "Abschlag", Guid.NewGuid(), plan, plan));
        Assert.Contains("Abschlagsplan", ex.Message);
        // The refused call changed nothing, so the state loaded before it is still current;
        // expecting the stored plan with the real id succeeds.
        Assert.NotNull(await atomik.VersucheAnlegenAsync(stand, Benutzer(db), rechnung, quelle.ID, "Abschlag", Guid.NewGuid(),
            plan, $"{{\"ErzeugteRechnungDokumentId\":{abschlag!.ID}}}"));
    }

    [Fact]
    public async Task Belegzustand_wird_je_Vorgang_einmal_gesetzt_und_ein_zweiter_Storno_abgewiesen()
    {
        var db = await AnmeldenAsync();
        var dok = await db.Dokumente.AddDokumentAsync(Beleg("Auftrag"));
        var storno = new BelegZustandRequest(dok.ID, "Auftrag", "A-1", AuftragBearbeitungsstatus.Offen, null, null,
            AuftragStornoGrund.LieferungNichtMoeglich, "Kunde sagt ab", null, DateTime.UtcNow, null, "Anna", "Storniert", true);
        var mutation = new BelegMutationskontext(0, Guid.NewGuid(), BelegHistorieEreignis.Storniert, "Storniert", "false", "true",
            "Test", null, "Anna");

        // The first call with this request id cancels the order and stores the cancellation
        // remark.
        var gesetzt = await db.BelegZustand.SetzeZustandAsync(storno, mutation);
        Assert.True(gesetzt!.Storniert);
        Assert.Equal("Kunde sagt ab", gesetzt.StornoBemerkung);
        // Repeating the same request returns the same document, and the history still holds a
        // single entry, so nothing was written twice.
        Assert.Equal(dok.ID, (await db.BelegZustand.SetzeZustandAsync(storno, mutation))!.ID);
        var eintrag = Assert.Single(await db.BelegZustand.LadeHistorieAsync("Auftrag", "A-1"));
        Assert.Equal(AuftragStornoGrund.LieferungNichtMoeglich, eintrag.Grund);

        // A new request id on an order that is already cancelled counts as a second cancellation
        // and is refused.
        await Assert.ThrowsAsync<BelegZustandConflictException>(() =>
            db.BelegZustand.SetzeZustandAsync(storno, mutation with { RequestId = Guid.NewGuid() }));
        // The same refusal comes for a document id that the test assumes does not exist.
        await Assert.ThrowsAsync<BelegZustandConflictException>(() =>
            db.BelegZustand.SetzeZustandAsync(storno with { BelegId = dok.ID + 1000 }, mutation with { RequestId = Guid.NewGuid() }));
    }

    [Fact]
    public async Task Listenpatch_haengt_die_Bemerkung_an_und_weist_eine_geaenderte_Belegart_ab()
    {
        var db = await AnmeldenAsync();
        var dok = await db.Dokumente.AddDokumentAsync(Beleg());
        var patch = new DokumentListenPatch
        {
            FirmaId = db.FirmenModel!.Id, DokumentId = dok.ID, ErwarteterTyp = "Rechnung",
            StatusAendern = true, Status = "Bezahlt", BemerkungAendern = true, Bemerkung = "neu",
        };
        // Only the fields whose Aendern flag is set are changed. The remark is appended to the
        // stored "alt" after a CRLF, not replacing it.
        var gespeichert = await DokumentListenPatchRepository.Fuer(db).AnwendenAsync(patch);
        Assert.Equal("Bezahlt", gespeichert.DokumentStatus);
        Assert.Equal("alt\r\nneu", gespeichert.Bemerkung);

        // The stored type is Rechnung, so a patch that expects Angebot is refused with a reload
        // message.
        var ex = await Assert.ThrowsAsync<PostgrestException>(() =>
            DokumentListenPatchRepository.Fuer(db).AnwendenAsync(patch with { ErwarteterTyp = "Angebot" }));
        Assert.Contains("Bitte neu laden", ex.Message);
    }

    [Fact]
    public async Task Auftragsabschluss_wird_je_Anfrage_einmal_freigegeben_gelistet_und_im_Status_gesetzt()
    {
        var db = await AnmeldenAsync();
        // Builds a release for repair 7. The payload hash is 64 copies of the given character, so
        // changing that character changes only the hash.
        AuftragsabschlussFreigabe Freigabe(Guid anfrage, char hash) => new()
        {
            RequestId = anfrage, ReparaturId = 7, PayloadHash = new string(hash, 64), QuellenHash = new string('a', 64),
            Snapshot = new AuftragsabschlussSnapshot
            {
                Auftragsnummer = "A-7", Abrechnungsstatus = AuftragsabschlussAbrechnungsstatus.NichtGeprueft,
                Versandstatus = AuftragsabschlussVersandstatus.NichtGeprueft, Arbeitsminuten = 90, Arbeitskosten = 75m,
                Arbeitszeiten = new[] { new AuftragsabschlussArbeitszeitSnapshot { MitarbeiterName = "Bert", DauerMinuten = 90 } },
                Materialien = new[] { new AuftragsabschlussMaterialSnapshot { Bezeichnung = "Dichtung", Menge = 2m } },
            },
        };
        var anfrage = Guid.NewGuid();
        // The first release of a repair gets generation 1.
        var erste = await db.Auftragsabschluss.FreigebenAsync(Freigabe(anfrage, 'b'));
        Assert.Equal((1, AuftragsabschlussStatus.Freigegeben), (erste.Generation, erste.Status));
        Assert.Equal("Bert", Assert.Single(erste.Arbeitszeiten).MitarbeiterName);
        Assert.Equal(2m, Assert.Single(erste.Materialien).Menge);
        // The same request id with the same hash returns the stored release.
        Assert.Equal(erste.Id, (await db.Auftragsabschluss.FreigebenAsync(Freigabe(anfrage, 'b'))).Id);
        // The same request id with a different hash is refused.
        await Assert.ThrowsAsync<PostgrestException>(() => db.Auftragsabschluss.FreigebenAsync(Freigabe(anfrage, 'c')));

        // A new request for repair 7 is numbered generation 2.
        var zweite = await db.Auftragsabschluss.FreigebenAsync(Freigabe(Guid.NewGuid(), 'b'));
        Assert.Equal(2, zweite.Generation);
        // The lowercase search text still finds A-7, and only the newer generation is listed.
        Assert.Equal(zweite.Id, Assert.Single(await db.Auftragsabschluss.GetListeAsync(new AuftragsabschlussFilter { Suchtext = "a-7" })).Id);

        // Sets the shipping status to Versandt under its own request id; the result carries the
        // new status.
        var versandt = await db.Auftragsabschluss.SetzeVersandstatusAsync(new AuftragsabschlussStatusaenderung
        {
            RequestId = Guid.NewGuid(), AuftragsabschlussId = zweite.Id, StatusWert = (int)AuftragsabschlussVersandstatus.Versandt,
            PayloadHash = new string('d', 64),
        });
        Assert.Equal(AuftragsabschlussVersandstatus.Versandt, versandt.Versandstatus);
        // For an id that the test assumes does not exist, the repository raises
        // InvalidOperationException rather than a PostgrestException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Auftragsabschluss.SetzeAbschlussstatusAsync(
            new AuftragsabschlussStatusaenderung { RequestId = Guid.NewGuid(), AuftragsabschlussId = zweite.Id + 1000, PayloadHash = new string('d', 64) }));
    }

    [Fact]
    public async Task Eingangsbeleg_wird_einmal_angelegt_und_nur_auf_seiner_Version_gespeichert()
    {
        var db = await AnmeldenAsync();
        var repo = new SupabaseBelegBearbeitungAtomarRepository(db);
        var beleg = new BelegModel
        {
            FirmaId = db.FirmenModel!.Id, BelegNr = 4711,
            EntryLines = new ObservableCollection<BelegEntryLine> { new() { Beschreibung = "Papier" } },
        };

        // A null version means a new document.
        var angelegt = await repo.SpeichernAsync(beleg, null!);
        Assert.True(angelegt.Beleg.Id > 0);
        // The unchanged order is sent again with its request id and gets the first answer.
        Assert.Equal(angelegt.Beleg.Id, (await repo.SpeichernAsync(beleg, null!)).Beleg.Id);

        // Loading returns the same version the save reported, which is the version the next save
        // must present.
        var geladen = await repo.LadenAsync(angelegt.Beleg.Id);
        Assert.Equal(angelegt.Version, geladen.Version);
        geladen.Beleg.EntryLines!.Add(new BelegEntryLine { Beschreibung = "Toner" });
        // Saving on the loaded version keeps the existing line and appends the new one in order.
        var gespeichert = await repo.SpeichernAsync(geladen.Beleg, geladen.Version);
        Assert.Equal(new[] { "Papier", "Toner" }, gespeichert.Beleg.EntryLines!.Select(l => l.Beschreibung));

        geladen.Beleg.EntryLines.RemoveAt(0);
        // geladen.Version is the version from before the save above, so a further save on it is
        // refused as changed in the meantime.
        var ex = await Assert.ThrowsAsync<PostgrestException>(() => repo.SpeichernAsync(geladen.Beleg, geladen.Version));
        Assert.Contains("inzwischen geändert", ex.Message);
    }
}
