/*
 * Integration tests that drive intake, complaint, repair, run card, terminal time and work report
 * functions through their repositories against PostgreSQL. Each test signs in with AnmeldenAsync
 * and builds its own rows. Assertions such as Assert.Single on lists and complaint numbers
 * starting at 0001 expect the signed-in company to hold nothing else. Intake calls take a mutation
 * context from Mutation, and reusing one context replays a request instead of repeating it. Row
 * versions start at 1 and rise by one per accepted change, so each test has to pass the version
 * reached by its previous step.
 */
using BribeRio.Database;
using BribeRio.Database.Maschinenverwaltung;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Arbeitsberichte;
using BribeRio.SharedModels.Eingang;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Reklamationen;
using Supabase.Postgrest.Exceptions;
using Xunit;
using static BribeRio.Tests.Database.SupabaseDatenbank;

namespace BribeRio.Tests.Database;

/// <summary>
/// The functions of schema.sql section "Functions 3/5" through their repositories on PostgreSQL: intake, complaints,
/// machines and run cards, work reports.
/// </summary>
[Collection(SupabaseSammlung.Name)]
public class SupabaseFunktionen3Tests
{
    /// <summary>
    /// Builds an intake mutation context from the company id, a fresh Guid and a hash over a
    /// payload with one string field. Two calls with the same arguments differ only in the Guid, so
    /// each call stands for a new request. To replay a request, pass the same returned object
    /// again.
    /// </summary>
    private static EingangMutationskontext Mutation(DatabaseSupabase db, EingangOperationTyp operation,
        EingangHistorieObjektTyp ziel, int? zielId = null, string inhalt = "")
        => new(db.FirmenModel!.Id, Guid.NewGuid(), new EingangPayloadBuilder().MitString("inhalt", inhalt).BerechneHash(),
            operation, ziel, zielId);

    /// <summary>
    /// Creates an intake with one position of quantity 2. Without a mutation argument, a fresh
    /// context makes every call a new intake. Passing the same context twice exercises the
    /// idempotent path.
    /// </summary>
    private static async Task<EingangAggregate> EingangAsync(DatabaseSupabase db, EingangMutationskontext? mutation = null)
        => await db.Eingang.CreateEingangIdempotentAsync(
            new EingangAnlageRequest(new Eingangsvorgang { EingangAmUtc = DateTime.UtcNow, Absender = "Muster GmbH", Sendungsnummer = "SN-77" },
                new List<Eingangsposition> { new() { PositionsNr = 1, Menge = 2, Bezeichnung = "Pumpe" } }),
            mutation ?? Mutation(db, EingangOperationTyp.EingangErfassen, EingangHistorieObjektTyp.Eingangsvorgang));

    [Fact]
    public async Task Eingang_anlegen_wiederholen_und_listen()
    {
        var db = await AnmeldenAsync();
        var mutation = Mutation(db, EingangOperationTyp.EingangErfassen, EingangHistorieObjektTyp.Eingangsvorgang);
        var eingang = await EingangAsync(db, mutation);

        // A newly created intake starts at row version 1.
        Assert.Equal(1, eingang.Vorgang.RowVersion);
        Assert.Equal("Pumpe", Assert.Single(eingang.Positionen).Bezeichnung);
        Assert.Equal(EingangHistorieEreignis.EingangErfasst, Assert.Single(eingang.Historie).Ereignis);
        // Replaying the identical context returns the intake already created rather than a second
        // one.
        Assert.Equal(eingang.Vorgang.Id, (await EingangAsync(db, mutation)).Vorgang.Id);
        // Same request Guid but a different payload hash: the replay no longer matches and is
        // refused as a rule violation instead of being answered from the earlier result.
        await Assert.ThrowsAsync<EingangRegelException>(() => EingangAsync(db, mutation with { PayloadHash = new string('a', 64) }));

        // "pump" finds "Pumpe" and "sn-7" finds "SN-77", so both filters match parts of the text
        // regardless of case.
        var liste = await db.Eingang.GetEingaengeAsync(new EingangFilter { Suchtext = "pump", Sendungsnummer = "sn-7" });
        Assert.Equal(eingang.Vorgang.Id, Assert.Single(liste).Id);
        // A freshly created intake is not in status Abgeschlossen, so this filter returns nothing.
        Assert.Empty(await db.Eingang.GetEingaengeAsync(new EingangFilter { Status = EingangsvorgangStatus.Abgeschlossen }));
    }

    [Fact]
    public async Task Eingang_aendern_nachbearbeiten_stornieren_reaktivieren_loeschen_prueft_Version_und_Sperren()
    {
        var db = await AnmeldenAsync();
        var eingang = await EingangAsync(db);
        var vorgang = eingang.Vorgang;
        (vorgang.Notiz, vorgang.Status) = ("geprueft", EingangsvorgangStatus.DispositionOffen);
        var aendern = Mutation(db, EingangOperationTyp.EingangAendern, EingangHistorieObjektTyp.Eingangsvorgang, vorgang.Id);
        // The stored version is 1, so expecting 5 raises the concurrency exception and leaves the
        // row unchanged.
        await Assert.ThrowsAsync<EingangConcurrencyException>(() => db.Eingang.UpdateEingangAsync(vorgang, 5, aendern));
        // With the correct version 1 the update succeeds and the row moves to version 2.
        vorgang = await db.Eingang.UpdateEingangAsync(vorgang, 1, aendern);
        Assert.Equal(("geprueft", 2L), (vorgang.Notiz, vorgang.RowVersion));

        // Takes the header version and the version of the single position separately, because
        // rework checks both. The position is still at 1 after a header-only update.
        EingangNachbearbeitungRequest Nachbearbeitung(long version, long positionVersion) => new(vorgang.Id, version,
            new EingangNachbearbeitungKopf(DateTime.UtcNow, null, "Muster AG", "", "", null, "", "", "", ""),
            new[] { new EingangNachbearbeitungPosition(eingang.Positionen[0].Id, positionVersion, "Pumpe P2", 3, "", "", "", "",
                EingangEigentumsart.Kunde, EingangZustandsklasse.Neu, true, "", "", "", "") }, DateTime.UtcNow);
        EingangMutationskontext M(EingangOperationTyp operation) => Mutation(db, operation, EingangHistorieObjektTyp.Eingangsvorgang, vorgang.Id);
        // The header version 2 is right, but position version 7 is not, and that alone makes the
        // whole rework fail.
        await Assert.ThrowsAsync<EingangConcurrencyException>(() => db.Eingang.NachbearbeiteEingangAsync(Nachbearbeitung(2, 7), M(EingangOperationTyp.EingangNachbearbeiten)));
        // Correct versions: the header goes from 2 to 3 and the position gets the new description
        // and quantity.
        eingang = await db.Eingang.NachbearbeiteEingangAsync(Nachbearbeitung(2, 1), M(EingangOperationTyp.EingangNachbearbeiten));
        Assert.Equal(("Muster AG", 3L, "Pumpe P2", 3m), (eingang.Vorgang.Absender, eingang.Vorgang.RowVersion, eingang.Positionen[0].Bezeichnung, eingang.Positionen[0].Menge));

        // Cancelling at version 3 moves the header to 4, which the following calls rely on.
        vorgang = await db.Eingang.StorniereEingangAsync(new EingangStornoRequest(vorgang.Id, 3, "Irrläufer", null), M(EingangOperationTyp.EingangStornieren));
        Assert.Equal((EingangsvorgangStatus.Storniert, "Irrläufer"), (vorgang.Status, vorgang.StornoGrund));
        // The versions now match (header 4, position 2 after the rework), yet a cancelled intake
        // refuses rework with the cancelled-text key.
        var regel = await Assert.ThrowsAsync<EingangRegelException>(() => db.Eingang.NachbearbeiteEingangAsync(Nachbearbeitung(4, 2), M(EingangOperationTyp.EingangNachbearbeiten)));
        Assert.Equal(BribeRio.SharedModels.DatenbankFehlertext.SchluesselStorniert, regel.TextSchluessel);

        // Reactivation restores DispositionOffen, the status set before cancelling, and raises the
        // version from 4 to 5.
        vorgang = await db.Eingang.ReaktiviereEingangAsync(new EingangReaktivierungRequest(vorgang.Id, 4, null), M(EingangOperationTyp.EingangReaktivieren));
        Assert.Equal((EingangsvorgangStatus.DispositionOffen, 5L), (vorgang.Status, vorgang.RowVersion));
        // Deleting at the current version 5 removes the intake, so the following lookup returns
        // null.
        await db.Eingang.LoescheEingangAsync(new EingangLoeschRequest(vorgang.Id, 5, null), M(EingangOperationTyp.EingangLoeschen));
        Assert.Null(await db.Eingang.GetEingangAsync(vorgang.Id));
    }

    [Fact]
    public async Task Position_geht_ueber_Zuordnung_Zustand_und_Freigabe_an_die_Werkstatt()
    {
        var db = await AnmeldenAsync();
        var position = (await EingangAsync(db)).Positionen[0];
        // Every step below targets the position, so the mutation context names Eingangsposition
        // and the position id.
        EingangMutationskontext M(EingangOperationTyp operation) => Mutation(db, operation, EingangHistorieObjektTyp.Eingangsposition, position.Id);

        // Version 1 is current here, yet marking a position without a service assignment as ready
        // for the workshop is refused with the concurrency exception.
        await Assert.ThrowsAsync<EingangConcurrencyException>(() => db.Eingang.SetzeWerkstattbereitAsync(
            new EingangWerkstattbereitRequest(position.Id, 1, DateTime.UtcNow, null), M(EingangOperationTyp.WerkstattBereitsetzen)));
        // Assigns service order 42. The padded " Regal 3 " is stored trimmed, as the next
        // assertion shows.
        position = await db.Eingang.OrdnePositionServiceZuAsync(new EingangPositionServiceZuordnungRequest(position.Id, 1, 42, " Regal 3 ", null),
            M(EingangOperationTyp.PositionServiceZuordnen));
        Assert.Equal((42, "Regal 3", Eingangsdisposition.Service), (position.ReparaturId!.Value, position.Zielort, position.Disposition));
        // A defective state with a clarification reason marks the position as deviating and raises
        // it to version 3.
        position = await db.Eingang.SetzeZustandAsync(new EingangPositionZustandRequest(position.Id, 2, EingangZustandsklasse.Defekt, false,
            "Gehäuse gerissen", DateTime.UtcNow, 7, EingangKlaergrund.Transportschaden), M(EingangOperationTyp.PositionZustandSetzen));
        Assert.True(position.HatAbweichung);
        // Version 3 is current, but while the deviation stands, marking the position ready is
        // still refused.
        await Assert.ThrowsAsync<EingangConcurrencyException>(() => db.Eingang.SetzeWerkstattbereitAsync(
            new EingangWerkstattbereitRequest(position.Id, 3, DateTime.UtcNow, null), M(EingangOperationTyp.WerkstattBereitsetzen)));
        // A used state with the flag set to true and no reason is accepted at version 3, moving
        // the position to version 4 and allowing the steps below.
        position = await db.Eingang.SetzeZustandAsync(new EingangPositionZustandRequest(position.Id, 3, EingangZustandsklasse.Gebraucht, true,
            "", DateTime.UtcNow, 7), M(EingangOperationTyp.PositionZustandSetzen));

        // Version 4 becomes 5 here, and handover then expects 5.
        position = await db.Eingang.SetzeWerkstattbereitAsync(new EingangWerkstattbereitRequest(position.Id, 4, DateTime.UtcNow, null),
            M(EingangOperationTyp.WerkstattBereitsetzen));
        position = await db.Eingang.UebergibAnWerkstattAsync(new EingangWerkstattUebergabeRequest(position.Id, 5, DateTime.UtcNow, "Werkstatt"),
            M(EingangOperationTyp.AnWerkstattUebergeben));
        Assert.True(position.IstAnWerkstattUebergeben);
        // Five history entries match the five accepted position mutations: assignment, two state
        // changes, ready mark and handover. The refused calls leave no entry.
        Assert.Equal(5, (await db.Eingang.GetHistorieAsync(EingangHistorieObjektTyp.Eingangsposition, position.Id)).Count);
    }

    [Fact]
    public async Task Serviceanfrage_Erwartung_und_Anhang_werden_angelegt_geaendert_und_entfernt()
    {
        var db = await AnmeldenAsync();
        var anfrage = await db.Eingang.AddServiceanfrageAsync(new Serviceanfrage { Betreff = "Pumpe defekt" },
            Mutation(db, EingangOperationTyp.ServiceanfrageErstellen, EingangHistorieObjektTyp.Serviceanfrage));
        anfrage.Betreff = "Pumpe tropft";
        // Expects version 1 of the new request and returns it at version 2 with the changed
        // subject.
        anfrage = await db.Eingang.UpdateServiceanfrageAsync(anfrage, 1,
            Mutation(db, EingangOperationTyp.ServiceanfrageAendern, EingangHistorieObjektTyp.Serviceanfrage, anfrage.Id));
        Assert.Equal(("Pumpe tropft", 2L), (anfrage.Betreff, anfrage.RowVersion));

        var erwartung = await db.Eingang.AddEingangserwartungAsync(new Eingangserwartung { ServiceanfrageId = anfrage.Id, ErwarteteMenge = 2 },
            Mutation(db, EingangOperationTyp.EingangserwartungErstellen, EingangHistorieObjektTyp.Eingangserwartung));
        erwartung.Sendungsnummer = "SN-1";
        erwartung = await db.Eingang.UpdateEingangserwartungAsync(erwartung, 1,
            Mutation(db, EingangOperationTyp.EingangserwartungAendern, EingangHistorieObjektTyp.Eingangserwartung, erwartung.Id));
        // An intake whose position points at the expectation and brings its full quantity of 2
        // updates the expectation's status.
        await db.Eingang.CreateEingangIdempotentAsync(new EingangAnlageRequest(new Eingangsvorgang(),
                new List<Eingangsposition> { new() { PositionsNr = 1, Menge = 2, EingangserwartungId = erwartung.Id } }),
            Mutation(db, EingangOperationTyp.EingangErfassen, EingangHistorieObjektTyp.Eingangsvorgang));
        // NurAktiv = false lists the expectation whatever its state, so the single row can be
        // checked after it has been fulfilled.
        erwartung = Assert.Single(await db.Eingang.GetEingangserwartungenAsync(new EingangserwartungFilter { NurAktiv = false }));
        // The earlier change to the shipment number is kept, and the status shows all expected
        // units arrived.
        Assert.Equal(("SN-1", EingangserwartungStatus.VollstaendigEingetroffen), (erwartung.Sendungsnummer, erwartung.Status));

        var eingang = await EingangAsync(db);
        var anhang = await db.Eingang.AddAnhangAsync(new Eingangsanhang { EingangsvorgangId = eingang.Vorgang.Id, OriginalDateiname = "lieferschein.pdf" },
            Mutation(db, EingangOperationTyp.AnhangHinzufuegen, EingangHistorieObjektTyp.Eingangsanhang));
        Assert.Equal("lieferschein.pdf", Assert.Single((await db.Eingang.GetEingangAsync(eingang.Vorgang.Id))!.Anhaenge).OriginalDateiname);
        // While the intake still has an attachment, deleting it is refused as a rule violation
        // even at the correct version 1.
        await Assert.ThrowsAsync<EingangRegelException>(() => db.Eingang.LoescheEingangAsync(new EingangLoeschRequest(eingang.Vorgang.Id, 1, null),
            Mutation(db, EingangOperationTyp.EingangLoeschen, EingangHistorieObjektTyp.Eingangsvorgang, eingang.Vorgang.Id)));
        // Removing the attachment through its own mutation leaves the intake with no attachments.
        await db.Eingang.DeleteAnhangAsync(anhang.Id, Mutation(db, EingangOperationTyp.AnhangLoeschen, EingangHistorieObjektTyp.Eingangsanhang, anhang.Id));
        Assert.Empty(await db.Eingang.GetAnhaengeAsync(EingangAnhangOwnerTyp.Eingangsvorgang, eingang.Vorgang.Id));
    }

    [Fact]
    public async Task Fall_anlegen_nummerieren_aendern_und_Kontakte_pflegen()
    {
        var db = await AnmeldenAsync();
        // Local factory so that each complaint is created from a fresh request with one position.
        FallAnlageRequest Anlage() => new()
        {
            LieferantId = 3, Mangelbeschreibung = "Risse im Gehäuse",
            Positionen = new[] { new FallPositionRequest { Bezeichnung = "Pumpe", GelieferteMenge = 4, ReklamierteMenge = 1 } },
        };
        var fall = await db.Fall.AnlegenAsync(Anlage());
        // Complaint numbers are the current UTC year plus a four-digit counter, here the first of
        // the year.
        Assert.Equal($"{DateTime.UtcNow.Year}-0001", fall.Kopf.ReklamationsNr);
        // A second case in the same year takes the next counter, 0002.
        Assert.Equal($"{DateTime.UtcNow.Year}-0002", (await db.Fall.AnlegenAsync(Anlage())).Kopf.ReklamationsNr);
        // The added position follows the one created with the case and gets number 2.
        Assert.Equal(2, (await db.Fall.PositionHinzufuegenAsync(fall.Kopf.Id, new FallPositionRequest { Bezeichnung = "Dichtung" })).PositionsNr);

        fall.Kopf.Status = ReklamationStatus.InPruefung;
        // Only the status changed locally; the update keeps the description and raises the version
        // from 1 to 2.
        var kopf = await db.Fall.AendereKopfAsync(fall.Kopf, fall.Kopf.RowVersion);
        Assert.Equal((ReklamationStatus.InPruefung, "Risse im Gehäuse", 2L), (kopf.Status, kopf.Mangelbeschreibung, kopf.RowVersion));
        // Passing the old version 1 after the update is refused with the concurrency exception.
        await Assert.ThrowsAsync<FallConcurrencyException>(() => db.Fall.AendereKopfAsync(fall.Kopf, 1));

        var kontakt = new ReklamationKontakt { ReklamationId = fall.Kopf.Id, Betreff = "Rückruf", Zusage = "Gutschrift", RequestId = Guid.NewGuid() };
        var angelegt = await db.Fall.KontaktAnlegenAsync(kontakt);
        // Creating the same contact object again, with the same RequestId, returns the contact
        // already created rather than a new one.
        Assert.Equal(("Rückruf", angelegt.Id), (angelegt.Betreff, (await db.Fall.KontaktAnlegenAsync(kontakt)).Id));
        angelegt.ZusageErfuellt = true;
        Assert.True((await db.Fall.KontaktAendernAsync(angelegt)).ZusageErfuellt);
        // The replay above added no second contact.
        Assert.Single(await db.Fall.KontakteAsync(fall.Kopf.Id));
    }

    /// <summary>
    /// Creates a repair with quantity 1 and status Geplant unless told otherwise. Both the run card
    /// creation time and the billing time are set to now.
    /// </summary>
    private static Task<Reparatur> ReparaturAsync(DatabaseSupabase db, decimal menge = 1, ReparaturStatus status = ReparaturStatus.Geplant) => db.Maschinenverwaltung.AddReparaturAsync(new Reparatur
    {
        AuftragTyp = ServiceAuftragTyp.Reparatur, Status = status, GesamtMenge = menge,
        Fehlerbeschreibung = "Lager läuft heiß", LaufkarteErstelltAm = DateTime.UtcNow, AbgerechnetAm = DateTime.UtcNow,
    });

    [Fact]
    public async Task Geloeschte_Reparatur_ist_nicht_abrechenbar_und_behaelt_ihren_ersten_Loeschstempel()
    {
        var db = await AnmeldenAsync();
        var mv = db.Maschinenverwaltung;
        var bleibt = await ReparaturAsync(db, status: ReparaturStatus.Erledigt);
        var weg = await ReparaturAsync(db, status: ReparaturStatus.Erledigt);
        // The first delete marks the repair as deleted and stamps GeloeschtAm, and the repair can
        // still be read by id.
        await mv.DeleteReparaturAsync(weg.Id);
        var stempel = (await mv.GetReparaturByIdAsync(weg.Id))!.GeloeschtAm;
        // A second delete leaves the first timestamp in place, as the next assertion checks.
        await mv.DeleteReparaturAsync(weg.Id);
        Assert.Equal(stempel, (await mv.GetReparaturByIdAsync(weg.Id))!.GeloeschtAm);
        // Of the two completed repairs, only the undeleted one is listed as billable.
        Assert.Equal(bleibt.Id, Assert.Single(await mv.GetAbrechenbareReparaturenAsync()).Id);
    }

    [Fact]
    public async Task Laufkarte_nummerieren_deaktivieren_reaktivieren_und_Folgelaufkarte_mit_Arbeitsbericht()
    {
        var db = await AnmeldenAsync();
        var mv = db.Maschinenverwaltung;
        var reparatur = await ReparaturAsync(db);
        // The number is set only while the field is empty. The second call finds it filled and
        // returns false.
        Assert.True(await mv.SetLaufkartenNummerWennLeerAsync(reparatur.Id, "rep-2020-0007"));
        Assert.False(await mv.SetLaufkartenNummerWennLeerAsync(reparatur.Id, "REP-2020-0008"));
        // While the current run card is active, no follow-up card is created and null comes back.
        Assert.Null(await mv.ErstelleFolgelaufkarteAsync(reparatur.Id, "ab"));

        Assert.True(await mv.DeaktiviereLaufkarteAsync(reparatur.Id, "Anna"));
        // Deactivating an already inactive card returns false.
        Assert.False(await mv.DeaktiviereLaufkarteAsync(reparatur.Id, "Anna"));
        // Deactivation moves the repair from Geplant to Offen.
        Assert.Equal(ReparaturStatus.Offen, (await mv.GetReparaturByIdAsync(reparatur.Id))!.Status);
        Assert.True(await mv.ReaktiviereLaufkarteAsync(reparatur.Id, "Anna"));
        Assert.False(await mv.ReaktiviereLaufkarteAsync(reparatur.Id, "Anna"));

        Assert.True(await mv.DeaktiviereLaufkarteAsync(reparatur.Id, "Anna"));
        // After deactivating again, the follow-up card is created with the prefix "ab".
        var karte = await mv.ErstelleFolgelaufkarteAsync(reparatur.Id, "ab", "Anna");
        // The prefix comes back in upper case, and the counter for the year starts at 0001. The
        // year is taken from local time here.
        Assert.Equal($"AB-{DateTime.Now.Year}-0001", karte!.LaufkartenNr);
        // The repair now carries the number of the new follow-up card.
        Assert.Equal(karte.LaufkartenNr, (await mv.GetReparaturByIdAsync(reparatur.Id))!.LaufkartenNr);
        Assert.Equal(2, (await mv.GetReparaturLaufkartenAsync(reparatur.Id)).Count);
        // A work report of generation 1 exists for the new run card.
        Assert.Equal(1, (await db.Arbeitsberichte.GetByLaufkarteIdAsync(karte.Id))!.Kopf.Generation);
    }

    [Fact]
    public async Task Ausschuss_bucht_je_Anfrage_einmal_und_schliesst_bei_voller_Menge()
    {
        var db = await AnmeldenAsync();
        // Total quantity 2 allows at most two units of scrap.
        var reparatur = await ReparaturAsync(db, 2);
        var anfrage = Guid.NewGuid();

        // Books one unit under request id anfrage.
        Assert.True(await ServiceAuftragAusschussService.BucheAsync(db, reparatur, 1, 5, "Anna", DateTime.UtcNow, anfrage));
        // The same request id again is answered as success without booking a second unit, as the
        // next assertion shows.
        Assert.True(await ServiceAuftragAusschussService.BucheAsync(db, reparatur, 1, 5, "Anna", DateTime.UtcNow, anfrage));
        // The local repair object shows the booked scrap, so BucheAsync writes the new state back
        // into it. One unit out of 2 leaves the status unchanged.
        Assert.Equal((1m, ReparaturStatus.Geplant), (reparatur.AusschussMenge, reparatur.Status));
        // 1 + 2 = 3 exceeds the total of 2, so this booking is refused.
        Assert.False(await ServiceAuftragAusschussService.BucheAsync(db, reparatur, 2, 5, "Anna", DateTime.UtcNow, Guid.NewGuid()));
        // 1 + 1 = 2 reaches the total, so this booking closes the order.
        Assert.True(await ServiceAuftragAusschussService.BucheAsync(db, reparatur, 1, 5, "Anna", DateTime.UtcNow, Guid.NewGuid()));
        Assert.Equal((2m, ReparaturStatus.Geschlossen, "1"), (reparatur.AusschussMenge, reparatur.Status, reparatur.AbschlussErgebnis));
    }

    [Fact]
    public async Task Terminal_Taetigkeit_startet_und_stoppt_je_Anfrage_einmal()
    {
        var db = await AnmeldenAsync();
        var mv = db.Maschinenverwaltung;
        // Starts one hour in the past, so a stop at now is valid and a stop two hours back lies
        // before the start.
        var zeit = new TerminalTaetigkeitsZeit { MitarbeiterId = 5, VorgangCode = "U1", StartRequestId = Guid.NewGuid(), Start = DateTime.UtcNow.AddHours(-1) };
        var gestartet = await mv.StarteTerminalTaetigkeitsZeitAsync(zeit);
        // Starting with the same StartRequestId again returns the row already started.
        Assert.Equal(gestartet!.Id, (await mv.StarteTerminalTaetigkeitsZeitAsync(zeit))!.Id);
        Assert.Equal(gestartet.Id, Assert.Single(await mv.GetOffeneTerminalTaetigkeitsZeitenAsync(5)).Id);
        // A new request for the same employee while a time is open is rejected by the database,
        // and the message reaches the caller as a PostgrestException.
        Assert.Contains("Es laeuft bereits", (await Assert.ThrowsAsync<PostgrestException>(() => mv.StarteTerminalTaetigkeitsZeitAsync(new TerminalTaetigkeitsZeit { MitarbeiterId = 5, StartRequestId = Guid.NewGuid(), Start = DateTime.UtcNow }))).Message);

        var stopp = Guid.NewGuid();
        // An end two hours ago lies before the start one hour ago and is rejected.
        Assert.Contains("Das Ende darf nicht", (await Assert.ThrowsAsync<PostgrestException>(() => mv.StoppeTerminalTaetigkeitsZeitAsync(5, TerminalTaetigkeitsArt.UngeplanteArbeit, stopp, DateTime.UtcNow.AddHours(-2)))).Message);
        // The stop finds the open time by employee and kind, and keeps the VorgangCode set at
        // start.
        var gestoppt = await mv.StoppeTerminalTaetigkeitsZeitAsync(5, TerminalTaetigkeitsArt.UngeplanteArbeit, stopp, DateTime.UtcNow);
        Assert.Equal((gestartet.Id, "U1"), (gestoppt!.Id, gestoppt.VorgangCode));
        Assert.Empty(await mv.GetOffeneTerminalTaetigkeitsZeitenAsync(5));
        Assert.NotNull(Assert.Single(await mv.GetTerminalTaetigkeitsZeitenByRangeAsync(DateTime.UtcNow.AddHours(-3), DateTime.UtcNow)).Ende);
        // Repeating the stop with the same stop request id returns the same row again.
        Assert.Equal(gestoppt.Id, (await mv.StoppeTerminalTaetigkeitsZeitAsync(5, TerminalTaetigkeitsArt.UngeplanteArbeit, stopp, DateTime.UtcNow))!.Id);
        // A new stop request with no open time left returns null.
        Assert.Null(await mv.StoppeTerminalTaetigkeitsZeitAsync(5, TerminalTaetigkeitsArt.UngeplanteArbeit, Guid.NewGuid(), DateTime.UtcNow));
    }

    [Fact]
    public async Task Arbeitsbericht_einmal_je_Auftrag_und_Laufkarte_anlegen_und_einreichen()
    {
        var db = await AnmeldenAsync();
        var reparatur = await ReparaturAsync(db);
        // Builds the creation request for the repair with no further items, nulls for the two
        // optional arguments and a random key string.
        var anlage = ArbeitsberichtAnlageBuilder.Baue(reparatur, [], null, null, Guid.NewGuid().ToString("N"));

        var bericht = await db.Arbeitsberichte.EnsureInitialAsync(anlage);
        // The report number is "MB" plus its own id, the first report has generation 1, and its
        // single position's article number is "SA-" plus the repair id.
        Assert.Equal(($"MB{bericht.Kopf.Id}", 1, $"SA-{reparatur.Id}"), (bericht.Kopf.Nummer, bericht.Kopf.Generation, Assert.Single(bericht.Positionen).ArtikelNr));
        // Ensuring the initial report again returns the existing one.
        Assert.Equal(bericht.Kopf.Id, (await db.Arbeitsberichte.EnsureInitialAsync(anlage)).Kopf.Id);
        // A report for run card 77 becomes generation 2, and asking again for the same card
        // returns that report.
        var folge = await db.Arbeitsberichte.EnsureForLaufkarteAsync(anlage, 77);
        Assert.Equal((2, folge.Kopf.Id), (folge.Kopf.Generation, (await db.Arbeitsberichte.EnsureForLaufkarteAsync(anlage, 77)).Kopf.Id));

        // The performed work is passed padded with spaces and stored trimmed.
        var eingereicht = await db.Arbeitsberichte.SubmitAsync(bericht.Kopf.Id,
            new ArbeitsberichtSubmit(ArbeitsberichtErgebnis.KlaerungErforderlich, " Welle getauscht ", "", "Lager defekt", 5, "Anna"));
        // The report status follows the chosen result, and the employee name is stored as a
        // snapshot.
        Assert.Equal((ArbeitsberichtStatus.KlaerungErforderlich, "Welle getauscht", "Anna"),
            (eingereicht.Kopf.Status, eingereicht.Kopf.DurchgefuehrteArbeiten, eingereicht.Kopf.MitarbeiterNameSnapshot));
    }
}
