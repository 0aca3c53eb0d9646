/*
 * Integration tests for dunning preparation, HR, machines, archive, comments, logging, partners,
 * licences, Stripe buyers and web orders. Each test signs in a fresh user and writes rows through
 * DatabaseSupabase's repositories before reading them back. Most repositories are properties of
 * the database object, while LizenzRepository, StripeBuyerRepository and WebRepository are built
 * directly on it. Two tests also check uniqueness: a second claim on a dunning stage and a
 * repeated session insert.
 */
using BribeRio.Database;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Archive;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Forderungsanalyse;
using BribeRio.SharedModels.HrAuswertung;
using BribeRio.SharedModels.Kommentare;
using BribeRio.SharedModels.Mahnwesen;
using BribeRio.SharedModels.Partner;
using BribeRio.SharedModels.Web;
using Xunit;
using static BribeRio.Tests.Database.SupabaseDatenbank;

namespace BribeRio.Tests.Database;

/// <summary>
/// The Supabase jobs of dunning, HR, machines, archive, comments and partners whose main read and write need only
/// tables of schema.sql, written and read back through DatabaseSupabase's repositories.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseTabellenJobTests3
{
    /// <summary>
    /// A fresh invoice is prepared for dunning once, and then its stage 1 is claimed by dunning
    /// document 501 and afterwards by 502.
    /// </summary>
    [Fact]
    public async Task B24_Mahnvorbereitung_Stufenbelegung_Forderungssitzung()
    {
        var db = await AnmeldenAsync();
        var rechnung = await db.Dokumente.AddDokumentAsync(new Dokument { DokumentTyp = DokumentArt.Rechnung.ToString(), DokumentStatus = "Offen", Nr = 1, Datum = DateTime.Now, Brutto = 119m });
        Assert.NotNull(await db.MahnVorbereitungen.LegeEinmaligAnAsync(rechnung.ID, 1, true, "Test"));
        Assert.Equal(rechnung.ID, Assert.Single(await db.MahnVorbereitungen.GetAlleAsync()).RechnungId);

        Assert.Equal(MahnStufenBelegungArt.Erhalten, (await db.Mahnwesen.BelegeStufeAsync(rechnung.ID, 1, 501, "Test")).Art);
        var zweiter = await db.Mahnwesen.BelegeStufeAsync(rechnung.ID, 1, 502, "Test");
        Assert.Equal(MahnStufenBelegungArt.Belegt, zweiter.Art);
        // The losing claim reports the winner's document id 501 in Stand.
        Assert.Equal(501, zweiter.Stand!.MahnbelegId);

        // The same session object, with the same Schluessel, is inserted twice; the list still
        // holds one session titled "Quartal".
        var sitzung = new ForderungsSitzung { Schluessel = Guid.NewGuid(), Titel = "Quartal", Stichtag = DateTime.Today, Auswahlart = "alle", AuswahlJson = "{}" };
        await db.Forderungsanalyse.LegeSitzungAnAsync(sitzung);
        await db.Forderungsanalyse.LegeSitzungAnAsync(sitzung);
        Assert.Equal("Quartal", Assert.Single(await db.Forderungsanalyse.SitzungenAsync(10)).Titel);
    }

    /// <summary>
    /// An employee, one clock-in booking on 2 March 2026 and an active salary of 3000 are each
    /// written and read back for that employee.
    /// </summary>
    [Fact]
    public async Task B25_Mitarbeiter_Zeitbuchung_Verguetung()
    {
        var db = await AnmeldenAsync();
        var ma = await db.Hr.AddMitarbeiterAsync(new Mitarbeiter { Vorname = "Max", Nachname = "Muster", Personalnummer = "7", Eintrittsdatum = new DateTime(2025, 1, 1) });
        Assert.Equal("Muster", Assert.Single(await db.Hr.GetMitarbeiterAsync()).Nachname);

        var tag = new DateTime(2026, 3, 2);
        await db.Hr.AddZeitbuchungAsync(new HrZeitbuchung { MitarbeiterId = ma.Id, Datum = tag, Zeitpunkt = tag.AddHours(8), Typ = ZeitbuchungTyp.Kommen });
        Assert.Equal(ZeitbuchungTyp.Kommen, Assert.Single(await db.Hr.GetZeitbuchungenAsync(ma.Id, tag)).Typ);

        await db.MitarbeiterAuswertung.AddVerguetungAsync(new MitarbeiterVerguetung { MitarbeiterId = ma.Id, Betrag = 3000m, Waehrung = "EUR", GueltigAb = tag, IstAktiv = true });
        Assert.Equal(3000m, Assert.Single(await db.MitarbeiterAuswertung.GetVerguetungenAsync(ma.Id)).Betrag);
    }

    /// <summary>
    /// An hourly rate of 20 and 6000 actual minutes in March 2026 (100 hours) give personnel costs
    /// of 20 × 100 = 2000.
    /// </summary>
    [Fact]
    public async Task B25_Stundenlohn_zaehlt_mit_den_Iststunden_des_Monats()
    {
        var db = await AnmeldenAsync();
        var ma = await db.Hr.AddMitarbeiterAsync(new Mitarbeiter { Vorname = "Erika", Nachname = "Muster", Personalnummer = "8", Eintrittsdatum = new DateTime(2025, 1, 1) });
        await db.MitarbeiterAuswertung.AddVerguetungAsync(new MitarbeiterVerguetung { MitarbeiterId = ma.Id, Betrag = 20m, Intervall = VerguetungsIntervall.ProStunde, Waehrung = "EUR", GueltigAb = new DateTime(2026, 1, 1), IstAktiv = true });
        await db.Hr.SaveMonatssaldoAsync(new HrMonatssaldo { MitarbeiterId = ma.Id, Jahr = 2026, Monat = 3, IstMinuten = 6000 });

        Assert.Equal(2000m, await db.MitarbeiterAuswertung.GetMonatlichePersonalkostenAsync(ma.Id, 2026, 3));
    }

    [Fact]
    public async Task B26_Maschine()
    {
        var db = await AnmeldenAsync();
        await db.Maschinenverwaltung.AddMaschineAsync(new Maschine { MaschinenName = "Drehbank", Hersteller = "Werk" });
        Assert.Equal("Drehbank", Assert.Single(await db.Maschinenverwaltung.GetMaschinenAsync()).MaschinenName);
    }

    /// <summary>
    /// A top-level folder (empty ParentPath), a document in it and a note on that document. Each
    /// read is filtered by company, by folder path or by document id.
    /// </summary>
    [Fact]
    public async Task B28_Archiv_Ordner_Dokument_Notiz()
    {
        var db = await AnmeldenAsync();
        var firma = db.FirmenModel!.Id;
        await db.ArchiveFolders.CreateAsync(new ArchiveFolder { FirmaId = firma, ParentPath = "", Path = "Vertraege" });
        Assert.Equal("Vertraege", Assert.Single(await db.ArchiveFolders.GetAllAsync(firma)).Path);

        var dokument = await db.ArchiveDocuments.InsertAsync(new ArchiveDocument { Id = Guid.NewGuid(), FirmaId = firma, FolderPath = "Vertraege" });
        Assert.Equal(dokument.Id, Assert.Single(await db.ArchiveDocuments.GetByFolderAsync(firma, "Vertraege")).Id);

        await db.ArchiveNotes.AddAsync(new ArchiveNote { FirmaId = firma, DocumentId = dokument.Id, Title = "Frist", Text = "kuendigen bis Mai" });
        Assert.Equal("Frist", Assert.Single(await db.ArchiveNotes.GetByDocumentAsync(dokument.Id, firma)).Title);
    }

    /// <summary>
    /// The owner invites a colleague, writes a comment and registers the colleague's user id as
    /// mentioned. The colleague's open mentions then report the feature as set up and list exactly
    /// that comment.
    /// </summary>
    [Fact]
    public async Task B29_Kommentar_Erwaehnung_Protokoll()
    {
        var chef = await AnmeldenAsync();
        var email = NeueEmail();
        await chef.BenutzerFirma.AddNewUserByEmailAsync(email, chef.FirmenModel!.Id);
        var kollege = await AnmeldenAsync(email);

        var kommentar = await chef.Kommentare.AddKommentarAsync(new KommentarModel { Kommentar = "@Kollege bitte pruefen", Modul = "Kunden", ObjektID = 3 });
        Assert.Equal("Kunden", Assert.Single(await chef.Kommentare.GetKommentareAsync()).Modul);

        await chef.KommentarErwaehnungen.AbgleichenAsync(kommentar.ID, new KommentarOrt("Kunden", 3, "Kunde 3"), kommentar.Kommentar, new[] { kollege.CurrentBenutzerFirma!.User_Id });
        var offen = await kollege.KommentarErwaehnungen.OffeneFuerMichAsync();
        Assert.True(offen.Eingerichtet);
        Assert.Equal(kommentar.ID, Assert.Single(offen.Zeilen).KommentarId);

        await chef.Logger.AddLogAsync(new LoggerModel { Modul = "Kunden", Aktion = "Geaendert", ObjektID = 3 });
        Assert.Equal("Geaendert", Assert.Single(await chef.Logger.GetLogsAsync()).Aktion);
    }

    /// <summary>
    /// WasPaidAlreadyAddedAsync is true only for the session id stored here, "cs_1", and false for
    /// the unknown "cs_2".
    /// </summary>
    [Fact]
    public async Task B30_Partner_Lizenz_Stripe_Webbestellung()
    {
        var db = await AnmeldenAsync();
        var firma = db.FirmenModel!.Id;
        var verknuepfung = await db.PartnerVerknuepfungRepo.InsertAsync(new PartnerVerknuepfung { FirmaId = firma, PartnerFirmaName = "Partner GmbH", Einladungscode = "ABC" });
        Assert.Equal("Partner GmbH", Assert.Single(await db.PartnerVerknuepfungRepo.GetByFirmaIdAsync(firma)).PartnerFirmaName);

        var benutzer = db.CurrentBenutzerFirma!.User_Id;
        await new LizenzRepository(db).AddLizenzAsync(new Lizenz { LizenzTyp = "Jahr", Lizenzkey = "K-1", FirmaId = firma }, benutzer);
        Assert.Equal("K-1", Assert.Single(await new LizenzRepository(db).GetLizenzenAsync()).Lizenzkey);

        var stripe = new StripeBuyerRepository(db);
        await stripe.AddStripeBuyerAsync(new StripeBuyer { SessionId = "cs_1" }, benutzer);
        Assert.True(await stripe.WasPaidAlreadyAddedAsync("cs_1"));
        Assert.False(await stripe.WasPaidAlreadyAddedAsync("cs_2"));

        var web = new WebRepository(db);
        var bestellung = await web.InsertOrderAsync(new SiteOrder());
        Assert.Equal(bestellung.Id, Assert.Single(await web.LoadOrdersAsync()).Id);
    }
}
