/*
 * Integration tests for the activity log, team chat, e-mail sync state and drafts, the eBay
 * listing store and the central eBay record store, each called through its repository. Every test
 * signs in with AnmeldenAsync, and several sign in a second time to get a user of another company
 * and check that its rows stay out of reach. Most writes carry an expected version or revision,
 * and the tests check that a stale one is answered with a conflict. One test opens its own Npgsql
 * connection from the BRIBERIO_PG environment variable to move an editor lock into the past.
 */
using BribeRio.Database;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Ebay;
using BribeRio.SharedModels.TeamChat;
using Npgsql;
using Supabase.Postgrest.Exceptions;
using Xunit;
using static BribeRio.Tests.Database.SupabaseDatenbank;

namespace BribeRio.Tests.Database;

/// <summary>
/// The database functions of the eBay listing tool and central store, e-mail, team chat and activity log, each reached
/// through its repository as the program calls it.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseFunktionen4Tests
{
    [Fact]
    public async Task Aktivitaet_wird_geschrieben_und_gelesen()
    {
        var db = await AnmeldenAsync();
        // Confirms the activity log can be written before the test writes to it.
        Assert.True(await db.Aenderungsprotokoll.AktivitaetsprotokollBereitAsync());
        await db.Aenderungsprotokoll.SchreibeAktivitaetAsync(new ActivityLog { Module = "Kunden", Action = "Angelegt" });
        // A window of one hour on each side of now, capped at 10 rows, holds the single entry just
        // written.
        var gelesen = await db.Aenderungsprotokoll.LiesAktivitaetenAsync(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1), 10);
        Assert.Equal("Angelegt", Assert.Single(gelesen).Action);
    }

    [Fact]
    public async Task Chat_sendet_an_Mitglieder_mit_Anhang_den_nur_die_Beteiligten_lesen()
    {
        var chef = await AnmeldenAsync();
        var email = NeueEmail();
        // Adds a new user to the chef's company, so the guest signed in next is an active member
        // the chef can write to.
        await chef.BenutzerFirma.AddNewUserByEmailAsync(email, chef.FirmenModel!.Id);
        var gast = await AnmeldenAsync(email);
        var gastId = gast.CurrentBenutzerFirma!.User_Id;

        // The text is padded with spaces, the message refers to record 5 of "Kunden", and it
        // carries a three-byte attachment.
        var nachricht = await chef.TeamChat.SendenAsync(gastId, " Hallo ", new ChatVerweis("Kunden", 5, "Kunde 5"),
            new ChatAnhangDaten("a.txt", new byte[] { 1, 2, 3 }));
        Assert.True(nachricht.Id > 0);
        // The creation time comes back with DateTimeKind.Utc.
        Assert.Equal(DateTimeKind.Utc, nachricht.ErstelltAm.Kind);
        Assert.Equal(new byte[] { 1, 2, 3 }, await gast.TeamChat.AnhangAsync(nachricht.Id));
        var zeile = Assert.Single((await gast.TeamChat.UngelesenAsync()).Zeilen);
        // The text is stored trimmed, the attachment size is its byte count of 3, and the
        // reference id is 5.
        Assert.Equal(("Hallo", 3L, 5L), (zeile.Text, zeile.AnhangGroesse, zeile.VerweisId));

        // Someone of another company neither reaches the attachment nor can be written to.
        var fremder = await AnmeldenAsync();
        // A user of another company gets null for the attachment rather than its bytes.
        Assert.Null(await fremder.TeamChat.AnhangAsync(nachricht.Id));
        // Sending to a user outside the company is rejected by the database with a message naming
        // the missing membership.
        var ex = await Assert.ThrowsAsync<PostgrestException>(() => chef.TeamChat.SendenAsync(
            fremder.CurrentBenutzerFirma!.User_Id, "x", null!, null!));
        Assert.Contains("kein aktives Mitglied", ex.Message);
        // Without an attachment, the attachment size stays null.
        Assert.Null((await chef.TeamChat.SendenAsync(gastId, "ohne", null!, null!)).AnhangGroesse);
    }

    [Fact]
    public async Task Abrufstand_folgt_der_Revision_und_gleicht_Gelesen_und_Geloeschtes_ab()
    {
        var db = await AnmeldenAsync();
        // Adds three new messages with uids 1 to 3 to one folder of account 4.
        foreach (var uid in new long[] { 1, 2, 3 })
            Assert.True(await db.EmailReceived.AddIfNewAsync(new EmailReceivedModel
                { KontoId = 4, FolderPath = "INBOX", FolderRole = "inbox", Uid = uid, UidValidity = 7 }));
        var ordner = Assert.Single(await db.EmailReceived.GetFoldersAsync(4));
        // All three are counted, and none has been read yet.
        Assert.Equal(("INBOX", "inbox", 3, 3), (ordner.FolderPath, ordner.FolderRole, ordner.TotalCount, ordner.UnreadCount));

        // The snapshot covers uids up to 3 but lists only 1 (read) and 2 (unread). Uid 3 is
        // missing from it.
        var stand = new EmailSyncStateModel
        {
            KontoId = 4, FolderPath = "INBOX", UidValidity = 7, LastUid = "3", SyncedCount = "3", SnapshotThroughUid = "3",
            LastSyncedAt = DateTime.UtcNow, SeenSnapshot = new Dictionary<long, bool> { [1] = true, [2] = false },
        };
        // The first upsert stores revision 1 and writes it back into the model.
        await db.EmailSyncState.UpsertAsync(stand);
        Assert.Equal(1, stand.Revision);
        // The second upsert with the current revision raises it to 2.
        await db.EmailSyncState.UpsertAsync(stand);
        Assert.Equal(2, stand.Revision);
        Assert.Equal("3", (await db.EmailSyncState.GetAsync(4, "INBOX")).LastUid);
        // uid 3 is gone from the server, uid 1 was read there.
        ordner = Assert.Single(await db.EmailReceived.GetFoldersAsync(4));
        // With uid 3 gone, two messages remain, and only uid 2 is still unread.
        Assert.Equal((2, 1), (ordner.TotalCount, ordner.UnreadCount));

        // A second client still holding revision 1, or none at all, is refused.
        stand.Revision = 1;
        await Assert.ThrowsAsync<EmailSyncConflictException>(() => db.EmailSyncState.UpsertAsync(stand));
        // A folder with no stored state cannot be written with revision 3.
        await Assert.ThrowsAsync<EmailSyncConflictException>(() => db.EmailSyncState.UpsertAsync(
            new EmailSyncStateModel { KontoId = 4, FolderPath = "Sent", UidValidity = 1, Revision = 3 }));
    }

    [Fact]
    public async Task Entwurf_wird_gegen_seine_Revision_gespeichert_und_geloescht()
    {
        var db = await AnmeldenAsync();
        var entwurf = new EmailDraftModel { DraftKey = "k1", Betreff = "Angebot", KundeId = 9 };
        var gespeichert = await db.EmailDrafts.SaveDraftAsync(entwurf);
        // The returned copy carries revision 1, while the object passed in keeps revision 0.
        Assert.Equal((1L, 0L), (gespeichert.Revision, entwurf.Revision));
        Assert.True(gespeichert.ID > 0);
        gespeichert.Betreff = "Angebot 2";
        // Saving the returned copy at revision 1 moves the draft to revision 2.
        gespeichert = await db.EmailDrafts.SaveDraftAsync(gespeichert);
        // The latest draft for customer 9 is found with the changed subject.
        Assert.Equal("Angebot 2", (await db.EmailDrafts.LoadLatestDraftAsync(9, null, null))!.Betreff);

        // The stale copy is refused; a delete on the current revision ends the key for good.
        await Assert.ThrowsAsync<EmailDraftConflictException>(() => db.EmailDrafts.SaveDraftAsync(entwurf));
        // The draft is at revision 2, so a delete expecting 1 is a conflict.
        await Assert.ThrowsAsync<EmailDraftConflictException>(() => db.EmailDrafts.DeleteByKeyAsync("k1", 1));
        Assert.True(await db.EmailDrafts.DeleteByKeyAsync("k1", 2));
        // Deleting the same key again finds nothing and returns false.
        Assert.False(await db.EmailDrafts.DeleteByKeyAsync("k1", 2));
        // An unknown key also returns false rather than a conflict.
        Assert.False(await db.EmailDrafts.DeleteByKeyAsync("nie", 0));
        await Assert.ThrowsAsync<EmailDraftConflictException>(() => db.EmailDrafts.SaveDraftAsync(gespeichert));
        Assert.Empty(await db.EmailDrafts.ListDraftsAsync());
    }

    /// <summary>
    /// Builds a write request for one listing with an expected version, an optional listing number
    /// and status "Aktiv" unless given.
    /// </summary>
    private static EbayAngebotSchreibauftrag Angebot(Guid id, int version, string? item, string status = "Aktiv")
        => new() { Id = id, ErwarteteVersion = version, Status = status, ItemId = item, Titel = "T" };

    [Fact]
    public async Task Angebote_werden_gegen_Version_Firma_und_Angebotsnummer_gespeichert_und_Entwuerfe_geloescht()
    {
        var db = await AnmeldenAsync();
        var liste = db.EbayListing;
        Assert.True(await liste.IstBereitAsync());
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), entwurf = Guid.NewGuid();
        // A new listing is written at expected version 0 and stored at version 1 with a change
        // time.
        var erste = Assert.Single(await liste.AngeboteSpeichernAsync(new[] { Angebot(a, 0, "100") }, false, "PC1"));
        Assert.Equal((EbayAngebotSchreibstatus.Gespeichert, 1), (erste.Status, erste.Version));
        Assert.NotNull(erste.GeaendertUtc);

        var ergebnisse = await liste.AngeboteSpeichernAsync(new[]
        {
            Angebot(a, 0, "100"),                       // stale
            Angebot(b, 0, "100"),                       // takes the number, a is removed
            Angebot(entwurf, 0, null, "Entwurf"),
        }, false, "PC1");
        // The stale request for a reports a conflict together with the current version 1 and
        // number "100".
        Assert.Equal((EbayAngebotSchreibstatus.Konflikt, 1, "100"), (ergebnisse[0].Status, ergebnisse[0].Version, ergebnisse[0].AktuelleItemId));
        // The result for b lists a as removed.
        Assert.Equal(new[] { a }, ergebnisse[1].Entfernt);
        Assert.Null(await liste.AngebotAsync(a));
        // In takeover mode an occupied number is a conflict naming its row.
        var uebernahme = Assert.Single(await liste.AngeboteSpeichernAsync(new[] { Angebot(c, 0, "100") }, true, "PC1"));
        // The conflict names b, the row that holds "100".
        Assert.Equal((EbayAngebotSchreibstatus.Konflikt, b), (uebernahme.Status, uebernahme.ItemIdBelegtVon));
        // A user of another company gets status Fremd for b, even with b's current version 1.
        var fremd = await AnmeldenAsync();
        Assert.Equal(EbayAngebotSchreibstatus.Fremd,
            Assert.Single(await fremd.EbayListing.AngeboteSpeichernAsync(new[] { Angebot(b, 1, "100") }, false, "X")).Status);

        // b is not a draft, so it is not deleted.
        Assert.Equal(EbayAngebotLoeschstatus.KeinEntwurf, (await liste.AngebotLoeschenAsync(b, 1)).Status);
        // The draft is at version 1, so expecting 2 is a conflict.
        Assert.Equal(EbayAngebotLoeschstatus.Konflikt, (await liste.AngebotLoeschenAsync(entwurf, 2)).Status);
        // A null expected version deletes without checking the version.
        Assert.Equal(EbayAngebotLoeschstatus.Geloescht, (await liste.AngebotLoeschenAsync(entwurf, null)).Status);
        // After the delete, the draft is reported missing.
        Assert.Equal(EbayAngebotLoeschstatus.Fehlt, (await liste.AngebotLoeschenAsync(entwurf, 1)).Status);
        // An editor lock that has run out is removed by the clean-up.
        await liste.EditorSperreSetzenAsync(entwurf, Guid.NewGuid(), "PC1", "Anna", TimeSpan.FromMinutes(1));
        // Shifts the lock end one hour back with a direct SQL update on this company's rows, so
        // the one-minute lock has already run out.
        using (var con = new NpgsqlConnection(Environment.GetEnvironmentVariable("BRIBERIO_PG")))
        {
            con.Open();
            using var cmd = new NpgsqlCommand("UPDATE ebay_editor_sperren SET bis_utc = bis_utc - interval '1 hour' WHERE firma_id = $1", con);
            cmd.Parameters.AddWithValue(db.FirmenModel!.Id);
            cmd.ExecuteNonQuery();
        }
        // The third count shows the one expired lock removed. The other two counts stay 0.
        Assert.Equal(new EbayAufraeumErgebnis(0, 0, 1), await liste.AufraeumenAsync());
        // A second clean-up finds nothing left.
        Assert.Equal(new EbayAufraeumErgebnis(0, 0, 0), await liste.AufraeumenAsync());
    }

    [Fact]
    public async Task Liveabgleich_legt_neue_an_schreibt_passende_und_blendet_nicht_gelieferte_aus()
    {
        var db = await AnmeldenAsync();
        var liste = db.EbayListing;
        Guid bekannt = Guid.NewGuid(), weg = Guid.NewGuid(), neu = Guid.NewGuid();
        // Stores two listings with numbers "200" and "300". Only "200" is delivered by the live
        // sync below.
        await liste.AngeboteSpeichernAsync(new[] { Angebot(bekannt, 0, "200"), Angebot(weg, 0, "300") }, false, "PC1");
        // The server time taken before the sync is passed as its fetch time.
        var abruf = await liste.ServerzeitAsync();
        Assert.Equal(DateTimeKind.Utc, abruf.Kind);

        var ergebnis = await liste.LiveErsetzenAsync(new EbayLiveErsetzenAuftrag
        {
            Status = "Aktiv", AbrufUtc = abruf, Geliefert = new[] { "100", "200" },
            Zeilen = new[]
            {
                new EbayLiveZeile { Id = neu, ItemId = "100", Titel = "neu" },
                new EbayLiveZeile { Id = Guid.NewGuid(), ItemId = "200" },                        // number taken
                new EbayLiveZeile { Id = bekannt, ErwarteteVersion = 1, ItemId = "200", Titel = "live", InhaltGeaendert = true },
            },
        }, "PC1");
        // Four outcomes occur once each: a new row for "100", a skipped row whose number "200" is
        // already held, an update of bekannt, and the hiding of the undelivered "300".
        Assert.Equal(new EbayLiveErsetzenErgebnis(1, 1, 1, 1, 0), ergebnis);
        var gelesen = (await liste.AngeboteAsync(true)).ToDictionary(z => z.Id);
        // The live update of bekannt at expected version 1 sets the title and raises it to version
        // 2.
        Assert.Equal(("live", 2), (gelesen[bekannt].Titel, gelesen[bekannt].Version));
        // The listing not delivered by the sync is hidden, not deleted.
        Assert.NotNull(gelesen[weg].AusgeblendetUtc);
        // The row created by the sync starts at version 1.
        Assert.Equal(1, gelesen[neu].Version);
        Assert.NotNull(await liste.LetzterAbgleichUtcAsync());
        // The same version again is stale now.
        Assert.Equal(1, (await liste.LiveErsetzenAsync(new EbayLiveErsetzenAuftrag
        {
            Status = "Aktiv", Geliefert = new[] { "100", "200" },
            Zeilen = new[] { new EbayLiveZeile { Id = bekannt, ErwarteteVersion = 1, ItemId = "200" } },
        }, "PC1")).Uebersprungen);
    }

    [Fact]
    public async Task Einstellungen_Hersteller_und_Vorlagen_werden_nur_auf_ihrer_Version_geschrieben()
    {
        var db = await AnmeldenAsync();
        var liste = db.EbayListing;
        var firma = db.FirmenModel!.Id;
        // Writing at expected version 0 succeeds and returns version 1.
        Assert.Equal(new EbayEinstellungenSchreibergebnis(true, 1), await liste.EinstellungenSpeichernAsync("{\"a\":1}", 0));
        // Expecting 0 again fails and reports the current version 1. The stored JSON stays as
        // first written.
        Assert.Equal(new EbayEinstellungenSchreibergebnis(false, 1), await liste.EinstellungenSpeichernAsync("{}", 0));
        Assert.Equal("{\"a\":1}", (await liste.EinstellungenAsync())!.DatenJson);

        var hersteller = new EbayHerstellerModel { FirmaId = firma, Schluessel = "acme", Name = "Acme" };
        Assert.Equal(new EbayHerstellerSchreibergebnis(true, 1), await liste.HerstellerSpeichernAsync(hersteller, 0));
        // A stale expected version for the manufacturer fails and returns the current version 1.
        Assert.Equal(new EbayHerstellerSchreibergebnis(false, 1), await liste.HerstellerSpeichernAsync(hersteller, 0));
        // At the current version 1 the write succeeds and raises it to 2.
        Assert.Equal(new EbayHerstellerSchreibergebnis(true, 2), await liste.HerstellerSpeichernAsync(hersteller, 1));
        Assert.Equal(2, Assert.Single(await liste.HerstellerAsync()).Version);

        var vorlage = new EbayAngebotsvorlageModel { FirmaId = firma, Id = Guid.NewGuid(), Name = "Kabel", NameSchluessel = "kabel", DatenJson = "{}" };
        var gespeichert = await liste.AngebotsvorlageSpeichernAsync(vorlage, 0);
        Assert.Equal((EbayAngebotsvorlageSchreibstatus.Gespeichert, 1), (gespeichert.Status, gespeichert.Version));
        Assert.NotNull(gespeichert.GeaendertUtc);
        // Saving the same template again at version 0 is a conflict, since it is now at 1.
        Assert.Equal(EbayAngebotsvorlageSchreibstatus.Konflikt, (await liste.AngebotsvorlageSpeichernAsync(vorlage, 0)).Status);
        var zweite = new EbayAngebotsvorlageModel { FirmaId = firma, Id = Guid.NewGuid(), Name = "Kabel", NameSchluessel = "kabel", DatenJson = "{}" };
        // Another id with the same name key is refused with NameVergeben.
        Assert.Equal(EbayAngebotsvorlageSchreibstatus.NameVergeben, (await liste.AngebotsvorlageSpeichernAsync(zweite, 0)).Status);
        // Deleting at the wrong version 2 fails and reports the current version 1.
        Assert.Equal(new EbayAngebotsvorlageLoeschergebnis(false, 1), await liste.AngebotsvorlageLoeschenAsync(vorlage.Id, 2));
        Assert.Equal(new EbayAngebotsvorlageLoeschergebnis(true, 1), await liste.AngebotsvorlageLoeschenAsync(vorlage.Id, 1));
        // Repeating the delete once the row is gone still reports true, now with 0.
        Assert.Equal(new EbayAngebotsvorlageLoeschergebnis(true, 0), await liste.AngebotsvorlageLoeschenAsync(vorlage.Id, 1));
    }

    [Fact]
    public async Task Editorsperren_Gedaechtnis_und_Uebernahme_des_Verlaufs()
    {
        var db = await AnmeldenAsync();
        var liste = db.EbayListing;
        Guid angebot = Guid.NewGuid(), ich = Guid.NewGuid(), andere = Guid.NewGuid();
        // No other lock exists yet, so setting one returns an empty list.
        Assert.Empty(await liste.EditorSperreSetzenAsync(angebot, ich, "PC1", "Anna", TimeSpan.FromMinutes(1)));
        // A second user asking for the same listing gets back the lock already held by PC1 and
        // Anna.
        var fremde = Assert.Single(await liste.EditorSperreSetzenAsync(angebot, andere, "PC2", "Ben", TimeSpan.FromMinutes(1)));
        Assert.Equal((angebot, "PC1", "Anna"), (fremde.AngebotId, fremde.Arbeitsplatz, fremde.Benutzer));
        // That lock was set for one minute, so between 50 and 60 seconds remain.
        Assert.InRange(fremde.Restdauer.TotalSeconds, 50, 60);
        await liste.EditorSperreLoesenAsync(angebot, ich);
        // After the first lock is released, the second user sees no foreign locks.
        Assert.Empty(await liste.FremdeEditorSperrenAsync(andere));
        // The first user now sees a lock held by the other, so the second user's call recorded its
        // own lock too.
        Assert.Single(await liste.FremdeEditorSperrenAsync(ich));

        await liste.GedaechtnisSchreibenAsync("kat:neu", "{\"id\":7}");
        Assert.Equal("{\"id\":7}", await liste.GedaechtnisLesenAsync("kat:neu", TimeSpan.FromMinutes(5)));
        var protokoll = new[] { new EbayAngebotProtokollModel { FirmaId = db.FirmenModel!.Id, Aktion = "Einstellen", Herkunft = "alt:1", ZeitUtc = DateTime.UtcNow } };
        var gedaechtnis = new Dictionary<string, string> { ["kat:neu"] = "{}", ["kat:alt"] = "{\"id\":3}" };
        // One protocol entry and one memory key are taken over. "kat:neu" already exists and is
        // skipped.
        Assert.Equal((1, 1), await liste.FehlendesUebernehmenAsync(protokoll, gedaechtnis));
        // Running the takeover again adds nothing.
        Assert.Equal((0, 0), await liste.FehlendesUebernehmenAsync(protokoll, gedaechtnis));
        // The existing value of "kat:neu" was not overwritten by the takeover.
        Assert.Equal("{\"id\":7}", await liste.GedaechtnisLesenAsync("kat:neu", TimeSpan.FromMinutes(5)));
        Assert.Equal("alt:1", Assert.Single(await liste.ProtokollAsync(10)).Herkunft);
    }

    [Fact]
    public async Task Zentrale_duennt_aus_raeumt_nach_Datum_auf_und_entfernt_einzeln()
    {
        var db = await AnmeldenAsync();
        var zentrale = db.EbayZentrale;
        var firma = db.FirmenModel!.Id;
        // Builds a record of the given area and key dated the given number of days back.
        EbayDatensatzModel Zeile(string bereich, string schluessel, int tage) => new()
            { FirmaId = firma, Bereich = bereich, Schluessel = schluessel, DatumUtc = DateTime.UtcNow.AddDays(-tage) };
        await zentrale.DatensaetzeSchreibenAsync(new[]
        {
            Zeile("bestellung.offen", "a", 1), Zeile("bestellung.offen", "b", 40), Zeile("bestellung.alt", "c", 40),
            Zeile("bestellung.alt", "d", 1), Zeile("bewertung", "e", 40),
        });
        async Task<int> Anzahl(string bereich) => (await zentrale.DatensaetzeLesenAsync(new EbayDatensatzFilter { Bereich = bereich })).Gesamt;

        // Thinning "bestellung.alt" down to the key "d" removes "c", so one record is left.
        await zentrale.DatensaetzeAusduennenAsync("bestellung.alt", new[] { "d" });
        Assert.Equal(1, await Anzahl("bestellung.alt"));
        // A name ending in '.' is a prefix.
        Assert.Equal(1, await zentrale.DatensaetzeAufraeumenAsync("bestellung.", DateTime.UtcNow.AddDays(-30)));
        Assert.Equal((1, 1), (await Anzahl("bestellung.offen"), await Anzahl("bewertung")));
        Assert.True(await zentrale.DatensatzEntfernenAsync("bestellung.offen", "a"));
        // A record that is already removed cannot be removed again, so false is returned.
        Assert.False(await zentrale.DatensatzEntfernenAsync("bestellung.offen", "a"));
    }
}
