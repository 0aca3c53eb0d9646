/*
 * Checks for each guard that the first write wins and that a second write from an old state, or
 * from another owner, is turned away. Depending on the guard, the refusal comes as a null result,
 * a false flag, a typed exception or a database error. The version tests assume that a new row
 * starts at version 1 and that each accepted write raises it by one, so they pass a stale number
 * on purpose. The last test goes around the repository with the raw Postgrest client, so the
 * refusal has to come from the database itself.
 */
using BribeRio.SharedModels.Cms.Produktlisten;
using BribeRio.SharedModels.Partner;
using BribeRio.SharedModels.Tax.Euer;
using BribeRio.SharedModels.Zahlungsarten;
using Supabase.Postgrest.Exceptions;
using Xunit;
using static BribeRio.Tests.Database.SupabaseDatenbank;

namespace BribeRio.Tests.Database;

/// <summary>
/// The Supabase jobs that guard a row against a second writer: versions, the mail sync lock, the partner release key and
/// the insert-only EÜR snapshot.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseSperrenTests
{
    [Fact]
    public async Task Produktliste_zweite_Speicherung_vom_alten_Stand_wird_abgewiesen()
    {
        var db = await AnmeldenAsync();
        var liste = await db.Produktlisten.LegeAnAsync(new ProduktlisteZeile { Id = Guid.NewGuid(), Name = "Neuheiten", EinstellungenJson = "{}" });
        // The new list is at version 1, so a save that expects 1 is accepted and returns version
        // 2.
        Assert.Equal(2, (await db.Produktlisten.SpeichereAsync(liste, 1)).Version);
        // The second save still expects 1 while the row is at 2, so it gets null back rather than
        // an exception.
        Assert.Null(await db.Produktlisten.SpeichereAsync(liste, 1));
    }

    [Fact]
    public async Task Produktliste_Anspruch_vom_alten_Stand_wird_abgewiesen_und_die_Freigabe_hebt_den_Stand()
    {
        var db = await AnmeldenAsync();
        var liste = await db.Produktlisten.LegeAnAsync(new ProduktlisteZeile { Id = Guid.NewGuid(), Name = "Neuheiten", EinstellungenJson = "{}" });
        var jetzt = DateTime.UtcNow;
        var frist = TimeSpan.FromMinutes(10);
        // PC-1 claims the list from version 1 for ten minutes, and the claim raises the version to
        // 2.
        Assert.Equal(2, (await db.Produktlisten.BeanspruchenAsync(liste.Id, 1, "PC-1", jetzt, null, frist)).Version);
        // an hour later the claim of PC-1 has run out, but PC-2 read the list before it
        Assert.Null(await db.Produktlisten.BeanspruchenAsync(liste.Id, 1, "PC-2", jetzt.AddHours(1), null, frist));
        // The holder PC-1 releases its own claim, and the release reports true.
        Assert.True(await db.Produktlisten.FreigebenAsync(liste.Id, "PC-1", jetzt, "ok"));
        // After the release, a save that expects 2 is refused. The release therefore raised the
        // version beyond 2, and a client that read version 2 must reload first.
        Assert.Null(await db.Produktlisten.SpeichereAsync(liste, 2));
    }

    [Fact]
    public async Task Zahlungsart_zweite_Aenderung_vom_alten_Stand_wird_abgewiesen()
    {
        var db = await AnmeldenAsync();
        var id = Guid.NewGuid();
        await db.Zahlungsarten.AnlegenAsync(new ZahlungsartZeile { Id = id, Name = "Scheck", Eigen = true });
        // The first change expects version 1 and is accepted, which moves the row past 1.
        await db.Zahlungsarten.AendernAsync(id, 1, "Ratenzahlung", null);
        // The second change still names version 1, so it is refused with
        // ZahlungsartKonfliktException rather than with a null result.
        await Assert.ThrowsAsync<ZahlungsartKonfliktException>(() => db.Zahlungsarten.AendernAsync(id, 1, "X", null));
    }

    [Fact]
    public async Task EmailSyncLock_gehaltene_Sperre_wird_zweitem_Besitzer_verweigert()
    {
        var db = await AnmeldenAsync();
        Assert.True((await db.EmailSyncLock.VersucheSperrenAsync(1, "PC-1", TimeSpan.FromMinutes(1))).Erhalten);
        // PC-2 asks for the same key 1 while PC-1's one-minute lock is still running.
        var zweiter = await db.EmailSyncLock.VersucheSperrenAsync(1, "PC-2", TimeSpan.FromMinutes(1));
        Assert.False(zweiter.Erhalten);
        // The refusal names the current holder, so the caller can tell who blocks the sync.
        Assert.Equal("PC-1", zweiter.GehaltenVon);
    }

    [Fact]
    public async Task PartnerFreigaben_zwei_neue_werden_beide_gespeichert()
    {
        var db = await AnmeldenAsync();
        var firma = db.FirmenModel!.Id;
        // The factory builds fresh objects on each call, so the second upsert sends new instances
        // with the same VerknuepfungId and ProduktId pairs.
        var neu = () => new List<PartnerFreigabe> { new() { VerknuepfungId = 1, ProduktId = 100 }, new() { VerknuepfungId = 1, ProduktId = 200 } };
        await db.PartnerFreigabeRepo.UpsertManyAsync(neu());
        var zweimal = neu();
        zweimal[1].PreisSichtbar = true;
        // Upserting the same pairs again must update the existing rows, not add more: the result
        // is two rows, not four.
        await db.PartnerFreigabeRepo.UpsertManyAsync(zweimal);
        // The rows are sorted by ProduktId so that the checks do not depend on the order of the
        // read.
        var gespeichert = (await db.PartnerFreigabeRepo.GetByVerknuepfungAsync(1, firma)).OrderBy(f => f.ProduktId).ToList();
        Assert.Equal([100, 200], gespeichert.Select(f => f.ProduktId));
        // The second upsert's PreisSichtbar change reached the stored row for product 200.
        Assert.True(gespeichert[1].PreisSichtbar);
    }

    [Fact]
    public async Task EuerFestschreibung_festgeschriebenes_Jahr_laesst_sich_nicht_aendern()
    {
        var db = await AnmeldenAsync();
        // Fixes the business year with one content line, so the snapshot row exists before the
        // attempted change.
        var fest = await db.EuerFestschreibung.AnlegenAsync(new EuerFestschreibung { Wirtschaftsjahr = 2025, ZeitraumVon = new DateTime(2025, 1, 1), ZeitraumBis = new DateTime(2025, 12, 31), WjBeginnMonat = 1 },
            new[] { new EuerFestschreibungZeile { TraegerId = 1, Traeger = "beleg", InhaltFingerabdruck = "x" } });
        // The update bypasses the repository and goes straight through the Postgrest client, so
        // the PostgrestException has to come from the database refusing the change to a fixed row.
        await Assert.ThrowsAsync<PostgrestException>(() => db.Client.From<EuerFestschreibung>()
            .Where(x => x.Id == fest.Id).Set(x => x.Wirtschaftsjahr, 2024).Update());
    }
}
