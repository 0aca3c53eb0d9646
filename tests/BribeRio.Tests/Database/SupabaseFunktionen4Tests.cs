using BribeRio.Database;
using BribeRio.SharedModels;
using BribeRio.SharedModels.TeamChat;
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
        Assert.True(await db.Aenderungsprotokoll.AktivitaetsprotokollBereitAsync());
        await db.Aenderungsprotokoll.SchreibeAktivitaetAsync(new ActivityLog { Module = "Kunden", Action = "Angelegt" });
        var gelesen = await db.Aenderungsprotokoll.LiesAktivitaetenAsync(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1), 10);
        Assert.Equal("Angelegt", Assert.Single(gelesen).Action);
    }

    [Fact]
    public async Task Chat_sendet_an_Mitglieder_mit_Anhang_den_nur_die_Beteiligten_lesen()
    {
        var chef = await AnmeldenAsync();
        var email = NeueEmail();
        await chef.BenutzerFirma.AddNewUserByEmailAsync(email, chef.FirmenModel!.Id);
        var gast = await AnmeldenAsync(email);
        var gastId = gast.CurrentBenutzerFirma!.User_Id;

        var nachricht = await chef.TeamChat.SendenAsync(gastId, " Hallo ", new ChatVerweis("Kunden", 5, "Kunde 5"),
            new ChatAnhangDaten("a.txt", new byte[] { 1, 2, 3 }));
        Assert.True(nachricht.Id > 0);
        Assert.Equal(DateTimeKind.Utc, nachricht.ErstelltAm.Kind);
        Assert.Equal(new byte[] { 1, 2, 3 }, await gast.TeamChat.AnhangAsync(nachricht.Id));
        var zeile = Assert.Single((await gast.TeamChat.UngelesenAsync()).Zeilen);
        Assert.Equal(("Hallo", 3L, 5L), (zeile.Text, zeile.AnhangGroesse, zeile.VerweisId));

        // Someone of another company neither reaches the attachment nor can be written to.
        var fremder = await AnmeldenAsync();
        Assert.Null(await fremder.TeamChat.AnhangAsync(nachricht.Id));
        var ex = await Assert.ThrowsAsync<PostgrestException>(() => chef.TeamChat.SendenAsync(
            fremder.CurrentBenutzerFirma!.User_Id, "x", null!, null!));
        Assert.Contains("kein aktives Mitglied", ex.Message);
        Assert.Null((await chef.TeamChat.SendenAsync(gastId, "ohne", null!, null!)).AnhangGroesse);
    }

    [Fact]
    public async Task Abrufstand_folgt_der_Revision_und_gleicht_Gelesen_und_Geloeschtes_ab()
    {
        var db = await AnmeldenAsync();
        foreach (var uid in new long[] { 1, 2, 3 })
            Assert.True(await db.EmailReceived.AddIfNewAsync(new EmailReceivedModel
                { KontoId = 4, FolderPath = "INBOX", FolderRole = "inbox", Uid = uid, UidValidity = 7 }));
        var ordner = Assert.Single(await db.EmailReceived.GetFoldersAsync(4));
        Assert.Equal(("INBOX", "inbox", 3, 3), (ordner.FolderPath, ordner.FolderRole, ordner.TotalCount, ordner.UnreadCount));

        var stand = new EmailSyncStateModel
        {
            KontoId = 4, FolderPath = "INBOX", UidValidity = 7, LastUid = "3", SyncedCount = "3", SnapshotThroughUid = "3",
            LastSyncedAt = DateTime.UtcNow, SeenSnapshot = new Dictionary<long, bool> { [1] = true, [2] = false },
        };
        await db.EmailSyncState.UpsertAsync(stand);
        Assert.Equal(1, stand.Revision);
        await db.EmailSyncState.UpsertAsync(stand);
        Assert.Equal(2, stand.Revision);
        Assert.Equal("3", (await db.EmailSyncState.GetAsync(4, "INBOX")).LastUid);
        // uid 3 is gone from the server, uid 1 was read there.
        ordner = Assert.Single(await db.EmailReceived.GetFoldersAsync(4));
        Assert.Equal((2, 1), (ordner.TotalCount, ordner.UnreadCount));

        // A second client still holding revision 1, or none at all, is refused.
        stand.Revision = 1;
        await Assert.ThrowsAsync<EmailSyncConflictException>(() => db.EmailSyncState.UpsertAsync(stand));
        await Assert.ThrowsAsync<EmailSyncConflictException>(() => db.EmailSyncState.UpsertAsync(
            new EmailSyncStateModel { KontoId = 4, FolderPath = "Sent", UidValidity = 1, Revision = 3 }));
    }

    [Fact]
    public async Task Entwurf_wird_gegen_seine_Revision_gespeichert_und_geloescht()
    {
        var db = await AnmeldenAsync();
        var entwurf = new EmailDraftModel { DraftKey = "k1", Betreff = "Angebot", KundeId = 9 };
        var gespeichert = await db.EmailDrafts.SaveDraftAsync(entwurf);
        Assert.Equal((1L, 0L), (gespeichert.Revision, entwurf.Revision));
        Assert.True(gespeichert.ID > 0);
        gespeichert.Betreff = "Angebot 2";
        gespeichert = await db.EmailDrafts.SaveDraftAsync(gespeichert);
        Assert.Equal("Angebot 2", (await db.EmailDrafts.LoadLatestDraftAsync(9, null, null))!.Betreff);

        // The stale copy is refused; a delete on the current revision ends the key for good.
        await Assert.ThrowsAsync<EmailDraftConflictException>(() => db.EmailDrafts.SaveDraftAsync(entwurf));
        await Assert.ThrowsAsync<EmailDraftConflictException>(() => db.EmailDrafts.DeleteByKeyAsync("k1", 1));
        Assert.True(await db.EmailDrafts.DeleteByKeyAsync("k1", 2));
        Assert.False(await db.EmailDrafts.DeleteByKeyAsync("k1", 2));
        Assert.False(await db.EmailDrafts.DeleteByKeyAsync("nie", 0));
        await Assert.ThrowsAsync<EmailDraftConflictException>(() => db.EmailDrafts.SaveDraftAsync(gespeichert));
        Assert.Empty(await db.EmailDrafts.ListDraftsAsync());
    }
}
