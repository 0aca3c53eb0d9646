/*
 * Runs each test against the Supabase database reached through AnmeldenAsync, which is imported
 * statically from SupabaseDatenbank. A test logs in, writes through a repository of the returned
 * DatabaseSupabase, reads the row back through the same or a neighbouring call, and then compares
 * several read values at once as a single tuple, so one Assert.Equal reports all of them together.
 * The last two tests touch no database and check the pure helpers for shipping lines and
 * parent/child articles on in-memory Produkt objects. Many checks use Assert.Single, so they only
 * hold if the login sees no rows other than the ones the test wrote.
 */
using BribeRio.Database;
using BribeRio.Database.Lager;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Eingang;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager;
using BribeRio.SharedModels.Lager.Reservierung;
using BribeRio.SharedModels.Positionen;
using BribeRio.SharedModels.Statistik;
using Xunit;
using static BribeRio.Tests.Database.SupabaseDatenbank;

namespace BribeRio.Tests.Database;

/// <summary>
/// Values that the jobs read back from a table that a model writes: the reply reference of a received mail, a payment
/// and a storage-place code without their account or place, and the delivered/sent flags of a document; the repair event
/// log keeps what an event says, a stopped work-step time and a raised eBay import counter touch only their own row, the
/// customer of a repair finds its goods receipt, and a part booked on a repair stays out of the spare-part catalogue.
/// Members that follow from the row: an assigned label reads assigned and not free, a stock-taking's stored status moves
/// and refuses a stale move, a booking with a reservation reads its available stock and, below its minimum, is critical
/// with the reorder amount of NachbestellRegel, an invoice past its term is overdue with its days and cash discount, a
/// linked variant is a child article, a service is not booked out of stock, the product categories come back, and work
/// steps 2 and 10 in that order. A shipping line from VersandPositionBuilder is left out of a document's positions, and a
/// father with children needs the child choice and is not booked out of stock.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseModellTests
{
    /// <summary>
    /// The reply is stored with its InReplyTo reference bare, while the count query asks with the
    /// same reference wrapped in angle brackets and the result is read under the bare key. The
    /// count of 1 therefore depends on the lookup matching the bracketed form against the stored
    /// bare form.
    /// </summary>
    [Fact]
    public async Task Empfangene_Mail_mit_Bezug_zaehlt_als_Antwort_der_Aussendung()
    {
        var db = await AnmeldenAsync();
        // AddIfNewAsync must report true because this mail has not been stored before; a false
        // result would fail the test before the count is read.
        Assert.True(await db.EmailReceived.AddIfNewAsync(new EmailReceivedModel
        {
            KontoId = 1, FolderPath = "INBOX", UidValidity = 1, Uid = 1, Datum = DateTime.UtcNow,
            MessageId = "antwort@kunde.invalid", InReplyTo = "aussendung@firma.invalid",
        }));
        var antworten = await db.EmailMassenversand.ZaehleAntwortenAsync(["<aussendung@firma.invalid>"]);
        Assert.Equal(1, antworten["aussendung@firma.invalid"]);
    }

    [Fact]
    public async Task Zahlung_ohne_Konto_wird_unter_ohne_Konto_gefunden()
    {
        var db = await AnmeldenAsync();
        // The payment is saved with no account set, so it is the one row the OhneKonto filter
        // below must return, matched by the Id the insert handed back.
        var zahlung = await db.RechnungeingangsBuch.AddZahlungseingangAsync(
            new ZahlungseingangModel { Betrag = 20m, Zahlungsart = "Bar", Zahlungsdatum = DateTime.Today });
        // The cast to RechnungeingangsBuchRepository reaches the overview method on the concrete
        // repository type; the filter sets only OhneKonto.
        var ergebnis = await ((RechnungeingangsBuchRepository)db.RechnungeingangsBuch)
            .GetZahlungseingaengeUebersichtErgebnisAsync(new ZahlungUebersichtAbfrage { OhneKonto = true }, 50, 0, false);
        Assert.Equal(zahlung.Id, Assert.Single(ergebnis.Zeilen).Id);
    }

    [Fact]
    public async Task Neuer_Lagerplatzcode_ist_unzugeordnet()
    {
        var db = await AnmeldenAsync();
        // One small-format code is generated, and Assert.Single fails if the call yields any other
        // count; a code that nothing uses yet must then appear among the unassigned codes.
        var code = Assert.Single(await db.Lager.GenerateQrCodesAsync(1, EtikettenFormat.Klein)).Code;
        Assert.Contains(code, (await db.Lager.GetUnzugeordneteQrCodesAsync()).Select(q => q.Code));
    }

    [Fact]
    public async Task Geliefert_und_gesendet_aus_der_Dokumentliste_liest_der_Beleg_zurueck()
    {
        var db = await AnmeldenAsync();
        var dok = await db.Dokumente.AddDokumentAsync(new Dokument { DokumentTyp = "Rechnung", Nr = 1, Datum = DateTime.Now });
        // Each flag is sent together with its ...Aendern switch set, and ErwarteterTyp repeats the
        // type the document was created with, so the patch targets exactly this invoice.
        await DokumentListenPatchRepository.Fuer(db).AnwendenAsync(new DokumentListenPatch
        {
            FirmaId = db.FirmenModel!.Id, DokumentId = dok.ID, ErwarteterTyp = "Rechnung",
            GeliefertAendern = true, Geliefert = true, GesendetAendern = true, Gesendet = true,
        });
        var gelesen = await db.Dokumente.GetDokumentByIdAsync(dok.ID);
        // The explicit (bool?, bool?) type argument is needed because both read flags are
        // nullable, and the expected (true, true) has to compare against that tuple type.
        Assert.Equal<(bool?, bool?)>((true, true), (gelesen!.Geliefert, gelesen.DokumentGesendet));
    }

    [Fact]
    public async Task Zeitereignis_behaelt_Art_Zeitpunkt_Mitarbeiter_und_Notiz()
    {
        var db = await AnmeldenAsync();
        // The moment is built with DateTimeKind.Utc so that the value read back compares equal to
        // it inside the tuple below.
        var zeitpunkt = new DateTime(2026, 3, 2, 9, 30, 0, DateTimeKind.Utc);
        await db.Maschinenverwaltung.AddReparaturZeitEreignisAsync(new ReparaturZeitEreignis
        {
            ReparaturId = 5, Ereignis = ReparaturZeitEreignisTyp.Pausiert, Zeitpunkt = zeitpunkt,
            MitarbeiterId = 7, MitarbeiterName = "Anna", Notiz = "Material fehlt",
        });
        var e = Assert.Single(await db.Maschinenverwaltung.GetReparaturZeitEreignisseAsync(5));
        // The (int?) cast gives the expected tuple the same element type as the nullable
        // MitarbeiterId, so the two tuples compare element by element.
        Assert.Equal((ReparaturZeitEreignisTyp.Pausiert, zeitpunkt, (int?)7, "Anna", "Material fehlt"),
            (e.Ereignis, e.Zeitpunkt, e.MitarbeiterId, e.MitarbeiterName, e.Notiz));
    }

    [Fact]
    public async Task Arbeitsgangzeit_beenden_laesst_die_zweite_offen_und_unveraendert()
    {
        var db = await AnmeldenAsync();
        var mv = db.Maschinenverwaltung;
        // Both work-step times start one hour back for employee 7, and only ruesten is ended
        // below.
        var start = DateTime.UtcNow.AddHours(-1);
        var ruesten = await mv.AddArbeitsgangZeitAsync(new ArbeitsgangZeit { ArbeitsgangId = 1, ReparaturId = 1, MitarbeiterId = 7, Phase = "Ruesten", Start = start });
        var pruefen = await mv.AddArbeitsgangZeitAsync(new ArbeitsgangZeit { ArbeitsgangId = 2, ReparaturId = 1, MitarbeiterId = 7, Phase = "Pruefen", Start = start });
        ruesten.Ende = DateTime.UtcNow;
        await mv.UpdateArbeitsgangZeitAsync(ruesten);
        // Only pruefen may remain open, still carrying ArbeitsgangId 2 and phase "Pruefen". This
        // shows that updating the first row neither closed nor overwrote the second.
        var offen = Assert.Single(await mv.GetOffeneArbeitsgangZeitenAsync(7));
        Assert.Equal((pruefen.Id, 2, "Pruefen"), (offen.Id, offen.ArbeitsgangId, offen.Phase));
    }

    [Fact]
    public async Task Eingangsliste_nach_Kunde_findet_den_Eingang_seiner_Reparatur()
    {
        var db = await AnmeldenAsync();
        // Customer 42 is stored only on the repair, and the goods-receipt position refers to the
        // repair through ReparaturId alone. The customer filter below can therefore reach the
        // receipt only through that repair.
        var reparatur = await db.Maschinenverwaltung.AddReparaturAsync(new Reparatur { AuftragTyp = ServiceAuftragTyp.Reparatur, KundeId = 42 });
        // The mutation context carries the firm id, a new Guid per call, a hash of a minimal
        // payload and the operation and object kinds. The new Guid keeps this creation from being
        // taken as a repeat of an earlier one.
        var eingang = await db.Eingang.CreateEingangIdempotentAsync(
            new EingangAnlageRequest(new Eingangsvorgang { EingangAmUtc = DateTime.UtcNow },
                new List<Eingangsposition> { new() { PositionsNr = 1, Menge = 1, ReparaturId = reparatur.Id } }),
            new EingangMutationskontext(db.FirmenModel!.Id, Guid.NewGuid(), new EingangPayloadBuilder().MitString("inhalt", "").BerechneHash(),
                EingangOperationTyp.EingangErfassen, EingangHistorieObjektTyp.Eingangsvorgang, null));
        Assert.Equal(eingang.Vorgang.Id, Assert.Single(await db.Eingang.GetEingaengeAsync(new EingangFilter { KundeId = 42 })).Id);
    }

    [Fact]
    public async Task Ebay_Importzaehler_einer_Firma_hochzaehlen_laesst_die_Zeile_der_anderen_stehen()
    {
        // Two separate logins; each works on its own import-counter row.
        var (erste, zweite) = (await AnmeldenAsync(), await AnmeldenAsync());
        await erste.EbayImport.IncreaseImportCountAsync(1, 0);
        await zweite.EbayImport.IncreaseImportCountAsync(0, 1);
        await erste.EbayImport.IncreaseImportCountAsync(1, 0);
        // Worked numbers: erste raises its product count by 1 twice, giving 2, and zweite raises
        // its order count by 1 once, giving 1. These values hold only if each increment updates
        // just the caller's own row and leaves the other firm's row as it was.
        Assert.Equal((2, 1), (await erste.EbayImport.GetCountImportedProdukte(), await zweite.EbayImport.GetCountImportedBestellungen()));
    }

    [Fact]
    public async Task Ersatzteil_einer_Reparatur_erscheint_nicht_im_Ersatzteilkatalog()
    {
        var db = await AnmeldenAsync();
        var mv = db.Maschinenverwaltung;
        // The catalogue part starts with stock 5; the repair below books 2 of it.
        var teil = await mv.AddErsatzteilAsync(new MaschinenErsatzteil { Name = "Dichtung", Lagerbestand = 5 });
        var reparatur = new Reparatur { AuftragTyp = ServiceAuftragTyp.Reparatur };
        // The repair and spare-part lists go in together, and the two other lists stay empty.
        // reparatur.Id is read afterwards, so the save has to fill in the new id on the object
        // that was passed in.
        await mv.SaveReparaturKomplettAsync(reparatur, [],
            [new ReparaturErsatzteilPosition { ErsatzteilId = teil.Id, Bezeichnung = "Dichtung", Menge = 2 }], []);
        Assert.Equal(2m, Assert.Single(await mv.GetReparaturErsatzteileAsync(reparatur.Id)).Menge);
        // The catalogue still holds exactly the one part that was created above, and the repair's
        // position added no further row.
        Assert.Equal(teil.Id, Assert.Single(await mv.GetErsatzteileAsync()).Id);
    }

    [Fact]
    public async Task Zugeordneter_Lagerplatzcode_liest_sich_zugeordnet_und_nicht_frei()
    {
        var db = await AnmeldenAsync();
        var qr = Assert.Single(await db.Lager.GenerateQrCodesAsync(1, EtikettenFormat.Klein));
        await db.Lager.ZuordneQrCodeAsync(qr.Id, 7);
        var gelesen = (await db.Lager.GetQrCodeByCodeAsync(qr.Code))!;
        // QrEtikettRegeln.Zustand derives the state from the row read back. IstFrei must then be
        // false for Zugeordnet, and the stored Status has to agree with the derived state.
        var zustand = QrEtikettRegeln.Zustand(gelesen);
        Assert.Equal((QrEtikettZustand.Zugeordnet, false, QrCodeStatus.Zugeordnet), (zustand, QrEtikettRegeln.IstFrei(zustand), gelesen.Status));
    }

    [Fact]
    public async Task Inventurstatus_wechselt_gespeichert_und_ein_veralteter_Wechsel_wird_abgelehnt()
    {
        var db = await AnmeldenAsync();
        var inventur = await db.Lager.InsertInventurAsync(new LagerplatzInventur { LagerortId = 7, Status = InventurStatus.Offen });
        // The move names Offen as the expected current status, which matches the stored one, so it
        // succeeds and writes InBearbeitung together with the counts 3, 0, 0.
        var erster = await db.Lager.UpdateInventurKopfzahlenAsync(inventur.Id, InventurStatus.Offen, InventurStatus.InBearbeitung, 3, 0, 0);
        // This call still expects Offen, but the stored status is now InBearbeitung, so it returns
        // false and the status must not become Storniert.
        var veraltet = await db.Lager.UpdateInventurKopfzahlenAsync(inventur.Id, InventurStatus.Offen, InventurStatus.Storniert, 3, 0, 0);
        var gelesen = (await db.Lager.GetInventurAsync(inventur.Id))!;
        // Anzeige of an inventory reads "#" followed by its id.
        Assert.Equal((true, false, InventurStatus.InBearbeitung, $"#{inventur.Id}"), (erster, veraltet, gelesen.Status, gelesen.Anzeige));
    }

    [Fact]
    public async Task Rechnung_nach_verstrichenem_Zahlungsziel_ist_ueberfaellig_mit_Tagen_Skontobetrag_und_Skontofrist()
    {
        var db = await AnmeldenAsync();
        // The invoice is dated 20 days back, so its 14-day term has already passed.
        var datum = DateTime.Today.AddDays(-20);
        var dok = await db.Dokumente.AddDokumentAsync(new Dokument
        {
            DokumentTyp = "Rechnung", Nr = 1, Datum = datum, ZahlungszielInTagen = 14, Brutto = 119m, SkontoPercent = 2m, SkontoTage = 10,
        });
        var gelesen = (await db.Dokumente.GetDokumentByIdAsync(dok.ID))!;
        // Worked numbers: 20 days since the invoice date minus the 14-day term gives 6 days
        // overdue. A 2 % cash discount on a gross amount of 119 is 2.38, and the discount ends 10
        // days after the invoice date.
        Assert.Equal((true, 6, 2.38m, datum.AddDays(10)),
            (gelesen.IstUeberfaellig, gelesen.TageUeberfaellig, gelesen.SkontoBetragBerechnet, gelesen.SkontoFaelligBis));
    }

    [Fact]
    public async Task Buchung_mit_Reservierung_liest_Verfuegbar_und_unter_Mindestbestand_kritisch_mit_Nachbestellmenge()
    {
        var db = await AnmeldenAsync();
        // Books 5 in for product 7 at place 1, the same product and place that the Lagerbestand
        // below names.
        await db.Lager.EinbuchenAsync(0, 7, 1, 5, "Lieferung", Guid.Empty);
        var zeile = Assert.Single(await db.Lager.GetLagerbestaendeAsync(db.FirmenModel!.Id, 7));
        // The care request combines the stock row that was read with a Lagerbestand setting 2
        // reserved, minimum 10 and maximum 12; Zeile is the row as it comes back with its derived
        // fields.
        var b = (await ((ILagerBestandPflegeRepository)db.Lager).PflegeBestandsfelderAtomarAsync(LagerBestandPflegeauftrag.Aus(
            new Lagerbestand { Id = zeile.Id, ProduktId = 7, LagerOrtId = 1, ReserviertMenge = 2, Mindestbestand = 10, Maximalbestand = 12 }, zeile))).Zeile;
        // Worked numbers: 5 booked minus 2 reserved gives 3 available, and 3 is below the minimum
        // of 10, so the row is critical and reads "KRITISCH". The expected reorder amount is
        // whatever NachbestellRegel.Menge returns for 3, 0, 10, 12 and 0, so the test fixes no
        // number of its own there.
        Assert.Equal((3, true, "KRITISCH", (decimal)NachbestellRegel.Menge(3, 0, 10, 12, 0m)), (b.Verfuegbar, b.IstKritisch, b.StatusText, b.NachbestellMenge));
    }

    [Fact]
    public async Task Verknuepfte_Variante_ist_Kindartikel_Dienstleistung_wird_nicht_gebucht_und_Kategorien_kommen_zurueck()
    {
        var db = await AnmeldenAsync();
        var vater = await db.Produkte.AddProduktAsync(new Produkt { ArtikelNr = "V", Kategorie = "Werkzeug" });
        var kind = await db.Produkte.AddProduktAsync(new Produkt { ArtikelNr = "K", Kategorie = "Garten" });
        // Linking kind to vater turns kind into a variant, which GehoertInHauptliste then keeps
        // out of the main list.
        await db.Produkte.UpdateVaterProduktAsync(kind.Id, vater.Id);
        // One service position on the father's id; VerkaufsLagerbuchung.Zeilen must turn it into
        // zero stock lines.
        var dienst = DokumentPositionSnapshot.FromSnapshots([new() { ProduktID = vater.Id, Anzahl = 1, ArtikelTyp = "Dienstleistung" }]);
        // Werkzeug is written before Garten, yet the expected text is "Garten|Werkzeug", so the
        // category read must return the values in alphabetical order rather than in insertion
        // order.
        Assert.Equal((false, 0, "Garten|Werkzeug"), (ProduktListenSichtbarkeit.GehoertInHauptliste((await db.Produkte.GetProduktByIdAsync(kind.Id))!, false),
            VerkaufsLagerbuchung.Zeilen(dienst).Count, string.Join("|", await db.Produkte.GetProdukteByColumnAsync("Kategorie"))));
    }

    [Fact]
    public async Task Arbeitsgaenge_2_und_10_kommen_in_dieser_Reihenfolge()
    {
        var db = await AnmeldenAsync();
        var mv = db.Maschinenverwaltung;
        var vorlage = await mv.AddArbeitsplanVorlageAsync(new ArbeitsplanVorlage { Name = "Plan" });
        // The template positions go in as B with SortOrder 10 first and A with SortOrder 2 second.
        await mv.SaveArbeitsplanVorlageKomplettAsync(vorlage, [new() { AgNummer = "B", SortOrder = 10 }, new() { AgNummer = "A", SortOrder = 2 }]);
        await mv.AddArbeitsgangAsync(new AuftragArbeitsgang { ReparaturId = 1, AgNummer = "B", SortOrder = 10 });
        await mv.AddArbeitsgangAsync(new AuftragArbeitsgang { ReparaturId = 1, AgNummer = "A", SortOrder = 2 });
        // Both reads must give "AB", which means sorting by SortOrder as a number, with 2 before
        // 10. Insertion order would give "BA", and sorting the numbers as text would also put "10"
        // first.
        Assert.Equal(("AB", "AB"), (string.Concat((await mv.GetArbeitsplanVorlagePositionenAsync(vorlage.Id)).Select(p => p.AgNummer)),
            string.Concat((await mv.GetArbeitsgaengeByReparaturAsync(1)).Select(g => g.AgNummer))));
    }

    [Fact]
    public void Versandzeile_des_Builders_faellt_aus_Snapshots_und_ExcludeVersand()
    {
        var ware = new Produkt { ProduktID = 7, Bezeichnung = "Kabel", SelectedAnzahl = 1, VerkaufspreisNetto = 10m };
        // The builder line carries the 5.95 shipping amount at 19 % tax.
        var versand = VersandPositionBuilder.Erzeuge(5.95m, 19m, "DHL Paket");
        // ToSnapshots receives the same 5.95 as its shipping amount and must drop the builder
        // line, leaving only "Kabel". ExcludeVersand must hand back the very ware object itself.
        Assert.Equal(("Kabel", ware), (Assert.Single(DokumentPositionSnapshot.ToSnapshots([ware, versand], 5.95m, 0m, null, null)).Bezeichnung,
            Assert.Single(new[] { ware, versand }.ExcludeVersand())));
    }

    [Fact]
    public void Vater_mit_zwei_Kindern_braucht_die_Kindauswahl_und_nur_das_Kind_wird_gebucht()
    {
        var vater = new Produkt { ProduktID = 1, SelectedAnzahl = 1 };
        var kind = new Produkt { ProduktID = 2, VaterProduktId = 1, SelectedAnzahl = 1 };
        // The structure pass sees the father with both of its children, 2 and 3, so it can mark
        // the father as a parent before the checks below.
        ProduktVaterArtikelValidator.AktualisiereStrukturInfos([vater, kind, new Produkt { ProduktID = 3, VaterProduktId = 1 }]);
        // The father needs a child choice, and when father and child are both selected, only
        // product 2 turns into a stock line while the father books nothing.
        Assert.Equal((true, 2), (ProduktKindAuswahlHelper.BrauchtKindAuswahl(vater), Assert.Single(VerkaufsLagerbuchung.Zeilen([vater, kind])).ProduktId));
    }
}
