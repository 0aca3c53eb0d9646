/*
 * Drives the repositories of signed-in sessions through the Supabase client against the PostgreSQL
 * database named by BRIBERIO_PG. Each test checks what the database functions return, covering
 * PIN, invitations, DATEV batches and transfers, the chart of accounts, tax advisor access,
 * customer KPIs and the dunning protection check. Sessions come from AnmeldenAsync in
 * SupabaseDatenbank, so each test works in the company of the user it signs in. The collection
 * attribute makes xUnit run these tests one after another with the rest of that collection. A few
 * steps write or drop objects with plain SQL to reach states the repositories cannot create.
 */
using System.Security.Cryptography;
using System.Text;
using BribeRio.Database;
using BribeRio.Database.Analyse.Ki;
using BribeRio.Database.Einladungen;
using BribeRio.Database.SqlRepository;
using BribeRio.Database.Steuerberater;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung.Datev;
using BribeRio.SharedModels.Kontenplan;
using BribeRio.SharedModels.Steuerberater;
using Npgsql;
using Supabase.Postgrest.Exceptions;
using Xunit;
using static BribeRio.Tests.Database.SupabaseDatenbank;

namespace BribeRio.Tests.Database;

/// <summary>
/// The database functions of DATEV export and transfer, chart of accounts, tax advisor access, PIN, invitations,
/// customer KPIs and dunning protection, each reached through its repository as the program calls it.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseFunktionen5Tests
{
    [Fact]
    public async Task Eigene_Pin_wird_gesetzt_geprueft_und_nur_mit_der_bisherigen_geaendert()
    {
        // The PIN calls act on the signed-in user's own company membership.
        var pins = (await AnmeldenAsync()).BenutzerFirma;
        Assert.False(await pins.HatEigenePinAsync());
        Assert.Equal(PinPruefErgebnis.KeinePin, (await pins.PruefeEigenePinAsync("1234")).Ergebnis);
        // Setting an empty PIN while none exists reports KeinePin and creates nothing.
        Assert.Equal(PinPruefung.KeinePin, await pins.SetzeEigenePinAsync(null, ""));
        Assert.Equal(PinPruefung.Richtig, await pins.SetzeEigenePinAsync(null, "1234"));
        Assert.True(await pins.HatEigenePinAsync());
        // The check trims the input, so " 1234 " matches the stored 1234.
        Assert.Equal(PinPruefung.Richtig, await pins.PruefeEigenePinAsync(" 1234 "));
        Assert.Equal(PinPruefung.Falsch, await pins.PruefeEigenePinAsync("4321"));
        // A wrong current PIN blocks the change.
        Assert.Equal(PinPruefung.Falsch, await pins.SetzeEigenePinAsync("0000", "5678"));
        // The right current PIN plus an empty new one removes the PIN, which the next line
        // confirms.
        Assert.Equal(PinPruefung.Richtig, await pins.SetzeEigenePinAsync("1234", ""));
        Assert.False(await pins.HatEigenePinAsync());
    }

    [Fact]
    public async Task Einladungen_werden_uebernommen_angenommen_und_abgelehnt_und_nur_der_Inhaber_verwaltet_die_Firma()
    {
        // The same address is invited by two owners, so the guest holds two open invitations.
        var email = NeueEmail();
        var gast = await AnmeldenAsync(email);
        var inhaberA = await AnmeldenAsync();
        var inhaberB = await AnmeldenAsync();
        var zeileA = await inhaberA.BenutzerFirma.AddNewUserByEmailAsync(email, inhaberA.FirmenModel!.Id);
        var zeileB = await inhaberB.BenutzerFirma.AddNewUserByEmailAsync(email, inhaberB.FirmenModel!.Id);
        var dienst = new SupabaseEinladungsDienst(gast);

        // Open invitations come back in the order they were created, identified by their
        // membership row ids.
        Assert.Equal(new long[] { zeileA.Id, zeileB.Id }, (await dienst.OffeneAsync())!.Select(e => e.FirmenBenutzerId));
        // Taking over without asking joins the first open invitation and returns that company's
        // id.
        Assert.Equal(inhaberA.FirmenModel.Id, await dienst.UebernimmOhneRueckfrageAsync());
        // Accepting the invitation already taken over returns null.
        Assert.Null(await dienst.AnnehmenAsync(zeileA.Id));
        // Declining B succeeds once; a second decline of the same row returns false.
        Assert.True(await dienst.AblehnenAsync(zeileB.Id));
        Assert.False(await dienst.AblehnenAsync(zeileB.Id));
        Assert.Empty((await dienst.OffeneAsync())!);
        Assert.Null(await dienst.UebernimmOhneRueckfrageAsync());

        // In company A the guest is a plain member: its PIN can be taken by the owner, not the other way round.
        await gast.WaehleFirmaAsync(inhaberA.FirmenModel.Id);
        Assert.Equal(PinPruefung.Richtig, await gast.BenutzerFirma.SetzeEigenePinAsync(null, "2468"));
        // A plain member may not remove the owner's PIN. The owner, removing by their own row,
        // gets KeinBenutzer.
        Assert.Equal(PinEntfernenErgebnis.KeineBerechtigung, await gast.BenutzerFirma.EntfernePinAlsAdminAsync(inhaberA.CurrentBenutzerFirma!.Id));
        Assert.Equal(PinEntfernenErgebnis.KeinBenutzer, await inhaberA.BenutzerFirma.EntfernePinAlsAdminAsync(inhaberA.CurrentBenutzerFirma.Id));
        // The owner removes the guest's PIN through the guest's membership row.
        Assert.Equal(PinEntfernenErgebnis.Erfolg, await inhaberA.BenutzerFirma.EntfernePinAlsAdminAsync(zeileA.Id));
        Assert.False(await gast.BenutzerFirma.HatEigenePinAsync());
        // A plain member who tries to revoke tax advisor access gets the code nicht_admin.
        Assert.Equal("nicht_admin", (await Assert.ThrowsAsync<SteuerberaterFehler>(() => gast.Steuerberater.EntziehenAsync(1, default))).Code);
    }

    private static DatevStapelAuftrag Stapel(params int[] belege)
    {
        // Each call gets a fresh Guid in the file content, so every batch has a different file and
        // SHA-256.
        var datei = Encoding.UTF8.GetBytes("\"EXTF\";700;21;\"Buchungsstapel\";" + Guid.NewGuid());
        // The hash is the lower-case hex of the file bytes. Each document gets a 64-character hash
        // text and its own invoice number.
        return new DatevStapelAuftrag
        {
            AnfrageId = Guid.NewGuid(), Von = new DateTime(2026, 1, 1), Bis = new DateTime(2026, 1, 31),
            Sachkontenrahmen = "03", BeraterNr = "1001", MandantNr = "1", WirtschaftsjahrBeginn = new DateTime(2026, 1, 1),
            Sachkontenlaenge = 4, DateiEncoding = "windows-1252", Dateiname = "EXTF_Buchungsstapel.csv", DateiInhalt = datei,
            DateiSha256 = Convert.ToHexStringLower(SHA256.HashData(datei)), ZeilenAnzahl = belege.Length, UmsatzSumme = 119m,
            BenutzerName = "Prüfer",
            Belege = belege.Select(b => new DatevStapelBeleg(b, new string('a', 64), "RE-" + b, 119m, 1)).ToList(),
        };
    }

    /// <summary>
    /// Grund may stay null; the ! only satisfies the non-nullable property.
    /// </summary>
    private static DatevUebertragungsAuftrag Versuch(int stapel, DatevUebertragungsArt art, string? grund = null) => new()
    {
        AnfrageId = Guid.NewGuid(), StapelId = stapel, Art = art, Grund = grund!, Datenbestand = "1001-1",
        BenutzerName = "Prüfer",
    };

    [Fact]
    public async Task Datev_Stapel_wird_einmal_je_Anfrage_angelegt_zurueckgenommen_und_uebertragen()
    {
        var db = await AnmeldenAsync();
        var journal = db.DatevExportJournal;
        var auftrag = Stapel(11, 12);
        // Creating a batch is keyed by AnfrageId. Repeating the same request returns the existing
        // batch id.
        var stapel = (await journal.LegeStapelAnAsync(auftrag)).StapelId!.Value;
        Assert.Equal(stapel, (await journal.LegeStapelAnAsync(auftrag)).StapelId);
        // Reusing the AnfrageId with a different file is refused with an error instead of being
        // treated as a repeat.
        Assert.Contains("ANDEREN Datei", (await Assert.ThrowsAsync<PostgrestException>(() => journal.LegeStapelAnAsync(Stapel(11, 12) with { AnfrageId = auftrag.AnfrageId }))).Message);
        // Document 12 is already in an active batch, so it is reported as a conflict.
        Assert.Equal(new[] { 12 }, (await journal.LegeStapelAnAsync(Stapel(12, 13))).Konflikte);
        // The stored file comes back byte for byte.
        Assert.Equal(auftrag.DateiInhalt, await journal.GetDateiAsync(stapel));
        Assert.Equal(new[] { 11, 12 }, (await journal.GetAktiveBelegeAsync()).Select(b => b.BelegId));

        var uebertragung = db.DatevUebertragung;
        var erst = Versuch(stapel, DatevUebertragungsArt.Erst);
        // Transfer attempts are also keyed by AnfrageId. The same request returns the same
        // attempt, and a changed Umgebung under that id is refused.
        var versuch = (await uebertragung.LegeVersuchAnAsync(erst)).VersuchId!.Value;
        Assert.Equal(versuch, (await uebertragung.LegeVersuchAnAsync(erst)).VersuchId);
        Assert.Contains("ANDEREN Auftrag", (await Assert.ThrowsAsync<PostgrestException>(() => uebertragung.LegeVersuchAnAsync(erst with { Umgebung = "produktion" }))).Message);
        // A new first transfer of a batch already being transferred is refused with
        // schon_uebertragen.
        Assert.Equal("schon_uebertragen", (await uebertragung.LegeVersuchAnAsync(Versuch(stapel, DatevUebertragungsArt.Erst))).Ablehnung);
        var wiederholung = Versuch(stapel, DatevUebertragungsArt.Wiederholung);
        // A retry is refused while the first attempt is still open.
        Assert.Equal("versuch_offen", (await uebertragung.LegeVersuchAnAsync(wiederholung)).Ablehnung);
        // A failed job status closes the first attempt, which lets the retry below be created.
        await uebertragung.SchreibeEreignisAsync(new DatevUebertragungsEreignis
            { VersuchId = versuch, Art = "jobstatus", Ergebnis = "failed", JobId = "job-1" });
        // An event for an unknown attempt throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => uebertragung.SchreibeEreignisAsync(
            new DatevUebertragungsEreignis { VersuchId = versuch + 1000, Art = "jobstatus", Ergebnis = "failed" }));
        var zweiter = (await uebertragung.LegeVersuchAnAsync(wiederholung)).VersuchId!.Value;
        await uebertragung.SchreibeEreignisAsync(new DatevUebertragungsEreignis
            { VersuchId = zweiter, Art = "jobstatus", Ergebnis = "succeeded", JobId = "job-2" });
        await uebertragung.SchreibeEreignisAsync(new DatevUebertragungsEreignis { VersuchId = zweiter, Art = "belegbild", Ergebnis = "ok" });
        // The state per batch shows the latest attempt, two attempts in total, the last job id,
        // the last event kind, and whether any attempt ever succeeded.
        var stand = Assert.Single(await uebertragung.GetStaendeAsync());
        Assert.Equal((zweiter, 2, "job-2", "belegbild", true),
            (stand.VersuchId, stand.VersucheAnzahl, stand.JobId, stand.LetzteArt, stand.JemalsErfolgreich));
        // Once a transfer has succeeded, further retries are refused.
        Assert.Equal("erfolgreich_uebertragen", (await uebertragung.LegeVersuchAnAsync(Versuch(stapel, DatevUebertragungsArt.Wiederholung))).Ablehnung);

        // Withdrawing works once; the second call returns false and keeps the first reason.
        Assert.True(await journal.NimmStapelZurueckAsync(stapel, "falscher Zeitraum", "Prüfer"));
        Assert.False(await journal.NimmStapelZurueckAsync(stapel, "noch einmal", "Prüfer"));
        Assert.Equal("falscher Zeitraum", Assert.Single(await journal.GetStapelAsync()).RuecknahmeGrund);
        // A withdrawn batch accepts no transfer, not even a support one.
        Assert.Equal("stapel_zurueckgenommen", (await uebertragung.LegeVersuchAnAsync(Versuch(stapel, DatevUebertragungsArt.Support, "Rückfrage"))).Ablehnung);
        // After withdrawal, documents 12 and 13 are free, so the batch that conflicted before is
        // created.
        Assert.True((await journal.LegeStapelAnAsync(Stapel(12, 13))).IstAngelegt);
    }

    [Fact]
    public async Task Kontenplan_vergibt_Personenkonten_einmal_und_zeigt_die_bebuchten()
    {
        var db = await AnmeldenAsync();
        var kunde = await db.Kunden.AddKundeAsync(new Kunde { Vorname = "Erika", Nachname = "Muster", Ort = "Köln" });
        await db.Lieferanten.AddLieferantAsync(new Lieferant { Firmaname = "Papier GmbH" });
        var jahr = DateTime.Today.Year;
        // The first call assigns one debtor and one creditor account; the second finds nothing
        // left to add.
        Assert.Equal(new KontenplanErgaenzung(1, 1, false), await db.Kontenplan.ErgaenzenAsync());
        Assert.Equal(new KontenplanErgaenzung(0, 0, false), await db.Kontenplan.ErgaenzenAsync());

        // Sachkonto 12 and the payee name, with another case and a leading space, are expected to
        // mark the supplier's account as posted. The category's account number 4930 counts as a
        // posted general ledger account.
        await db.Client.From<BelegModel>().Insert(new BelegModel
        {
            FirmaId = db.FirmenModel!.Id, Rechnungsdatum = DateTime.Today, Kategorie = "4930 Bürobedarf", Sachkonto = "12",
            ZahlungsempfaengerName = " papier gmbh",
        });
        var seite = await db.Kontenplan.PersonenSeiteAsync(null, null, jahr, false, 0, 50);
        // Debtors start at 10000 and creditors at 70000 in this company. Only the creditor is
        // posted this year.
        Assert.Equal(2, seite.Gesamt);
        Assert.Equal(new[] { (10000L, "Erika Muster", false), (70000L, "Papier GmbH", true) },
            seite.Zeilen.Select(z => (z.Nummer, z.Name, z.Bebucht)));
        // Filtering by debtor and the text eri finds the customer.
        Assert.Equal(kunde.ID, (await db.Kontenplan.PersonenSeiteAsync(KontenplanKontoart.Debitor, "eri", null, false, 0, 50)).Zeilen.Single().KontaktId);
        // A search for 700 with only posted accounts finds the creditor by its number.
        Assert.Equal(70000L, (await db.Kontenplan.PersonenSeiteAsync(null, "700", jahr, true, 0, 50)).Zeilen.Single().Nummer);
        Assert.Equal(new[] { "4930" }, await db.Kontenplan.BebuchtAsync(jahr));
    }

    [Fact]
    public async Task Steuerberater_Freigaben_gelten_nur_auf_der_gelesenen_Fassung_und_jeder_Schritt_nur_aus_seinem_Stand()
    {
        var db = await AnmeldenAsync();
        // Inserts a mandate directly in the given state for the signed-in company, with an
        // invitation that expires in seven days, and returns its id.
        long Mandat(string stand)
        {
            using var con = new NpgsqlConnection(Environment.GetEnvironmentVariable("BRIBERIO_PG"));
            con.Open();
            using var cmd = new NpgsqlCommand("INSERT INTO steuerberater_mandate (firma_id, email, name, stand, eingeladen_am, " +
                "einladung_laeuft_ab) VALUES ($1, 'kanzlei@test.invalid', 'Kanzlei', $2, now(), now() + interval '7 days') RETURNING id", con);
            cmd.Parameters.AddWithValue(db.FirmenModel!.Id);
            cmd.Parameters.AddWithValue(stand);
            return (long)cmd.ExecuteScalar()!;
        }
        var aktiv = Mandat("aktiv");
        var eingeladen = Mandat("eingeladen");
        var berater = db.Steuerberater;

        // Setting permissions on version 1 returns 2.
        Assert.Equal(2, await berater.FreigabenSetzenAsync(aktiv, new SteuerberaterFreigaben(true, false, true, false), 1, default));
        var fehler = await Assert.ThrowsAsync<SteuerberaterFehler>(() =>
            berater.FreigabenSetzenAsync(aktiv, new SteuerberaterFreigaben(false, false, false, false), 1, default));
        Assert.Equal("konflikt", fehler.Code);
        // Withdrawing an invitation is refused for an active mandate but allowed for an invited
        // one; the active one can only be revoked.
        Assert.Equal("konflikt", (await Assert.ThrowsAsync<SteuerberaterFehler>(() => berater.ZurueckziehenAsync(aktiv, default))).Code);
        await berater.ZurueckziehenAsync(eingeladen, default);
        await berater.EntziehenAsync(aktiv, default);
        var zugaenge = await berater.ZugaengeAsync(default);
        // The revoked access keeps the Zahlungen permission set earlier.
        Assert.Equal(new[] { SteuerberaterZugangsstand.Zurueckgezogen, SteuerberaterZugangsstand.Entzogen }, zugaenge.Select(z => z.Stand));
        Assert.True(zugaenge[1].Freigaben.Zahlungen);
        // Events are listed newest first.
        Assert.Equal(new[] { "zugang_entzogen", "einladung_zurueckgezogen", "freigaben_geaendert" },
            (await berater.EreignisseAsync(null, default)).Select(e => e.Art));

        var fremd = await AnmeldenAsync();
        // A user of another company gets eingabe_ungueltig for this mandate.
        Assert.Equal("eingabe_ungueltig", (await Assert.ThrowsAsync<SteuerberaterFehler>(() => fremd.Steuerberater.EntziehenAsync(aktiv, default))).Code);
    }

    [Fact]
    public async Task Kunden_Kennzahlen_rechnen_Umsatz_mit_Vorzeichen_und_Ueberfaelliges_zum_Stichtag()
    {
        var db = await AnmeldenAsync();
        var k1 = (await db.Kunden.AddKundeAsync(new Kunde { Nachname = "Eins" })).ID;
        var k2 = (await db.Kunden.AddKundeAsync(new Kunde { Nachname = "Zwei" })).ID;
        async Task Beleg(int kunde, string typ, decimal netto, int ziel = 0) => await db.Dokumente.AddDokumentAsync(new Dokument
        {
            DokumentTyp = typ, DokumentStatus = "Offen", KundeId = kunde, Datum = new DateTime(2026, 3, 1), Netto = netto,
            Brutto = netto * 1.19m, ZahlungszielInTagen = ziel,
        });
        // Customer 1's credit note of 30 reduces its invoice of 100 to 70 net this year.
        await Beleg(k1, "Rechnung", 100m);
        await Beleg(k1, "Gutschrift", 30m);
        // Customer 2's invoice of 50 has a 14-day payment term.
        await Beleg(k2, "Rechnung", 50m, 14);
        KundenKennzahlAnforderung Anf(string kennzahl, string zeitraum = "dieses_jahr") => new()
            { Kennzahl = kennzahl, SpaltenKey = kennzahl, Parameter = new Dictionary<string, string> { ["zeitraum"] = zeitraum } };

        // One bad period only puts that column into Fehler; the other columns are still computed.
        var ergebnis = await db.KundenKennzahlen.BerechneAsync(new[]
        {
            Anf("umsatz_netto"), Anf("anzahl_rechnungen", "vorjahr"), Anf("ueberfaelliger_betrag"), Anf("abc_klasse"),
            Anf("aktivitaets_status"), Anf("umsatz_brutto", "morgen"),
        }, db.FirmenModel!.Id, new DateTime(2026, 6, 1));
        Assert.Equal((70m, 50m), (Convert.ToDecimal(ergebnis.Werte["umsatz_netto"][k1]), Convert.ToDecimal(ergebnis.Werte["umsatz_netto"][k2])));
        // There are no invoices in the previous year, so that column has no entries.
        Assert.Empty(ergebnis.Werte["anzahl_rechnungen"]);
        // Only one customer is overdue by the reference day, with 59.5, which is 50 × 1.19 gross.
        Assert.Equal(59.5m, Convert.ToDecimal(Assert.Single(ergebnis.Werte["ueberfaelliger_betrag"]).Value));
        Assert.Equal(new[] { k1, k2 }, ergebnis.Werte["abc_klasse"].Keys.Order());
        Assert.Equal(new[] { k1, k2 }, ergebnis.Werte["aktivitaets_status"].Keys.Order());
        Assert.Equal("umsatz_brutto", Assert.Single(ergebnis.Fehler).Key);
    }

    [Fact]
    public async Task Kunden_Kennzahlen_lassen_den_Skonto_Rest_nur_nach_Zahlung_in_der_Frist_offen_auf_null()
    {
        var db = await AnmeldenAsync();
        // The gross amount is 119 with a 2% discount, which is 2.38, and 117 is paid, leaving 2
        // open. The discount allows 10 days from the document date.
        async Task<int> SkontoRechnungBezahlt(DateTime zahlungsdatum)
        {
            var kunde = (await db.Kunden.AddKundeAsync(new Kunde { Nachname = "Skonto" })).ID;
            var dok = await db.Dokumente.AddDokumentAsync(new Dokument
            {
                DokumentTyp = "Rechnung", DokumentStatus = "Offen", KundeId = kunde, Datum = new DateTime(2026, 3, 1),
                Netto = 100m, Brutto = 119m, SkontoPercent = 2m, SkontoTage = 10,
            });
            await db.Dokumente.AddDokumentZahlungseingangAsync(new ZahlungseingangModel { DokumentId = dok.ID, Betrag = 117m, Zahlungsdatum = zahlungsdatum });
            return kunde;
        }
        // The payment falls within the 10 days, so the 2 is covered by the discount.
        var rechtzeitig = await SkontoRechnungBezahlt(new DateTime(2026, 3, 5));
        // The payment comes two months later, so the 2 stays open.
        var verspaetet = await SkontoRechnungBezahlt(new DateTime(2026, 5, 1));

        var werte = (await db.KundenKennzahlen.BerechneAsync(
            new[] { new KundenKennzahlAnforderung { Kennzahl = "offener_betrag", SpaltenKey = "offen" } },
            db.FirmenModel!.Id, new DateTime(2026, 6, 1))).Werte["offen"];
        Assert.Equal((0m, 2m), (Convert.ToDecimal(werte[rechtzeitig]), Convert.ToDecimal(werte[verspaetet])));
    }

    [Fact]
    public async Task Mahnwesen_Schutzpruefung_meldet_was_im_Katalog_fehlt()
    {
        var mahnwesen = (await AnmeldenAsync()).Mahnwesen;
        var status = await mahnwesen.PruefeSchutzAsync();
        // On a complete database the double-sending protection is reported and nothing is missing.
        Assert.True(status.DoppelversandGeschuetzt);
        Assert.Empty(status.Fehlend);

        // Ausfuehren comes from SupabaseDatenbank and runs raw SQL on the same database.
        void Sql(string sql) => Ausfuehren(Environment.GetEnvironmentVariable("BRIBERIO_PG")!, sql);
        Sql("DROP TRIGGER mahnbeleg_versand_stempel ON mahnbeleg_versand");
        try
        {
            // With the trigger dropped, the check names exactly that catalog entry.
            Assert.Equal(new[] { "276.trigger" }, (await mahnwesen.PruefeSchutzAsync()).Fehlend);
        }
        finally
        {
            // Recreates the trigger even if the assertion fails, so later tests see the full
            // protection again.
            Sql("CREATE TRIGGER mahnbeleg_versand_stempel BEFORE UPDATE ON mahnbeleg_versand FOR EACH ROW EXECUTE FUNCTION mahnbeleg_versand_stempel()");
        }
    }
}
