/*
 * Integration tests that sign in through the statically imported AnmeldenAsync and then drive the
 * returned database object's repositories against real rows. Most tests sign in under a new
 * address from NeueEmail, so each works inside a company of its own; the isolation tests sign in
 * two users and check that neither sees the other's rows. They cover company choice and membership
 * on sign-in, the guard on company-bound calls, the upsert keys of products, stock, settings and
 * number ranges, the monthly document quota, payment sums and the versioned dunning dispatch
 * reservation. The xUnit collection attribute keeps these tests from running in parallel with
 * other classes in the same collection.
 */
using BribeRio.Database;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Licensing;
using BribeRio.SharedModels.Mahnwesen;
using Xunit;
using static BribeRio.Tests.Database.SupabaseDatenbank;

namespace BribeRio.Tests.Database;

/// <summary>
/// The Supabase backend's jobs on real rows: DatabaseSupabase signs a user in and chooses the company, the repositories
/// read and write through the stand-in on the fresh database of <see cref="SupabaseDatenbank"/>.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseJobTests
{
    /// <summary>
    /// Builds an open invoice with the given number and a gross of 119 but no FirmaID. Tests that
    /// save it through AddDokumentAsync expect the repository to fill in the company, as the CRUD
    /// test checks. The quota test sets FirmaID itself because it inserts through the raw client.
    /// </summary>
    private static Dokument Rechnung(int nr) => new()
    {
        DokumentTyp = DokumentArt.Rechnung.ToString(),
        DokumentStatus = "Offen",
        Nr = nr,
        Datum = DateTime.Now,
        Brutto = 119m,
    };

    /// <summary>
    /// Signing in twice with one address must create the company once and select the same company
    /// the second time, with the owner role.
    /// </summary>
    [Fact]
    public async Task Anmeldung_legt_die_eigene_Firma_einmal_an_und_waehlt_sie_danach_wieder()
    {
        // A new address means no membership exists yet, so the first sign-in has to create the
        // company.
        var email = NeueEmail();
        var erste = await AnmeldenAsync(email);
        var zweite = await AnmeldenAsync(email);

        Assert.True(erste.FirmenModel!.Id > 0);
        Assert.Equal(erste.FirmenModel.Id, zweite.FirmenModel!.Id);
        Assert.Equal("Hauptbesitzer", zweite.CurrentBenutzerFirma!.Rolle);
        // Exactly one membership after the second sign-in shows that it did not add a duplicate.
        Assert.Single(zweite.BenutzerFirmaModelsAll);
        Assert.Equal(zweite.FirmenModel.Id, zweite.GetFirmaIdOrThrow());
    }

    /// <summary>
    /// The owner registers an address for their company; signing in with that address joins the
    /// owner's company instead of creating a new one. Deactivating that membership then blocks the
    /// next sign-in.
    /// </summary>
    [Fact]
    public async Task Eingeladener_Benutzer_tritt_der_einladenden_Firma_bei_und_ist_danach_gesperrt_wenn_deaktiviert()
    {
        var chef = await AnmeldenAsync();
        var email = NeueEmail();
        await chef.BenutzerFirma.AddNewUserByEmailAsync(email, chef.FirmenModel!.Id);
        Assert.True(await chef.BenutzerFirma.ExistsForEmailAsync(email, chef.FirmenModel.Id));

        var gast = await AnmeldenAsync(email);
        Assert.Equal(chef.FirmenModel.Id, gast.FirmenModel!.Id);
        Assert.True(gast.CurrentBenutzerFirma!.Aktiv);
        // The list holds two entries here, where the sole owner in the test above had one.
        Assert.Equal(2, gast.BenutzerFirmaModelsAll.Count);

        await chef.BenutzerFirma.SetAktivAsync(gast.CurrentBenutzerFirma.Id, false);
        // Only the exception type and the word "deaktiviert" in its message are checked, not the
        // full text.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => AnmeldenAsync(email));
        Assert.Contains("deaktiviert", ex.Message);
    }

    /// <summary>
    /// Company-bound repository calls need a signed-in user, and after SignOutAsync they throw
    /// instead of returning an empty list.
    /// </summary>
    [Fact]
    public async Task Firmenbezogener_Aufruf_ohne_Anmeldung_wirft()
    {
        var db = await AnmeldenAsync();
        await db.SignOutAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.Kunden.GetKundenAsync());
    }

    /// <summary>
    /// A customer round trip: the saved row is stamped with the signed-in company, and an update
    /// through UpdateKundeASync is visible on the next read.
    /// </summary>
    [Fact]
    public async Task Kunde_anlegen_lesen_aendern()
    {
        var db = await AnmeldenAsync();
        var kunde = await db.Kunden.AddKundeAsync(new Kunde { Vorname = "Erika", Nachname = "Muster", KundenNr = "1005" });

        var gelesen = await db.Kunden.GetKundeByIdAsync(kunde.ID);
        Assert.Equal(db.FirmenModel!.Id, gelesen.FirmaID);
        gelesen.Nachname = "Mustermann";
        Assert.True(await db.Kunden.UpdateKundeASync(gelesen));

        Assert.Equal("Mustermann", (await db.Kunden.GetKundeByIdAsync(kunde.ID)).Nachname);
        // With "1005" as the only stored customer number, the next number is "1006".
        Assert.Equal("1006", await db.Kunden.GetNextKundenNrAsync(db.FirmenModel.Id));
    }

    /// <summary>
    /// User b sees none of a's data. Reading a's customer id returns null, updating it returns
    /// false, b's list is empty, and a's row still holds the old name.
    /// </summary>
    [Fact]
    public async Task Kunde_einer_anderen_Firma_ist_weder_lesbar_noch_aenderbar()
    {
        var a = await AnmeldenAsync();
        var b = await AnmeldenAsync();
        var kunde = await a.Kunden.AddKundeAsync(new Kunde { Vorname = "Max", Nachname = "Fremd" });

        Assert.Null(await b.Kunden.GetKundeByIdAsync(kunde.ID));
        kunde.Nachname = "Geaendert";
        Assert.False(await b.Kunden.UpdateKundeASync(kunde));
        Assert.Empty(await b.Kunden.GetKundenAsync());
        Assert.Equal("Fremd", (await a.Kunden.GetKundeByIdAsync(kunde.ID)).Nachname);
    }

    /// <summary>
    /// ArtikelNr is the upsert key. The second call with "A-1" overwrites the name and returns the
    /// same ProduktID, and the product list holds one row.
    /// </summary>
    [Fact]
    public async Task Produkt_mit_vorhandener_Artikelnummer_wird_aktualisiert_statt_doppelt_angelegt()
    {
        var db = await AnmeldenAsync();
        var erstes = await db.Produkte.AddOrUpdateAsync(new Produkt { ArtikelNr = "A-1", Bezeichnung = "Schraube" });
        var zweites = await db.Produkte.AddOrUpdateAsync(new Produkt { ArtikelNr = "A-1", Bezeichnung = "Schraube M4" });

        Assert.Equal(erstes.ProduktID, zweites.ProduktID);
        Assert.Equal("Schraube M4", (await db.Produkte.GetByArtikelNrAsync("A-1"))!.Bezeichnung);
        Assert.Single(await db.Produkte.GetProdukteAsync());
    }

    /// <summary>
    /// A document round trip: the company is filled in on save, and a changed gross of 238 is read
    /// back after UpdateDokumentAsync.
    /// </summary>
    [Fact]
    public async Task Dokument_anlegen_lesen_aendern()
    {
        var db = await AnmeldenAsync();
        var angelegt = await db.Dokumente.AddDokumentAsync(Rechnung(1));

        var gelesen = await db.Dokumente.GetDokumentByIdAsync(angelegt.ID);
        Assert.Equal(db.FirmenModel!.Id, gelesen!.FirmaID);
        gelesen.Brutto = 238m;
        Assert.True(await db.Dokumente.UpdateDokumentAsync(gelesen));
        Assert.Equal(238m, (await db.Dokumente.GetDokumentByIdAsync(angelegt.ID))!.Brutto);
    }

    /// <summary>
    /// Each of two companies saves one invoice. Company a's count is 1, and its page contains only
    /// its own invoice number 1, not b's number 2.
    /// </summary>
    [Fact]
    public async Task Belegzahl_und_Belegseite_zeigen_nur_die_Belege_der_eigenen_Firma()
    {
        var a = await AnmeldenAsync();
        var b = await AnmeldenAsync();
        await a.Dokumente.AddDokumentAsync(Rechnung(1));
        await b.Dokumente.AddDokumentAsync(Rechnung(2));

        Assert.Equal(1, await a.Dokumente.GetDokumentenCountAsync());
        Assert.Equal(1, Assert.Single(await a.Dokumente.GetPagedDokumentenAsync(1, 10)).Nr);
    }

    /// <summary>
    /// Seeds exactly BelegKontingent.Basis invoices dated now for this company, then expects the
    /// quota count to match and the next AddDokumentAsync to throw
    /// BelegKontingentErreichtException.
    /// </summary>
    [Fact]
    public async Task Belegkontingent_zaehlt_die_gespeicherten_Belege_des_Monats_und_sperrt_den_naechsten()
    {
        var db = await AnmeldenAsync();
        var firma = db.FirmenModel!.Id;
        // Rows are inserted straight through the client, so FirmaID has to be set here rather than
        // by the repository.
        var monat = Enumerable.Range(1, BelegKontingent.Basis).Select(nr => { var d = Rechnung(nr); d.FirmaID = firma; return d; }).ToList();
        await db.Client.From<Dokument>().Insert(monat);
        // TarifMelden records a tariff for this company id. The finally block calls Vergessen for
        // the same id, so the entry is removed even when an assertion fails and does not carry
        // over to other tests.
        BelegKontingentSperre.TarifMelden(firma, "Rechnung");
        try
        {
            // A window of 40 days either side of today contains all seeded rows dated now.
            Assert.Equal(BelegKontingent.Basis, await db.Dokumente.ZaehleKontingentBelegeAsync(DateTime.Today.AddDays(-40), DateTime.Today.AddDays(40)));
            await Assert.ThrowsAsync<BelegKontingentErreichtException>(() => db.Dokumente.AddDokumentAsync(Rechnung(BelegKontingent.Basis + 1)));
        }
        finally
        {
            BelegKontingentSperre.Vergessen(firma);
        }
    }

    /// <summary>
    /// Two payments of 100 and 19 on one invoice add up to 119 in the dictionary keyed by document
    /// id, and both remain as separate rows.
    /// </summary>
    [Fact]
    public async Task Zahlungseingaenge_werden_je_Dokument_summiert()
    {
        var db = await AnmeldenAsync();
        var dok = await db.Dokumente.AddDokumentAsync(Rechnung(1));
        await db.Dokumente.AddDokumentZahlungseingangAsync(new ZahlungseingangModel { DokumentId = dok.ID, Betrag = 100m, Zahlungsdatum = DateTime.Today });
        await db.Dokumente.AddDokumentZahlungseingangAsync(new ZahlungseingangModel { DokumentId = dok.ID, Betrag = 19m, Zahlungsdatum = DateTime.Today });

        var summen = await db.Dokumente.GetZahlungseingaengeSummenAsync(new List<int> { dok.ID });
        Assert.Equal(119m, summen[dok.ID]);
        Assert.Equal(2, (await db.Dokumente.GetDokumentZahlungseingaengeByDokumentIdAsync(dok.ID)).Count);
    }

    /// <summary>
    /// The lower-case search "miete" matches the remark "Miete März". Both the list and the KPI sum
    /// are filtered, so the total is 500 rather than 580.
    /// </summary>
    [Fact]
    public async Task Zahlungsuebersicht_und_ihre_Kennzahlen_zeigen_nur_die_Zahlungen_zum_Suchtext()
    {
        var db = await AnmeldenAsync();
        var miete = await db.RechnungeingangsBuch.AddZahlungseingangAsync(new ZahlungseingangModel { Betrag = 500m, Bemerkung = "Miete März", Zahlungsdatum = DateTime.Today });
        await db.RechnungeingangsBuch.AddZahlungseingangAsync(new ZahlungseingangModel { Betrag = 80m, Bemerkung = "Strom", Zahlungsdatum = DateTime.Today });

        Assert.Equal(miete.Id, Assert.Single(await db.RechnungeingangsBuch.GetZahlungseingaengeUebersichtAsync(suchtext: "miete")).Id);
        Assert.Equal(500m, (await db.RechnungeingangsBuch.GetZahlungseingaengeUebersichtKpiAsync(suchtext: "miete")).SummeGesamt);
    }

    /// <summary>
    /// Product and storage location together key the stock row: saving 5 and then 3 for product 7
    /// at location 1 leaves one row of 3, not 8. The movement of -2 is stored as its own row, and
    /// the stock row read afterwards still shows 3.
    /// </summary>
    [Fact]
    public async Task Lagerbestand_je_Produkt_und_Ort_wird_einmal_angelegt_und_dann_fortgeschrieben()
    {
        var db = await AnmeldenAsync();
        var firma = db.FirmenModel!.Id;
        await db.Lager.AddOrUpdateAsync(new Lagerbestand { FirmaId = firma, ProduktId = 7, LagerOrtId = 1, BestandMenge = 5 });
        await db.Lager.AddOrUpdateAsync(new Lagerbestand { FirmaId = firma, ProduktId = 7, LagerOrtId = 1, BestandMenge = 3 });
        await db.Lager.AddBewegungAsync(new Lagerbewegung { FirmaId = firma, ProduktId = 7, MengeDelta = -2, Datum = DateTime.Now });

        Assert.Equal(3, Assert.Single(await db.Lager.GetLagerbestaendeAsync(firma, 7)).BestandMenge);
        // The window from one hour before to one hour after now contains the movement just dated
        // now.
        Assert.Equal(-2, Assert.Single(await db.Lager.GetLagerbewegungenAsync(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1))).MengeDelta);
    }

    /// <summary>
    /// The lower-case search "mutter" finds only the product named "Mutter", and the single result
    /// carries that product's id.
    /// </summary>
    [Fact]
    public async Task Artikelsuche_im_Lager_liefert_die_Bestandszeilen_der_passenden_Artikel()
    {
        var db = await AnmeldenAsync();
        var firma = db.FirmenModel!.Id;
        var schraube = await db.Produkte.AddOrUpdateAsync(new Produkt { ArtikelNr = "S-1", Bezeichnung = "Schraube" });
        var mutter = await db.Produkte.AddOrUpdateAsync(new Produkt { ArtikelNr = "M-1", Bezeichnung = "Mutter" });
        await db.Lager.AddOrUpdateAsync(new Lagerbestand { FirmaId = firma, ProduktId = schraube.Id, LagerOrtId = 1, BestandMenge = 5 });
        await db.Lager.AddOrUpdateAsync(new Lagerbestand { FirmaId = firma, ProduktId = mutter.Id, LagerOrtId = 2, BestandMenge = 3 });

        Assert.Equal(mutter.Id, Assert.Single(await db.Lager.SearchArtikelLagerorteAsync(firma, "mutter", 1)).ProduktId);
    }

    /// <summary>
    /// Settings are stored once per company. A second save replaces the accent colour, and a direct
    /// query on the settings table for this company finds a single row.
    /// </summary>
    [Fact]
    public async Task Rechnungseinstellungen_werden_je_Firma_einmal_gespeichert()
    {
        var db = await AnmeldenAsync();
        await db.Einstellungen.SaveOrUpdateFieldRechnungConfig(new RechnungConfig { AkzentFarbeHex = "#112233" });
        await db.Einstellungen.SaveOrUpdateFieldRechnungConfig(new RechnungConfig { AkzentFarbeHex = "#445566" });

        var einstellungen = await db.Einstellungen.GetEinstellungenAsync();
        Assert.Equal("#445566", einstellungen.RechnungConfig!.AkzentFarbeHex);
        Assert.Single((await db.Client.From<Firma_EinstellungenModel>().Where(x => x.Firma_Id == db.FirmenModel!.Id).Get()).Models);
    }

    /// <summary>
    /// Saving an older copy of the settings must not overwrite the customer-group catalogue stored
    /// after that copy was read.
    /// </summary>
    [Fact]
    public async Task Allgemeines_Speichern_einer_alten_Fassung_behaelt_den_gespeicherten_Kundengruppenkatalog()
    {
        var db = await AnmeldenAsync();
        // Creates the settings row, so the next read returns a copy that exists before the groups
        // are stored.
        await db.Einstellungen.SaveOrUpdateFieldRechnungConfig(new RechnungConfig());
        var alt = await db.Einstellungen.GetEinstellungenAsync();
        await db.Einstellungen.UpdateKundengruppenAsync(new List<string> { "Handel", "Privat" }, "Privat");

        // The stale copy carries an outdated group list; after saving it, the stored catalogue
        // "Handel", "Privat" with default "Privat" is still expected.
        alt.AppConfig = new AppConfig { Kundengruppen = new List<string> { "Veraltet" } };
        await db.Einstellungen.UpdateEinstellungenAsync(alt);

        var gespeichert = (await db.Einstellungen.GetEinstellungenAsync()).AppConfig!;
        Assert.Equal(new[] { "Handel", "Privat" }, gespeichert.Kundengruppen);
        Assert.Equal("Privat", gespeichert.KundengruppeStandard);
    }

    /// <summary>
    /// The document type keys the number range. The second save for "Rechnung" replaces the prefix
    /// "RE" with "R-" instead of adding a second range.
    /// </summary>
    [Fact]
    public async Task Nummernkreis_je_Belegart_wird_ersetzt_statt_verdoppelt()
    {
        var db = await AnmeldenAsync();
        await db.Nummernkreise.UpdateOrInsertNummernkreisAsync(new Nummernkreis { StrDokumentTyp = "Rechnung", Präfix = "RE" });
        await db.Nummernkreise.UpdateOrInsertNummernkreisAsync(new Nummernkreis { StrDokumentTyp = "Rechnung", Präfix = "R-" });

        Assert.Equal("R-", Assert.Single(await db.Nummernkreise.GetNummernkreiseAsync()).Präfix);
    }

    /// <summary>
    /// A saved dunning notice is read back with its amount. UserId is filled in from the signed-in
    /// membership's User_Id although the model never set it.
    /// </summary>
    [Fact]
    public async Task Mahnung_anlegen_und_lesen()
    {
        var db = await AnmeldenAsync();
        var mahnung = await db.Mahnwesen.AddMahnungAsync(new MahnungModel
        {
            BelegId = 11, RechnungsNr = "RE-11", MahnStufe = 1, MahnDatum = DateTime.Today, OffenerBetrag = 50m,
            Rechnungsdatum = DateTime.Today.AddDays(-30), Faelligkeitsdatum = DateTime.Today.AddDays(-16),
            Zahlungsfrist = DateTime.Today.AddDays(14),
        });

        var gelesen = Assert.Single(await db.Mahnwesen.GetMahnungenAsync());
        Assert.Equal(mahnung.Id, gelesen.Id);
        Assert.Equal(50m, gelesen.OffenerBetrag);
        Assert.Equal(db.CurrentBenutzerFirma!.User_Id, gelesen.UserId);
        // Only the date part of the payment deadline is compared.
        Assert.Equal(DateTime.Today.AddDays(14), gelesen.Zahlungsfrist!.Value.Date);
    }

    /// <summary>
    /// Two processes compete for the dispatch of document 21. The first gets Erhalten; the second
    /// gets Belegt and sees the first process id in Stand. Once the first releases without sending,
    /// the second takes the reservation over under its own id.
    /// </summary>
    [Fact]
    public async Task Mahnversand_zweite_Reservierung_trifft_die_Eindeutigkeit_und_sieht_den_ersten_Vorgang()
    {
        var db = await AnmeldenAsync();
        Guid erster = Guid.NewGuid(), zweiter = Guid.NewGuid();

        var erhalten = await db.Mahnwesen.ReserviereVersandAsync(21, erster, MahnVersandReservierungZweck.Email, "PC1", "Anna");
        Assert.Equal(MahnVersandReservierungArt.Erhalten, erhalten.Art);
        var besetzt = await db.Mahnwesen.ReserviereVersandAsync(21, zweiter, MahnVersandReservierungZweck.Post, "PC2", "Bert");
        Assert.Equal(MahnVersandReservierungArt.Belegt, besetzt.Art);
        Assert.Equal(erster, besetzt.Stand!.VorgangId);

        Assert.True(await db.Mahnwesen.BeendeVersandAsync(21, erster, versendet: false));
        var uebernommen = await db.Mahnwesen.ReserviereVersandAsync(21, zweiter, MahnVersandReservierungZweck.Post, "PC2", "Bert");
        Assert.Equal(MahnVersandReservierungArt.Erhalten, uebernommen.Art);
        Assert.Equal(zweiter, uebernommen.Stand!.VorgangId);
        // The release and the takeover raise the version by one each: the takeover sets it, the trigger adds no second step.
        Assert.Equal(besetzt.Stand.Version + 2, uebernommen.Stand.Version);
    }

    /// <summary>
    /// Ending a dispatch with versendet true raises the stored version by exactly one and moves
    /// GeaendertAmUtc later than at reservation time.
    /// </summary>
    [Fact]
    public async Task Mahnversand_beenden_hebt_die_Version_und_erneuert_die_Aenderungszeit()
    {
        var db = await AnmeldenAsync();
        var vorgang = Guid.NewGuid();
        var reserviert = (await db.Mahnwesen.ReserviereVersandAsync(22, vorgang, MahnVersandReservierungZweck.Email, "PC1", "Anna")).Stand!;

        Assert.True(await db.Mahnwesen.BeendeVersandAsync(22, vorgang, versendet: true));
        var beendet = (await db.Mahnwesen.LiesVersandReservierungAsync(22))!;
        Assert.Equal(reserviert.Version + 1, beendet.Version);
        Assert.True(beendet.GeaendertAmUtc > reserviert.GeaendertAmUtc);
    }
}
