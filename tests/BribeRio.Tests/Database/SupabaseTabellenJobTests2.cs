/*
 * Integration tests that sign in against the Supabase test database through AnmeldenAsync, write
 * rows through the repositories of the returned context and read them back through that same
 * context. Each test expects exactly the rows it wrote, so it relies on every AnmeldenAsync call
 * giving a context whose firm starts without these rows; the B17 test with two contexts makes that
 * separation its subject. Beyond plain round trips, the tests pin down upsert behaviour (a later
 * write replaces an earlier one), duplicate handling, date range filters, how a colleague sees a
 * private appointment, and how far back the booking history search reaches.
 */
using BribeRio.Database;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kalender;
using BribeRio.SharedModels.Kontierung;
using BribeRio.SharedModels.Statistik;
using BribeRio.SharedModels.Tax;
using BribeRio.SharedModels.Tax.Euer;
using Xunit;
using static BribeRio.Tests.Database.SupabaseDatenbank;

namespace BribeRio.Tests.Database;

/// <summary>
/// The Supabase jobs of e-mail, eBay, calendar, statistics and tax whose main read and write need only tables of
/// schema.sql, written and read back through DatabaseSupabase's repositories.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseTabellenJobTests2
{
    [Fact]
    public async Task B16_Konto_Vorlage_Gruppe_Versandprotokoll_Posteingang()
    {
        var db = await AnmeldenAsync();
        await db.EmailKonten.UpsertAsync(new EmailKonto { AnzeigeName = "Info", EmailAdresse = "info@firma.de", SmtpHost = "smtp.firma.de", SmtpPort = 587, Aktiv = true });
        Assert.Equal("info@firma.de", Assert.Single(await db.EmailKonten.GetForCurrentFirmaAsync()).EmailAdresse);

        // An empty template model is enough to create a row; the test only checks that exactly one
        // template exists afterwards.
        await db.EmailTemplates.AddTemplateAsync(new EmailTemplatesModel());
        Assert.Single(await db.EmailTemplates.GetTemplatesForCurrentFirmaAsync());

        // The name is passed with surrounding spaces and read back as "Kunden", so the group name
        // is expected to be stored trimmed.
        await db.EmailGroups.CreateGroupAsync(" Kunden ");
        Assert.Equal("Kunden", Assert.Single(await db.EmailGroups.GetGroupsAsync()).Name);

        // The log entry is found again by customer id 4 alone, so GetForKundeAsync has to select
        // by the KundeId written here.
        await db.EmailSendLog.AddSendLogAsync(new EmailSendLogModel { KundeId = 4, To = "k@kunde.de", Betreff = "Rechnung", SentAt = DateTime.UtcNow });
        Assert.Equal("Rechnung", Assert.Single(await db.EmailSendLog.GetForKundeAsync(4)).Betreff);

        // The mail carries account id, folder, UidValidity and Uid, and the identical object is
        // offered twice below.
        var mail = new EmailReceivedModel { KontoId = 1, FolderPath = "INBOX", UidValidity = 1, Uid = 9, KundeId = 4, Betreff = "Frage", Datum = DateTime.UtcNow };
        // AddIfNewAsync returns true when it stores the mail; the second call with the same object
        // must return false, and the Single checks that follow show that no second row was
        // written.
        Assert.True(await db.EmailReceived.AddIfNewAsync(mail));
        Assert.False(await db.EmailReceived.AddIfNewAsync(mail));
        Assert.Equal("Frage", Assert.Single(await db.EmailReceived.GetForKundeAsync(4)).Betreff);
        // The header query uses the same account id and folder as the stored mail, with 10 and 0
        // as its remaining arguments, and must return that one mail.
        Assert.Equal("Frage", Assert.Single(await db.EmailReceived.GetHeadersAsync(1, "INBOX", 10, 0)).Betreff);
    }

    [Fact]
    public async Task B17_Token_Import_Bewertung()
    {
        var db = await AnmeldenAsync();
        // Two upserts with expiry times two and four hours ahead. The read must return the later
        // one, so only one token is kept and the second write replaces the first.
        await db.EbayAuthTokens.UpsertEbayAuthTokenAsync(new eBayAuthTokenModel { AccessTokenExpirationTime = DateTime.UtcNow.AddHours(2) });
        await db.EbayAuthTokens.UpsertEbayAuthTokenAsync(new eBayAuthTokenModel { AccessTokenExpirationTime = DateTime.UtcNow.AddHours(4) });
        // The expected time is computed again after the awaits, so the one-minute tolerance
        // absorbs the time the calls take.
        Assert.Equal(DateTime.UtcNow.AddHours(4), (await db.EbayAuthTokens.GetEbayAuthTokenAsync())!.AccessTokenExpirationTime, TimeSpan.FromMinutes(1));

        // An import order needs only an order id and a creation date string inside the nested
        // order for this round trip.
        await db.EbayImport.AddEbayImportOrderAsync(new eBayOrder { OrderId = "O-1", Order = new() { CreationDate = "2026-01-02T10:00:00Z" } });
        Assert.Equal("O-1", Assert.Single(await db.EbayImport.GetEbayImportOrdersAsync()).OrderId);

        // The eBay feedback type goes in through UpsertBewertungAsync and comes back as a row
        // whose FeedbackId holds the FeedbackID given here.
        await db.Bewertungen.UpsertBewertungAsync(new eBaySvc.FeedbackDetailType { FeedbackID = "F-1" });
        Assert.Equal("F-1", Assert.Single(await db.Bewertungen.GetBewertungenAsync()).FeedbackId);
    }

    [Fact]
    public async Task B17_Bewertung_gleicher_Nummer_bleibt_je_Firma_eigen()
    {
        // The tuple awaits the two sign-ins one after the other, giving two separate contexts a
        // and b.
        var (a, b) = (await AnmeldenAsync(), await AnmeldenAsync());
        // Both contexts write the same feedback number. Each must then see exactly its own single
        // row, so the number may repeat across firms without one write replacing the other's row
        // or showing up there.
        await a.Bewertungen.UpsertBewertungAsync(new eBaySvc.FeedbackDetailType { FeedbackID = "F-7" });
        await b.Bewertungen.UpsertBewertungAsync(new eBaySvc.FeedbackDetailType { FeedbackID = "F-7" });
        // b is read right after its own write and a only afterwards, so b's write must not have
        // replaced a's row.
        Assert.Equal("F-7", Assert.Single(await b.Bewertungen.GetBewertungenAsync()).FeedbackId);
        Assert.Equal("F-7", Assert.Single(await a.Bewertungen.GetBewertungenAsync()).FeedbackId);
    }

    [Fact]
    public async Task B18_Termin_im_Zeitraum()
    {
        var db = await AnmeldenAsync();
        // A two-hour appointment in one morning; the first query covers that whole day, from
        // midnight to the next midnight.
        var start = new DateTime(2026, 3, 2, 9, 0, 0);
        await db.Kalender.AddTerminAsync(new KalenderTermin { Titel = "Montage", StartZeit = start, EndeZeit = start.AddHours(2) });
        Assert.Equal("Montage", Assert.Single(await db.Kalender.GetTermineByRangeAsync(start.Date, start.Date.AddDays(1))).Titel);
        // The following day holds no part of the appointment, so the range query must return
        // nothing for it.
        Assert.Empty(await db.Kalender.GetTermineByRangeAsync(start.Date.AddDays(1), start.Date.AddDays(2)));
    }

    [Fact]
    public async Task B19_Teilnehmer_doppelt_genannt()
    {
        var db = await AnmeldenAsync();
        var start = new DateTime(2026, 3, 2, 9, 0, 0);
        // AddTerminAsync returns the stored appointment, and its Id is needed to set participants.
        var termin = await db.Kalender.AddTerminAsync(new KalenderTermin { Titel = "Montage", StartZeit = start, EndeZeit = start.AddHours(2) });
        var monteur = Guid.NewGuid();
        // The first call names the same user twice and the second call names that user once.
        // Afterwards exactly one participant row must exist, so duplicates within a call collapse
        // and a later call replaces the set rather than adding to it.
        await db.Kalender.SetTeilnehmerAsync(termin.Id, new[] { monteur, monteur });
        await db.Kalender.SetTeilnehmerAsync(termin.Id, new[] { monteur });
        Assert.Equal(monteur, Assert.Single(await db.Kalender.GetTeilnehmerAsync(termin.Id)).User_Id);
    }

    [Fact]
    public async Task B20_Dashboard_zaehlt_offene_Rechnungen()
    {
        var db = await AnmeldenAsync();
        // An invoice document with status "Offen"; the dashboard summary for this firm must count
        // it as one open invoice.
        await db.Dokumente.AddDokumentAsync(new Dokument { DokumentTyp = DokumentArt.Rechnung.ToString(), DokumentStatus = "Offen", Nr = 1, Datum = DateTime.Now, Brutto = 119m });
        // The filter is bound to the signed-in firm's id, so FirmenModel must already be set after
        // AnmeldenAsync.
        var kpi = await db.StatistikAuswertung.GetDashboardSummaryAsync(new StatistikFilter { FirmaId = db.FirmenModel!.Id });
        Assert.Equal(1, kpi.OffeneRechnungen);
    }

    [Fact]
    public async Task B21_Datev_Profil_und_Kontierungsregel()
    {
        var db = await AnmeldenAsync();
        // Two upserts differ only in BeraterNr. Reading back by firm gives the second one, so each
        // firm keeps one profile and the later write wins.
        await db.DatevProfil.UpsertAsync(new DatevProfil { BeraterNr = "1001", MandantNr = "2", Sachkontonummernlaenge = 4, WjBeginnMonat = 1, WjBeginnTag = 1 });
        await db.DatevProfil.UpsertAsync(new DatevProfil { BeraterNr = "1002", MandantNr = "2", Sachkontonummernlaenge = 4, WjBeginnMonat = 1, WjBeginnTag = 1 });
        Assert.Equal("1002", (await db.DatevProfil.GetByFirmaAsync())!.BeraterNr);

        // The rule is marked active so that GetAktiveRegelnAsync returns it.
        await db.Kontierung.AddRegelAsync(new KontierungsRegel { Name = "Tanken", Aktiv = true, ZielSachkonto = "4530" });
        Assert.Equal("4530", Assert.Single(await db.Kontierung.GetAktiveRegelnAsync()).ZielSachkonto);
    }

    [Fact]
    public async Task B22_Steuerformulare_Anlagegut_Festschreibung()
    {
        var db = await AnmeldenAsync();
        // Each tax form is added and then listed, and each list must hold exactly the one row just
        // added.
        await db.UStVA.AddUStVAAsync(new UStVAModel { Jahr = 2026, Periode = 1, Kz81_StpflichtigeUmsaetze19 = 100m });
        Assert.Equal(100m, Assert.Single(await db.UStVA.GetUStVAListAsync()).Kz81_StpflichtigeUmsaetze19);

        await db.UStJahrFormular.AddAsync(new UStJahrFormularDatensatz { Jahr = 2025, FormularStandJson = "{}" });
        Assert.Equal(2025, Assert.Single(await db.UStJahrFormular.GetListAsync()).Jahr);
        // Unlike the other forms, the Dfv record is given the firm id explicitly.
        await db.DfvFormular.AddAsync(new DfvFormularDatensatz { FirmaId = db.FirmenModel!.Id, Jahr = 2025, FormularStandJson = "{}" });
        Assert.Equal(2025, Assert.Single(await db.DfvFormular.GetListAsync()).Jahr);
        await db.EuerFormular.AddAsync(new EuerFormularDatensatz { Jahr = 2025, Von = new DateTime(2025, 1, 1), Bis = new DateTime(2025, 12, 31), FormularStandJson = "{}" });
        Assert.Equal(2025, Assert.Single(await db.EuerFormular.GetListAsync()).Jahr);

        // AnlegenAsync returns an int that must be positive on success; the asset is then found
        // again by its name.
        Assert.True(await db.Anlagen.AnlegenAsync(new Anlagegut { Bezeichnung = "Stapler", Anschaffungsdatum = new DateTime(2025, 5, 1), AfaBeginn = new DateTime(2025, 5, 1), AnschaffungskostenNetto = 12000m, NutzungsdauerMonate = 96, BetrieblicherAnteil = 100m }) > 0);
        Assert.Equal("Stapler", Assert.Single(await db.Anlagen.GetAlleAsync()).Bezeichnung);

        // Locking a business year takes the header and its lines together; one line with carrier
        // id, carrier kind and content fingerprint is enough here.
        var fest = await db.EuerFestschreibung.AnlegenAsync(new EuerFestschreibung { Wirtschaftsjahr = 2025, ZeitraumVon = new DateTime(2025, 1, 1), ZeitraumBis = new DateTime(2025, 12, 31), WjBeginnMonat = 1 },
            new[] { new EuerFestschreibungZeile { TraegerId = 1, Traeger = "beleg", InhaltFingerabdruck = "x" } });
        // A successful lock reports no Fehler and leaves exactly one lock for that year.
        Assert.Null(fest.Fehler);
        Assert.Single(await db.EuerFestschreibung.GetFuerJahrAsync(2025));
    }

    [Fact]
    public async Task B23_Oss_Konfiguration_Ledger_Meldung_Protokoll()
    {
        var db = await AnmeldenAsync();
        // The configuration is saved together with a second string argument and read back; only
        // the OssAktiv flag is checked.
        await db.OssKonfiguration.SpeichereAsync(new OssKonfigurationsStand { OssAktiv = true }, "Test");
        Assert.True((await db.OssKonfiguration.LadeAsync())!.OssAktiv);

        // The transaction is read back by the same year and quarter values that it carries in
        // OssJahr and OssQuartal.
        await db.OssLedger.AddTransaktionAsync(new OssTransaction
        {
            TransaktionsDatum = new DateTime(2026, 2, 3), SteuerStichtag = new DateTime(2026, 2, 3), OssJahr = 2026, OssQuartal = 1,
            BelegTyp = "Rechnung", BelegNummer = "R-9", KundenLand = "FR", Bestimmungsland = "FR", MeldeNetto = 100m, MeldeUst = 20m,
        });
        Assert.Equal("R-9", Assert.Single(await db.OssLedger.GetTransaktionenAsync(2026, 1)).BelegNummer);

        // A return can be stored with an empty set of lines, and listing by year finds it together
        // with its quarter.
        await db.OssMeldung.AddMeldungAsync(new OssReturn { Jahr = 2026, Quartal = 1, Verfahren = "Union", Status = "Entwurf" }, Array.Empty<OssReturnLine>());
        Assert.Equal(1, Assert.Single(await db.OssMeldung.GetMeldungenAsync(2026)).Quartal);

        await db.OssAudit.AddAsync(new OssAuditEintrag { Zeitpunkt = DateTime.UtcNow, Benutzer = "Test", Aktion = "Anlegen", EntitaetsTyp = "Meldung", EntitaetsId = "1", Quelle = "Test" });
        // The audit query spans one hour on either side of now, which contains the entry's
        // timestamp.
        Assert.Equal("Meldung", Assert.Single(await db.OssAudit.GetAsync(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1))).EntitaetsTyp);
    }

    [Fact]
    public async Task B32_Privater_Termin_eines_Kollegen_trifft_keinen_Kundenfilter()
    {
        // Two users take part: the colleague signs in with a fresh e-mail address, and the owner
        // signs in with a default sign-in and its own firm.
        var email = NeueEmail();
        var kollege = await AnmeldenAsync(email);
        var inhaber = await AnmeldenAsync();
        // The order matters. The owner first adds the colleague's address to the firm, the
        // colleague then accepts through the invitation service without confirmation, and only
        // after that can the colleague select the owner's firm.
        await inhaber.BenutzerFirma.AddNewUserByEmailAsync(email, inhaber.FirmenModel!.Id);
        await new BribeRio.Database.Einladungen.SupabaseEinladungsDienst(kollege).UebernimmOhneRueckfrageAsync();
        await kollege.WaehleFirmaAsync(inhaber.FirmenModel.Id);
        var start = new DateTime(2026, 5, 4, 9, 0, 0);
        // The owner creates a private appointment that also carries customer id 7.
        await inhaber.Kalender.AddTerminAsync(new KalenderTermin { Titel = "Arzt", StartZeit = start, EndeZeit = start.AddHours(1), IstPrivat = true, KundeId = 7 });

        // The provider reads through the colleague's calendar repository and gets the user id on
        // demand from the colleague's current firm membership.
        var anbieter = new BribeRio.Database.Kalender.TerminCalendarProvider(kollege.Kalender, () => kollege.CurrentBenutzerFirma!.User_Id);
        // Without a filter the colleague sees the private appointment, but titled "Belegt" instead
        // of with its own title.
        Assert.Equal("Belegt", Assert.Single(await anbieter.GetEventsAsync(start.Date, start.Date.AddDays(1), new KalenderFilter(), default)).Titel);
        // With a customer filter of 7 the private appointment is not returned, although it carries
        // that customer id.
        Assert.Empty(await anbieter.GetEventsAsync(start.Date, start.Date.AddDays(1), new KalenderFilter { KundeId = 7 }, default));
    }

    [Fact]
    public async Task B33_Kontierungshistorie_findet_einen_Partner_hinter_sechzig_neueren_Eintraegen()
    {
        var db = await AnmeldenAsync();
        // The single "tankstelle" entry is written first and then buried under sixty newer entries
        // for another partner.
        await db.Kontierung.AddLernEintragAsync(new BuchungsLernEintrag { PartnerNameNormalized = "tankstelle", Sachkonto = "4530" });
        for (int i = 0; i < 60; i++)
            await db.Kontierung.AddLernEintragAsync(new BuchungsLernEintrag { PartnerNameNormalized = "buero", Sachkonto = "4930" });
        // The search must still find it by partner name, both with an empty second argument and
        // with "kein-hash", so the lookup reaches past the sixty most recent entries.
        Assert.Equal("4530", Assert.Single(await db.Kontierung.FindHistorieAsync("tankstelle", "")).Sachkonto);
        Assert.Equal("4530", Assert.Single(await db.Kontierung.FindHistorieAsync("tankstelle", "kein-hash")).Sachkonto);
    }
}
