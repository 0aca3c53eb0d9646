/*
 * Each test logs in through the statically imported AnmeldenAsync, writes one or more rows through
 * repositories of DatabaseSupabase and reads them back. Most reads use Assert.Single, so every
 * test relies on its login seeing only the rows it wrote itself. Several tests exercise upsert and
 * version paths. Writing the same key twice must leave one row that holds the latest value.
 * Versioned stores take the expected version and return the next one.
 */
using BribeRio.Database;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Ansichten;
using BribeRio.SharedModels.Beleg;
using BribeRio.SharedModels.Cms.Produktlisten;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Versand;
using BribeRio.SharedModels.Zahlungsarten;
using Xunit;
using static BribeRio.Tests.Database.SupabaseDatenbank;

namespace BribeRio.Tests.Database;

/// <summary>
/// The Supabase jobs whose main read and write need only tables of schema.sql: per job group one write through the
/// repository that DatabaseSupabase holds, read back through the same repository.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseTabellenJobTests
{
    /// <summary>
    /// Creates an open invoice with number nr and a gross amount of 119, returning the stored
    /// document whose ID the tests link to or refer to.
    /// </summary>
    private static async Task<Dokument> RechnungAsync(DatabaseSupabase db, int nr) =>
        await db.Dokumente.AddDokumentAsync(new Dokument
        {
            DokumentTyp = DokumentArt.Rechnung.ToString(), DokumentStatus = "Offen", Nr = nr, Datum = DateTime.Now, Brutto = 119m,
        });

    [Fact]
    public async Task B1_Benutzer_Auswirkung_zaehlt_Belege_Kunden_Produkte()
    {
        var db = await AnmeldenAsync();
        await RechnungAsync(db, 1);
        await db.Kunden.AddKundeAsync(new Kunde { Nachname = "Muster", KundenNr = "1" });
        await db.Produkte.AddOrUpdateAsync(new Produkt { ArtikelNr = "A-1", Bezeichnung = "Schraube" });
        // Each of the three writes above adds one row to its module. Assert.Equal on the sequence
        // also checks the order, so the counts must come back as Dokumente, Kunden and Produkte.
        var zaehlung = await db.GetBenutzerImpactCountsAsync(db.CurrentBenutzerFirma!.User_Id);
        Assert.Equal(new[] { "Dokumente=1", "Kunden=1", "Produkte=1" }, zaehlung.Select(z => $"{z.Modul}={z.Anzahl}"));
    }

    [Fact]
    public async Task B2_Rolle_und_Sitzung_eines_Geraets()
    {
        var db = await AnmeldenAsync();
        var firma = db.FirmenModel!.Id;
        await db.Roles.AddRoleAsync(new FirmaRole { FirmaId = firma, Name = "Lager", PermissionsJson = "{}" });
        Assert.Equal("Lager", Assert.Single(await db.Roles.GetRolesAsync(firma)).Name);

        var sitzung = new UserSession { Firma_Id = firma, User_Id = db.CurrentBenutzerFirma!.User_Id, DeviceId = "PC-1", AppVersion = "1.0" };
        // This is the first heartbeat for device PC-1, reporting app version 1.0.
        await db.UserSessions.UpsertHeartbeatAsync(sitzung, true);
        // A second heartbeat with the same firm, user and device must update the one session row
        // rather than add another, so the read shows 1.1.
        await db.UserSessions.UpsertHeartbeatAsync(new UserSession { Firma_Id = firma, User_Id = sitzung.User_Id, DeviceId = "PC-1", AppVersion = "1.1" }, false);
        Assert.Equal("1.1", Assert.Single(await db.UserSessions.GetSessionsAsync()).AppVersion);
    }

    [Fact]
    public async Task B3_Bankverbindung_Textbaustein_Kondition_Gestaltung_Ansicht_Abteilung()
    {
        var db = await AnmeldenAsync();
        await db.FirmaBankverbindungen.AddAsync(new FirmaBankverbindung { IBAN = "DE02120300000000202051", Bank = "Testbank" });
        Assert.Equal("Testbank", Assert.Single(await db.FirmaBankverbindungen.GetAllAsync()).Bank);

        await db.TextBausteine.AddTextBausteinAsync(new DokumentBausteinModel { Name = "Rechnung", Title = "Standard", Einleitungstext = "Hallo" });
        Assert.Equal("Hallo", Assert.Single(await db.TextBausteine.GetTextBausteineAsync()).Einleitungstext);

        await db.BelegKonditionen.AnlegenAsync(new BelegKonditionsBaustein { DokumentArt = (int)DokumentArt.Angebot, Titel = "Skonto", Inhalt = "2 %", Aktiv = true });
        Assert.Equal("Skonto", Assert.Single(await db.BelegKonditionen.LadeAlleAsync(DokumentArt.Angebot)).Titel);

        // Expected version 0 means no stored row yet; a successful write reports Erfolg and stores
        // version 1.
        var gestaltung = await db.BelegGestaltung.SchreibeAsync(BelegGestaltungBereiche.Gestaltung, "{\"farbe\":1}", 0, "Test");
        Assert.Equal(BelegGestaltungSpeicherArt.Erfolg, gestaltung.Art);
        var stand = await db.BelegGestaltung.LiesAlleAsync();
        // Verfuegbar has to be true before the rows are checked, since the version check below
        // reads stand.Zeilen.
        Assert.True(stand.Verfuegbar);
        Assert.Equal(1, Assert.Single(stand.Zeilen).Version);

        await db.ModulAnsichten.AddAsync(new ModulAnsicht { Modul = "Kunden", Name = "Offene", Freigabe = "privat", DefinitionJson = "{}" });
        Assert.Equal("Offene", Assert.Single(await db.ModulAnsichten.GetAnsichtenAsync("Kunden")).Name);

        await db.Abteilungen.InsertAbteilungAsync(new Abteilung { Name = "Werkstatt", Aktiv = true });
        Assert.Equal("Werkstatt", Assert.Single(await db.Abteilungen.GetAbteilungenAsync()).Name);
    }

    [Fact]
    public async Task B5_Produktbild_Kategorie_Produktliste()
    {
        var db = await AnmeldenAsync();
        var firma = db.FirmenModel!.Id;
        await db.ProduktBilder.AddAsync(new ProduktBild { ArtikelId = 7, BildName = "a.jpg", SortNr = 1 });
        Assert.Equal("a.jpg", Assert.Single(await db.ProduktBilder.GetAllAsync()).BildName);

        await db.ArtikelKategorien.UpsertAsync(new ArtikelKategorie { FirmaId = firma, Name = "Ersatzteile", IsActive = true });
        Assert.Equal("Ersatzteile", Assert.Single(await db.ArtikelKategorien.GetAllAsync(firma)).Name);

        await db.Produktlisten.LegeAnAsync(new ProduktlisteZeile { Id = Guid.NewGuid(), Name = "Neuheiten", EinstellungenJson = "{}" });
        Assert.Equal("Neuheiten", Assert.Single(await db.Produktlisten.LiesListenAsync()).Name);

        // A category is taken away again (null); web products share the table Produkte under their own names.
        var produkt = await db.Produkte.AddOrUpdateAsync(new Produkt { ArtikelNr = "A-1", Bezeichnung = "Schraube", KategorieId = 3 });
        // Passing null as the category removes it. The return value is the number of changed rows,
        // which is 1 for the one id passed in.
        Assert.Equal(1, await db.Produkte.UpdateKategorieAsync([produkt.Id], null));
        Assert.Null(Assert.Single(await db.Produkte.GetProdukteAsync()).KategorieId);
        await db.Produkte.AddProduktWebAsync(new ProduktWebsite { firmaId = firma, ArtikelNr = "W-1", Bezeichnung = "Lampe", kategorieId = 3, seotitleDE = "Lampe" });
        // The web product is looked up by its article number inside page 1 of size 10, because
        // other rows of the shared table can appear on that page.
        Assert.Equal("Lampe", (await db.Produkte.GetProdukteWebPageAsync(1, 10)).Items.Single(p => p.ArtikelNr == "W-1").seotitleDE);
    }

    [Fact]
    public async Task B6_Belegverknuepfung_und_Textstand()
    {
        var db = await AnmeldenAsync();
        var firma = db.FirmenModel!.Id;
        var angebot = await RechnungAsync(db, 1);
        var rechnung = await RechnungAsync(db, 2);
        await db.DokumentLinks.AddLinkAsync(firma, angebot.ID, rechnung.ID, "Folgebeleg");
        // The same link is added a second time, and the read must still show exactly one link.
        await db.DokumentLinks.AddLinkAsync(firma, angebot.ID, rechnung.ID, "Folgebeleg");
        var link = Assert.Single(await db.DokumentLinks.GetAllAsync(firma));
        Assert.Equal(rechnung.ID, link.ToDokumentId);

        await db.DokumentTextSnapshots.UpsertAsync(rechnung.ID, "Einleitung", "<p>a</p>");
        // A second write for the same document and section replaces the first, so only "<p>b</p>"
        // remains.
        await db.DokumentTextSnapshots.UpsertAsync(rechnung.ID, "Einleitung", "<p>b</p>");
        Assert.Equal("<p>b</p>", Assert.Single(await db.DokumentTextSnapshots.GetAlleAsync()).ContentHtml);
    }

    [Fact]
    public async Task B7_Automatisierung_Gutschriftbezug_Beleganforderung()
    {
        var db = await AnmeldenAsync();
        var rechnung = await RechnungAsync(db, 3);
        await db.DokumentAutomatisierungen.AddAutomatisierungAsync(new DokumentAutomatisierung
        {
            Titel = "Miete", QuelleDokumentId = rechnung.ID, StartAb = DateTime.Today, NaechsteFaelligkeit = DateTime.Today.AddMonths(1), Aktiv = true,
        });
        Assert.Equal("Miete", Assert.Single(await db.DokumentAutomatisierungen.GetAutomatisierungenAsync()).Titel);

        // All references of credit note 99 are replaced with one line pointing at the invoice.
        await db.GutschriftBezuege.ErsetzenAsync(99, new[] { new GutschriftBezugZeile { RechnungId = rechnung.ID, Rechnungsnr = "R-3", Betrag = 10m } });
        var bezug = await db.GutschriftBezuege.FuerGutschriftAsync(99);
        // Eingerichtet must be true, which tells a working store apart from an empty result.
        Assert.True(bezug.Eingerichtet);
        Assert.Equal(rechnung.ID, Assert.Single(bezug.Zeilen).RechnungId);

        await db.BelegAnforderungen.AnlegenAsync(new BelegAnforderung { UmsatzId = 5, EntwurfSchluessel = "e-5", Empfaenger = "a@b.de", ZahlungDatum = DateTime.Today, ZahlungBetrag = 12m });
        // The request is found again by its draft key "e-5", and it still carries payment 5.
        Assert.Equal(5, (await db.BelegAnforderungen.ZumEntwurfAsync("e-5"))!.UmsatzId);
    }

    [Fact]
    public async Task B9_Zahlungsart_PayPal_und_Bank_QR()
    {
        var db = await AnmeldenAsync();
        // The name is given with surrounding spaces; the read below expects it trimmed to "Bar".
        await db.Zahlungsarten.AnlegenAsync(new ZahlungsartZeile { Id = Guid.NewGuid(), Name = " Bar ", Eigen = true });
        var arten = await db.Zahlungsarten.LadeAsync();
        Assert.True(arten.Eingerichtet);
        Assert.Equal("Bar", Assert.Single(arten.Zeilen).Name);

        var konto = await db.PaypalKonten.AddKontoAsync(new PaypalKontoModel { Name = "Shop", InvoicerEmail = "pay@firma.de", Waehrung = "EUR" });
        Assert.Equal("Shop", Assert.Single(await db.PaypalKonten.GetKontenAsync()).Name);
        await db.PaypalInvoiceLinks.UpsertLinkAsync(new PaypalInvoiceLinkModel { RechnungNr = "R-1", PaypalKontoId = konto.Id, PaypalInvoiceId = "INV-1", Betrag = 5m });
        // The invoice link is found again by invoice number together with account id.
        Assert.Equal("INV-1", (await db.PaypalInvoiceLinks.GetLinkAsync("R-1", konto.Id)).PaypalInvoiceId);

        await db.BankdatenQr.AddBankdatenAsync(new BankdatenQrModel { Name = "Firma", Iban = "DE02120300000000202051" });
        Assert.Equal("Firma", Assert.Single(await db.BankdatenQr.GetBankdatenAsync()).Name);
    }

    [Fact]
    public async Task B10_Bankabstimmung_und_Autopilot_Ablage()
    {
        var db = await AnmeldenAsync();
        await db.Bankabstimmung.AddAbstimmungAsync(new BankAbstimmungModel { Kontoname = "Giro", Von = new DateTime(2026, 1, 1), Bis = new DateTime(2026, 1, 31), Endsaldo = 10m });
        Assert.Equal("Giro", Assert.Single(await db.Bankabstimmung.GetAbstimmungenAsync()).Kontoname);

        var firma = db.FirmenModel!.Id;
        var benutzer = db.CurrentBenutzerFirma!.User_Id;
        // Expected version 0 creates the storage entry at version 1.
        Assert.Equal(1L, await db.BankAutopilotAblage.SpeichernAsync(firma, benutzer, "regeln", "{\"a\":1}", 0, "Test"));
        // Passing the current version 1 is accepted and raises it to 2, and the load must then
        // return this latest content.
        Assert.Equal(2L, await db.BankAutopilotAblage.SpeichernAsync(firma, benutzer, "regeln", "{\"a\":2}", 1, "Test"));
        var ablage = await db.BankAutopilotAblage.LadenAsync(firma, benutzer, "regeln");
        Assert.Equal("{\"a\":2}", ablage!.Inhalt);
    }

    [Fact]
    public async Task B11_Eingangsrechnung_und_Vertrag()
    {
        var db = await AnmeldenAsync();
        await db.RechnungeingangsBuch.AddBelegAsync(new BelegModel { ExterneRechnungsNr = "ER-1", Brutto = 50m, Rechnungsdatum = DateTime.Today, FaelligAm = DateTime.Today });
        Assert.Equal("ER-1", Assert.Single(await db.RechnungeingangsBuch.GetEingangRechnungsAsync()).ExterneRechnungsNr);

        await db.Vertraege.AnlegenAsync(new Vertrag { Bezeichnung = "Miete", Lieferant = "Vermieter", Betrag = 500m, IntervallMonate = 1, Beginn = DateTime.Today, ErsteFaelligkeit = DateTime.Today });
        var stand = await db.Vertraege.LadenAsync();
        Assert.True(stand.Eingerichtet);
        Assert.Equal("Miete", Assert.Single(stand.Vertraege).Bezeichnung);
    }

    [Fact]
    public async Task B12_Lieferant_und_Bestellung()
    {
        var db = await AnmeldenAsync();
        var lieferant = await db.Lieferanten.AddLieferantAsync(new Lieferant { Name = "Grosshandel", IsAktiv = true });
        Assert.Equal("Grosshandel", Assert.Single(await db.Lieferanten.GetLieferantenAsync()).Name);

        // Id is nullable on Lieferant, so .Value takes the id that the insert filled in.
        await db.EinkaufBestellungen.AddBestellungAsync(new EinkaufBestellung { LieferantId = lieferant.Id!.Value, LieferantName = "Grosshandel", BestellNr = "B-1" },
            new List<EinkaufBestellPosition> { new() { Bezeichnung = "Schrauben", Menge = 10m, EkPreisNetto = 1m } });
        Assert.Equal("B-1", Assert.Single(await db.EinkaufBestellungen.GetBestellungenAsync()).BestellNr);
    }

    [Fact]
    public async Task B13_Lagerort_und_Verbrauchsartikel()
    {
        var db = await AnmeldenAsync();
        await db.Lager.InsertLagerort(new LagerOrt { FirmaId = db.FirmenModel!.Id, Name = "Halle 1", Aktiv = true });
        Assert.Equal("Halle 1", Assert.Single(await db.Lager.GetLagerorte()).Name);

        await db.Verbrauch.InsertArtikelAsync(new VerbrauchsArtikel { Name = "Handschuhe", Einheit = "Paar", Aktiv = true });
        Assert.Equal("Handschuhe", Assert.Single(await db.Verbrauch.GetArtikelAsync()).Name);
    }

    [Fact]
    public async Task B15_Sendung()
    {
        var db = await AnmeldenAsync();
        await db.Versand.AddShipmentAsync(new Shipment { EmpfaengerName = "Erika Muster", EmpfaengerOrt = "Berlin" });
        Assert.Equal("Berlin", Assert.Single(await db.Versand.GetShipmentsAsync()).EmpfaengerOrt);
    }

    [Fact]
    public async Task B31_Webartikel_mit_zwei_Zeilen_derselben_Artikelnummer_wird_geloescht()
    {
        var db = await AnmeldenAsync();
        // A Guid in the article number keeps this test's rows apart from any other row with a W-
        // number.
        var web = new ProduktWebsite { firmaId = db.FirmenModel!.Id, ArtikelNr = $"W-{Guid.NewGuid():N}", Bezeichnung = "Lampe" };
        await db.Produkte.AddProduktWebAsync(web);
        // A second row with the same firm and article number is stored, so two rows share that
        // number.
        await db.Produkte.AddProduktWebAsync(new ProduktWebsite { firmaId = web.firmaId, ArtikelNr = web.ArtikelNr, Bezeichnung = "Lampe" });
        Assert.True(await db.Produkte.DeleteProduktWebAsync(web));
        // No row with that article number may remain, so the delete removed both rows, not just
        // the first.
        Assert.DoesNotContain(await db.Produkte.GetProdukteWebAsync(), p => p.ArtikelNr == web.ArtikelNr);
    }

    [Fact]
    public async Task B15_Neue_Skontovorlagen_behalten_genau_einen_Standard()
    {
        var db = await AnmeldenAsync();
        // Both presets are new, and only the second is flagged as the default.
        await db.Versand.SaveSkontoPresetsAsync(new List<SkontoPresetEntity>
        {
            new() { Id = Guid.Empty, Name = "2 % 10 Tage", Percent = 2m, Days = 10 },
            new() { Id = Guid.Empty, Name = "3 % 7 Tage", Percent = 3m, Days = 7, IsDefault = true },
        });
        // Exactly one preset may be the default after the save, and it has to be the one that was
        // flagged.
        Assert.Equal("3 % 7 Tage", Assert.Single(await db.Versand.GetSkontoPresetsAsync(), p => p.IsDefault).Name);
    }
}
