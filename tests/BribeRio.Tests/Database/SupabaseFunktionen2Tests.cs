/*
 * Each test signs in a new user and checks the warehouse, inventory, reservation, shelf photo and
 * purchasing functions against the fixture database. Repositories are cast to their concrete types
 * where a tested method is not on the interface. A common pattern runs through them: a request
 * carries its own operation id, a repeat with that id returns the first answer without booking
 * again, and a stale expected value or version is refused with nothing written. The numbers in
 * each test are traced from the stock it books first, so their order matters.
 */
using BribeRio.Database;
using BribeRio.Database.Lager;
using BribeRio.Database.SupabaseRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Einkauf;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager.Inventur;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using BribeRio.SharedModels.Lager.Regalfoto;
using BribeRio.SharedModels.Lager.Reservierung;
using Supabase.Postgrest.Exceptions;
using Xunit;
using static BribeRio.Tests.Database.SupabaseDatenbank;

namespace BribeRio.Tests.Database;

/// <summary>
/// Lager, Inventur, Reservierungen, Regalfotos und Einkauf: die Datenbankfunktionen von schema.sql (Functions 2/5),
/// aufgerufen über die Repositories von DatabaseSupabase.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseFunktionen2Tests
{
    /// <summary>
    /// Reads the signed-in user's id; the null-forgiving operators assume a session exists.
    /// </summary>
    private static Guid Benutzer(DatabaseSupabase db) => Guid.Parse(db.Session!.User!.Id!);

    [Fact]
    public async Task Lagerbuchung_ein_aus_um_und_Korrektur_schreibt_Bestand_und_Bewegungen()
    {
        var db = await AnmeldenAsync();
        var lager = (LagerRepository)db.Lager;

        // Each call returns the stock at that location afterwards: 10 in at location 1, then 10 -
        // 3 = 7.
        Assert.Equal(10, await lager.EinbuchenAsync(0, 7, 1, 10, "Lieferung", Guid.Empty));
        Assert.Equal(7, await lager.AusbuchenAsync(0, 7, 1, 3, "Verkauf", Guid.Empty));
        // Moves 4 from location 1 to 2, leaving 3 at location 1 and 4 at location 2.
        await lager.UmbuchenAsync(0, 7, 1, 2, 4, "U-1", "", Guid.Empty);
        var korrektur = new Lagerbewegung
        {
            ProduktId = 7, BewegungTyp = (int)LagerbewegungTyp.Korrektur, LagerOrtVonId = 2, LagerOrtNachId = 2,
            MengeDelta = -1, BestandVorher = 4, BestandNachher = 3, Datum = DateTime.UtcNow,
        };
        // The correction states the stock it expects before (4) and after (3) at location 2, and
        // returns the new stock.
        Assert.Equal(3, await lager.BucheLagerbewegungAtomarAsync(korrektur));

        var bestaende = await lager.GetLagerbestaendeAsync(db.FirmenModel!.Id, 7);
        Assert.Equal(3, bestaende.Single(b => b.LagerOrtId == 1).BestandMenge);
        Assert.Equal(3, bestaende.Single(b => b.LagerOrtId == 2).BestandMenge);
        // The move is a single movement row with delta 4, so the product has four rows in booking
        // order.
        Assert.Equal(new[] { 10, -3, 4, -1 }, (await lager.GetLagerbewegungenByProduktIdAsync(db.FirmenModel.Id, 7))
            .OrderBy(b => b.Id).Select(b => b.MengeDelta));

        // Zu wenig Bestand und eine veraltete Korrektur werden abgewiesen, ohne etwas zu buchen.
        await Assert.ThrowsAsync<PostgrestException>(() => lager.AusbuchenAsync(0, 7, 1, 4, "", Guid.Empty));
        // The same correction again still expects 4 before, but the stock is now 3, so it is
        // refused.
        await Assert.ThrowsAsync<PostgrestException>(() => lager.BucheLagerbewegungAtomarAsync(korrektur));
        // Both refused calls left the movement count at 4.
        Assert.Equal(4, (await lager.GetLagerbewegungenByProduktIdAsync(db.FirmenModel.Id, 7)).Count);

        // Bestandsfelder: nur die geänderten Felder werden gesetzt, der Bestand kommt zurück.
        var zeile = bestaende.Single(b => b.LagerOrtId == 1);
        // Copies the loaded row and changes only Mindestbestand, so the order built from new and
        // old values carries a single changed field.
        var geaendert = new Lagerbestand { Id = zeile.Id, ProduktId = 7, LagerOrtId = 1, Mindestbestand = 5, Maximalbestand = zeile.Maximalbestand, ReserviertMenge = zeile.ReserviertMenge, BestelltMenge = zeile.BestelltMenge };
        var ergebnis = await lager.PflegeBestandsfelderAtomarAsync(LagerBestandPflegeauftrag.Aus(geaendert, zeile));
        Assert.Equal(3, ergebnis.Code);
        Assert.Equal(5, ergebnis.Zeile.Mindestbestand);
        // The stock quantity is untouched by the field update and stays 3.
        Assert.Equal(3, ergebnis.Zeile.BestandMenge);
    }

    [Fact]
    public async Task Rechnung_bucht_Warenausgang_storniert_ihn_und_Korrektur_bucht_Rueckgabe()
    {
        var db = await AnmeldenAsync();
        var lager = (LagerRepository)db.Lager;
        await lager.EinbuchenAsync(0, 8, 1, 2, "", Guid.Empty);
        await lager.EinbuchenAsync(0, 8, 2, 5, "", Guid.Empty);
        // Builds a booking for document 42 with one line for product 8. Each call has a new Guid,
        // so each call is a separate request.
        VerkaufsBuchungsAuftrag Rechnung(VerkaufsBuchungsModus modus, int menge) => VerkaufsLagerbuchung.Baue(
            0, 42, modus, new[] { new VerkaufsBuchungsZeile(8, menge, "P1") }, Guid.NewGuid(), "", null, "", DateTime.UtcNow);
        async Task<int> Bestand() => (await lager.GetLagerbestaendeAsync(db.FirmenModel!.Id, 8)).Sum(b => b.BestandMenge);

        // 9 are requested but only 2 + 5 = 7 are in stock, so the booking reports a shortfall of
        // 8, 9 and 7 and books nothing.
        var fehl = await db.LagerReservierungen.VerkaufBuchenAsync(Rechnung(VerkaufsBuchungsModus.Buchen, 9));
        Assert.True(fehl.IstFehlbestand);
        Assert.Equal(new VerkaufsFehlmenge(8, 9, 7), Assert.Single(fehl.Fehlmengen));
        Assert.Equal(7, await Bestand());

        // Die Rechnung bucht 4 ab (2 von Ort 1, 2 von Ort 2); dieselbe Anfrage noch einmal bucht nichts dazu.
        var auftrag = Rechnung(VerkaufsBuchungsModus.Buchen, 4);
        var gebucht = await db.LagerReservierungen.VerkaufBuchenAsync(auftrag);
        Assert.Equal("ok", gebucht.Status);
        Assert.Equal(new[] { (1, 2), (2, 2) }, gebucht.Buchungen.Select(b => (b.LagerortId, b.Menge)));
        Assert.Equal(new VerkaufsLieferung("P1", 4), Assert.Single(gebucht.Lieferungen));
        // The same request object repeated returns the same bookings, and the stock stays at 7 - 4
        // = 3.
        Assert.Equal(gebucht.Buchungen.Count, (await db.LagerReservierungen.VerkaufBuchenAsync(auftrag)).Buchungen.Count);
        Assert.Equal(3, await Bestand());

        // Eine Korrektur und eine Rücknahme nehmen je 1 zurück, der Storno nur noch den Rest; danach ist die Rechnung aufgehoben.
        var vorgabe = KorrekturRueckgabeLagerbuchung.Vorgabe(42, 5, Array.Empty<VerkaufsBuchungsZeile>());
        // The return of 1 unit of product 8 books -1 and raises the stock to 4.
        var rueckgabe = await ((SupabaseLagerReservierungRepository)db.LagerReservierungen).KorrekturRueckgabeBuchenAsync(
            vorgabe.AlsAuftrag(0, Guid.NewGuid(), ""), 42, new Dictionary<int, int> { [8] = 1 });
        Assert.Equal(-1, Assert.Single(rueckgabe.Buchungen).Menge);
        Assert.Equal(4, await Bestand());
        // A further return of 1 books -1 again, bringing the stock to 5.
        Assert.Equal(-1, Assert.Single((await lager.BucheBelegRuecknahmeAtomarAsync(Rechnung(VerkaufsBuchungsModus.Buchen, 1))).Buchungen).Menge);
        // Of the 4 sold, 2 came back through the two returns, so the cancellation only takes back
        // the remaining 2, giving 7 again.
        var storno = await db.LagerReservierungen.VerkaufBuchenAsync(Rechnung(VerkaufsBuchungsModus.Storno, 0));
        Assert.Equal(2, -storno.Buchungen.Sum(b => b.Menge));
        Assert.Equal(7, await Bestand());
        Assert.Equal("unveraendert", (await ((SupabaseLagerReservierungRepository)db.LagerReservierungen).KorrekturRueckgabeBuchenAsync(
            vorgabe.AlsAuftrag(0, Guid.NewGuid(), ""), 42, new Dictionary<int, int> { [8] = 2 })).Status);
    }

    [Fact]
    public async Task Auftrag_reserviert_Bestand_gleicht_nach_Wareneingang_aus_und_gibt_beim_Storno_frei()
    {
        var db = await AnmeldenAsync();
        var lager = (LagerRepository)db.Lager;
        await lager.EinbuchenAsync(0, 9, 1, 3, "", Guid.Empty);
        // Builds the reservation request for order 100, which needs 5 of product 9. The inactive
        // variant carries the cancellation reason, and each call has a new operation id.
        ReservierungsAbgleichAuftrag Auftrag(bool aktiv) => new()
        {
            BelegTyp = AuftragsReservierungsRegeln.TypAuftrag, BelegNummer = "100", Aktiv = aktiv,
            InaktivGrund = aktiv ? "" : AuftragsReservierungsRegeln.GrundStorniert, VorgangId = Guid.NewGuid(),
            Positionen = new[] { new ReservierungsPositionsBedarf("P1", 0, 9, 5m, 5m) },
        };

        var auftrag = Auftrag(true);
        // Only 3 are in stock, so 3 are reserved at location 1, 2 stay uncovered and the status is
        // the shortfall status.
        var erster = await db.LagerReservierungen.AbgleichenAsync(auftrag);
        Assert.Equal(AuftragsReservierungFormat.StatusFehlbestand, erster.Status);
        var stand = Assert.Single(erster.Positionen);
        Assert.Equal((3m, 2m), (stand.Reserviert, stand.Ungedeckt));
        Assert.Equal(new ReservierungsZuteilungsStand(1, 3m), Assert.Single(stand.Zuteilungen));
        Assert.Equal("P1", Assert.Single(erster.Uebergangen).Schluessel);
        // Dieselbe Anfrage bekommt die erste Antwort, eine neue ohne Änderung "unveraendert".
        Assert.Equal(erster.Status, (await db.LagerReservierungen.AbgleichenAsync(auftrag)).Status);
        // A new request with unchanged need reports "unchanged", and the protocol still holds only
        // the first entry.
        Assert.Equal(AuftragsReservierungFormat.StatusUnveraendert, (await db.LagerReservierungen.AbgleichenAsync(Auftrag(true))).Status);
        Assert.Single(await db.LagerReservierungen.GetProtokollAsync(9));

        await lager.EinbuchenAsync(0, 9, 2, 4, "", Guid.Empty);
        // After 4 more arrive at location 2, the balancing run for product 9 changes one product
        // once.
        var ausgleich = await db.LagerReservierungen.AusgleichenAsync(new ReservierungsAusgleichAuftrag
        {
            ProduktIds = new[] { 9 }, VorgangId = Guid.NewGuid(), BezugTyp = "Wareneingang", BezugNummer = "W-1",
        });
        Assert.Equal(("ok", 1, 1), (ausgleich.Status, ausgleich.Produkte, ausgleich.Aenderungen));
        // Only the 2 still uncovered are taken from location 2; location 1 keeps its 3, so 5 are
        // allocated in total.
        Assert.Equal(new[] { (1, 3m), (2, 2m) }, (await db.LagerReservierungen.GetZuteilungenAsync(new[] { 9 }))
            .OrderBy(z => z.LagerortId).Select(z => (z.LagerortId, z.Menge)));

        // The inactive request releases everything: nothing is reserved, no allocation is left and
        // the order's reservation row is marked inactive.
        var storno = Assert.Single((await db.LagerReservierungen.AbgleichenAsync(Auftrag(false))).Positionen);
        Assert.False(storno.Aktiv);
        Assert.Equal(0m, storno.Reserviert);
        Assert.Empty(await db.LagerReservierungen.GetZuteilungenAsync(new[] { 9 }));
        Assert.False(Assert.Single(await db.LagerReservierungen.GetFuerBelegAsync("Auftrag", "100")).Aktiv);
    }

    [Fact]
    public async Task Kampageninventur_wird_einmal_je_Platz_angelegt_bucht_Differenzen_einmal_und_weist_veralteten_Soll_ab()
    {
        var db = await AnmeldenAsync();
        var lager = (LagerRepository)db.Lager;
        await lager.EinbuchenAsync(0, 11, 3, 10, "", Guid.Empty);
        // The campaign is stored as closed so the reopening at the end has something to reopen.
        var kampagne = await lager.InsertInventurKampagneAsync(new InventurKampagne { Stichtag = DateTime.UtcNow, Status = InventurKampagneStatus.Abgeschlossen });
        LagerplatzInventur Kopf() => new()
        {
            LagerortId = 3, InventurNummer = "INV-1", InventurTyp = InventurTyp.Zwischeninventur, Status = InventurStatus.Entwurf,
            GestartetAm = DateTime.UtcNow, GestartetVon = Benutzer(db), VerantwortlichVon = Benutzer(db),
        };
        // Books the counted difference for product 11 at location 3: target 10, counted 8, delta
        // -2.
        InventurBuchungsAuftrag Abschluss(LagerplatzInventur kopf, InventurPosition position) => new(0, kopf.Id, "INV-1", 3,
            new[] { new InventurKorrektur(position.Id, 3, 11, 10, 8, -2, InventurAbweichungsGrund.Zaehlfehler, "") }, Guid.Empty, "Prüfer", DateTime.UtcNow);

        // The first session for location 3 in this campaign is created.
        var (neu, _) = await lager.InsertKampagnenInventurExklusivAsync(Kopf(), kampagne.Id);
        Assert.Equal(InventurTyp.Zwischeninventur, neu.InventurTyp);
        // A second insert creates nothing and returns the existing session, and the campaign lists
        // exactly one.
        var (keiner, bestehend) = await lager.InsertKampagnenInventurExklusivAsync(Kopf(), kampagne.Id);
        Assert.Null(keiner);
        Assert.Equal(neu.Id, bestehend!.Id);
        Assert.Single(await lager.GetInventurKampagneSitzungenAsync(new[] { kampagne.Id }));

        var position = await lager.InsertInventurPositionAsync(new InventurPosition { InventurId = neu.Id, LagerortId = 3, ProduktId = 11, SollMenge = 10, IstMenge = 8, Gezaehlt = true });
        // Books stock 10 down to 8 and closes the inventory.
        var ergebnis = await lager.BucheInventurdifferenzenAsync(Abschluss(neu, position));
        Assert.True(ergebnis.Erfolgreich, ergebnis.Fehler);
        var zeile = Assert.Single(ergebnis.Gebucht);
        Assert.Equal((10, 8, -2), (zeile.BestandVorher, zeile.BestandNachher, zeile.Delta));
        Assert.Equal(InventurStatus.Abgeschlossen, (await lager.GetInventurAsync(neu.Id)).Status);
        // Noch einmal: die erste Antwort, nichts doppelt gebucht.
        Assert.Equal(zeile.BewegungId, Assert.Single((await lager.BucheInventurdifferenzenAsync(Abschluss(neu, position))).Gebucht).BewegungId);
        Assert.Equal(8, (await lager.GetLagerbestaendeAsync(db.FirmenModel!.Id, 11)).Single().BestandMenge);

        // Eine neue Inventur mit dem alten Soll 10 wird abgewiesen und bucht nichts.
        var (zweite, _) = await lager.InsertKampagnenInventurExklusivAsync(Kopf(), kampagne.Id);
        var zweitePosition = await lager.InsertInventurPositionAsync(new InventurPosition { InventurId = zweite.Id, LagerortId = 3, ProduktId = 11, SollMenge = 10, IstMenge = 8, Gezaehlt = true });
        // Its target is still 10 while the stock is already 8, so the booking is refused and the
        // stock stays 8.
        var veraltet = await lager.BucheInventurdifferenzenAsync(Abschluss(zweite, zweitePosition));
        Assert.False(veraltet.Erfolgreich);
        Assert.Contains("seit der Zählung geändert", veraltet.Fehler);
        Assert.Equal(8, (await lager.GetLagerbestaendeAsync(db.FirmenModel.Id, 11)).Single().BestandMenge);

        var eintrag = new InventurKampagneProtokollEintrag { Begruendung = "Nachzählung", BenutzerName = "Prüfer", Zeitpunkt = DateTime.UtcNow };
        // Reopening succeeds once. The second call returns false because the campaign is already
        // running.
        Assert.True(await lager.UpdateInventurKampagneWiederOeffnenAsync(kampagne.Id, eintrag));
        Assert.False(await lager.UpdateInventurKampagneWiederOeffnenAsync(kampagne.Id, eintrag));
        Assert.Equal(InventurKampagneStatus.Laufend, (await lager.GetInventurKampagneAsync(kampagne.Id))!.Status);
    }

    [Fact]
    public async Task Regalfoto_legt_Lagerort_an_antwortet_auf_Wiederholung_gleich_und_weist_veralteten_Stand_und_Dublette_ab()
    {
        var db = await AnmeldenAsync();
        var fotos = db.LagerFotos;
        // Each request creates one location under key "n1" and places a marker on it by that key,
        // not by an id, because the location does not exist yet.
        RegalfotoSpeicherauftrag Neu(string name) => new()
        {
            VorgangId = Guid.NewGuid(), Titel = "Regalwand", Bild = new byte[] { 1, 2, 3 }, Vorschau = new byte[] { 9 }, BildBreite = 10, BildHoehe = 20,
            NeueLagerorte = { new RegalfotoNeuerLagerort { Schluessel = "n1", Ort = new LagerOrt { Name = name } } },
            Markierungen = { new RegalfotoMarkierungEingabe { NeuerLagerortSchluessel = "n1", XRel = 0.1, YRel = 0.1, BreiteRel = 0.2, HoeheRel = 0.2 } },
        };

        var auftrag = Neu("Regal A");
        // A new photo starts with change count 1 and image version 1.
        var gespeichert = await fotos.SpeichereRegalfotoAsync(auftrag);
        Assert.Equal((RegalfotoSpeicherStatus.Gespeichert, 1, 1), (gespeichert.Status, gespeichert.Aenderungsstand, gespeichert.Bildversion));
        // The key was resolved to the id of the location just created, and the single marker
        // points to it.
        var ort = Assert.Single(gespeichert.AngelegteLagerorte);
        Assert.Equal(ort.Id, Assert.Single(await fotos.GetLagerFotoMarkierungenAsync(gespeichert.FotoId)).LagerortId);
        // true returns the preview bytes, false the full image.
        Assert.Equal(new byte[] { 9 }, await fotos.GetLagerFotoBildAsync(gespeichert.FotoId, true));
        Assert.Equal(new byte[] { 1, 2, 3 }, await fotos.GetLagerFotoBildAsync(gespeichert.FotoId, false));

        // The same operation id returns the first result as already saved, with the same photo and
        // location ids.
        var wiederholt = await fotos.SpeichereRegalfotoAsync(auftrag);
        Assert.Equal((RegalfotoSpeicherStatus.BereitsGespeichert, gespeichert.FotoId, ort.Id),
            (wiederholt.Status, wiederholt.FotoId, Assert.Single(wiederholt.AngelegteLagerorte).Id));
        // A name that differs from an existing location only in case is reported as a duplicate.
        Assert.Equal(RegalfotoSpeicherStatus.Dublette, (await fotos.SpeichereRegalfotoAsync(Neu("regal a"))).Status);

        // A change request only changes the title and states the change count it expects.
        RegalfotoSpeicherauftrag Aendern(int stand) => new() { VorgangId = Guid.NewGuid(), FotoId = gespeichert.FotoId, ErwarteterAenderungsstand = stand, Titel = "Neu" };
        // The stale count 0 is refused, and the answer reports the current count 1.
        var konflikt = await fotos.SpeichereRegalfotoAsync(Aendern(0));
        Assert.Equal((RegalfotoSpeicherStatus.Konflikt, 1), (konflikt.Status, konflikt.Aenderungsstand));
        // The matching count raises it to 2. The image version stays 1 because no new image was
        // sent.
        var geaendert = await fotos.SpeichereRegalfotoAsync(Aendern(1));
        Assert.Equal((RegalfotoSpeicherStatus.Gespeichert, 2, 1), (geaendert.Status, geaendert.Aenderungsstand, geaendert.Bildversion));
        // The change request carried no markers, and the photo has none afterwards.
        Assert.Empty(await fotos.GetLagerFotoMarkierungenAsync(gespeichert.FotoId));

        // Deleting also checks the change count: the stale 1 fails, the current 2 deletes the
        // photo.
        Assert.False(await fotos.LoescheLagerFotoAsync(gespeichert.FotoId, 1));
        Assert.True(await fotos.LoescheLagerFotoAsync(gespeichert.FotoId, 2));
        Assert.Null(await fotos.GetLagerFotoAsync(gespeichert.FotoId));
    }

    [Fact]
    public async Task Bestellung_speichert_mit_Version_bucht_Wareneingang_einmal_und_schuetzt_gelieferte_Positionen()
    {
        var db = await AnmeldenAsync();
        var einkauf = (EinkaufBestellungRepositorySupabase)db.EinkaufBestellungen;
        var kopf = new EinkaufBestellung { BestellNr = "B-1", Status = (int)EinkaufBestellStatus.Bestellt };
        // The first id gets product 12 with quantity 5, each further id gets product 0 with
        // quantity 1. Id 0 stands for a new position.
        List<EinkaufBestellPosition> Positionen(params int[] ids) => ids.Select((id, i) =>
            new EinkaufBestellPosition { Id = id, ProduktId = i == 0 ? 12 : 0, Menge = i == 0 ? 5 : 1, Bezeichnung = "Teil " + i }).ToList();

        // A null version creates the order, which starts at version 1 with two new position ids.
        var neu = await einkauf.SpeichereVorgangAsync(kopf, Positionen(0, 0), null);
        Assert.Equal((1, 2), (neu.Version, neu.PositionIds.Count));
        Assert.False(neu.Rueckfall);
        // With its id set, the header is updated by later saves instead of being created again.
        kopf.Id = neu.Id;
        var geliefert = neu.PositionIds[0];

        var eingang = new EinkaufWareneingangAuftrag(db.FirmenModel!.Id, neu.Id, Benutzer(db), false,
            new[] { new EinkaufWareneingangZeile(geliefert, 3m, 1) });
        // Receives 3 of the 5 ordered on the first position, so the order is partly delivered.
        var stand = await einkauf.BucheWareneingangAtomarAsync(eingang);
        Assert.Equal(EinkaufBestellStatus.TeilweiseGeliefert, stand.Status);
        Assert.Equal(3m, stand.GelieferteMengen[geliefert]);
        // The same request again returns 3, not 6, and the stock of product 12 stays 3.
        Assert.Equal(3m, (await einkauf.BucheWareneingangAtomarAsync(eingang)).GelieferteMengen[geliefert]);
        Assert.Equal(3, (await db.Lager.GetLagerbestaendeAsync(db.FirmenModel.Id, 12)).Single().BestandMenge);
        // Mehr als offen nur mit bestätigter Überlieferung.
        await Assert.ThrowsAsync<PostgrestException>(() => einkauf.BucheWareneingangAtomarAsync(eingang with { VorgangId = Guid.NewGuid() }));

        // The goods receipt raised the version to 2, so saving on version 1 is refused as changed
        // in the meantime.
        var veraltet = await Assert.ThrowsAsync<EinkaufVorgangKonfliktException>(() => einkauf.SpeichereVorgangAsync(kopf, Positionen(neu.PositionIds.ToArray()), 1));
        Assert.Equal(EinkaufVorgangKonfliktException.InzwischenGeaendert, veraltet.Grund);
        // On version 2 a save that drops the delivered position is refused, and the error names
        // that position's id.
        var blockiert = await Assert.ThrowsAsync<EinkaufVorgangKonfliktException>(() => einkauf.SpeichereVorgangAsync(kopf, Positionen(neu.PositionIds[1]), 2));
        Assert.Equal((EinkaufVorgangKonfliktException.PositionGeliefert, geliefert.ToString()), (blockiert.Grund, blockiert.Position));
        // Keeping only the delivered position and removing the undelivered one succeeds as version
        // 3, and its delivered 3 is kept.
        var gespeichert = await einkauf.SpeichereVorgangAsync(kopf, Positionen(geliefert), 2);
        Assert.Equal((3, geliefert), (gespeichert.Version, Assert.Single(gespeichert.PositionIds)));
        Assert.Equal(3m, Assert.Single(await einkauf.GetPositionenAsync(neu.Id)).GelieferteMenge);
    }
}
