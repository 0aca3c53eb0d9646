/*
 * Exercises rule classes from many database areas without a database. They cover invoice checks,
 * AI import column detection and line extraction, and analysis tables as Markdown, JSON and CSV.
 * They also cover DATEV journal and transfer checks with their RPC format, eBay listing
 * preparation and version conflicts, and backup slot and claim decisions. Further cases test
 * credentials, PIN brake, two-factor and SQL connection strings, along with calendar, customer,
 * stock and dunning rules and shelf photos. The company choice and invitation flows run against
 * in-memory fakes that implement the service interfaces.
 */
using System.Text;
using BribeRio.Database;
using BribeRio.Database.Analyse.Ki;
using BribeRio.Database.Analyse.Ki.Import;
using BribeRio.Database.Backup;
using BribeRio.Database.Einladungen;
using BribeRio.Database.Firmenwahl;
using BribeRio.Database.Kalender;
using BribeRio.Database.Maschinenverwaltung;
using BribeRio.Database.Services;
using BribeRio.Database.SqlRepository;
using BribeRio.Database.SupabaseRepository;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung.Datev;
using BribeRio.SharedModels.Kalender;
using BribeRio.SharedModels.Lager.Regalfoto;
using BribeRio.SharedModels.Mahnwesen;
using Supabase.Gotrue;
using Supabase.Gotrue.Mfa;
using Xunit;

namespace BribeRio.Tests.Database;

/// <summary>Die reinen Regeln von 003 (C5-C10): ohne Datenbank, Dienste als Fakes ihrer Schnittstellen.</summary>
public class Hilfsjobs003RegelnTests
{
    [Fact]
    public void C5_RechnungPruefung_SauberUndFehlerhaft()
    {
        // Net 100 plus 19 % gives gross 119; the one line, 2 × 50 at 19 %, matches the net.
        var beleg = new Dokument { ID = 1, Nr = 10, DokumentTyp = "Rechnung", Datum = new DateTime(2026, 3, 10), KundeId = 5, KundeNachname = "Muster", Netto = 100m, Brutto = 119m, ZahlungszielInTagen = 14 };
        var positionen = new[] { new DokumentPositionSnapshot { Anzahl = 2, EinzelpreisNetto = 50m, UmsatzsteuerProzent = 19m } };
        var kunde = new Kunde { Strasse = "Weg 1", PLZ = "12345", Ort = "Ort" };
        var firma = new Firma { IBAN = "DE00" };
        var jetzt = new DateTime(2026, 3, 10);
        // With address, company IBAN and no other documents every finding is "ok".
        Assert.All(AnalyseKiRechnungPruefung.Pruefe(beleg, positionen, kunde, firma, Array.Empty<Dokument>(), jetzt), b => Assert.Equal("ok", b.Status));

        // Gross 113 for net 100, 3 % discount with a 0-day term, cancelled, and the same number 10
        // as beleg.
        var falsch = new Dokument { ID = 2, Nr = 10, DokumentTyp = "Rechnung", Datum = jetzt, KundeId = 5, KundeNachname = "Muster", Netto = 100m, Brutto = 113m, SkontoPercent = 3, ZahlungszielInTagen = 0, Storniert = true };
        // No customer and no company; beleg is passed as an existing document with the same
        // number.
        var befunde = AnalyseKiRechnungPruefung.Pruefe(falsch, new[] { new DokumentPositionSnapshot { Anzahl = 1, EinzelpreisNetto = 90m, UmsatzsteuerProzent = 16m } }, null!, null!, new[] { beleg }, jetzt);
        // Errors come only from Skonto and Dubletten, in that order.
        Assert.Equal(new[] { "Skonto", "Dubletten" }, befunde.Where(b => b.Status == "fehler").Select(b => b.Bereich));
        // Expected warning areas in order; Steuerlogik is reported twice for this one document.
        Assert.Equal(new[] { "Kundendaten", "Zahlungsziel", "Bankdaten", "Steuerlogik", "Steuerlogik", "Summen", "Status" }, befunde.Where(b => b.Status == "warnung").Select(b => b.Bereich));
    }

    [Fact]
    public void C5_Import_SpaltenUndPositionen_WiederholbarOhneDoppelteWarnung()
    {
        // "EK" is ambiguous, so it stays Ignorieren with two alternatives. The empty header is
        // ignored with high confidence, the unknown one with medium confidence.
        var spalten = AiSpaltenErkennung.Erkenne(new[] { "Art.-Nr.", "Bezeichnung", "Menge", "EK", "", "Irgendwas" });
        Assert.Equal(new[] { AiImportFeld.ArtikelNr, AiImportFeld.Bezeichnung, AiImportFeld.Menge, AiImportFeld.Ignorieren, AiImportFeld.Ignorieren, AiImportFeld.Ignorieren }, spalten.Select(s => s.Feld));
        Assert.Equal(new[] { AiImportFeld.Einkaufspreis, AiImportFeld.EinzelpreisNetto }, spalten[3].Alternativen);
        Assert.Equal((AiVertrauen.Hoch, AiVertrauen.Hoch, AiVertrauen.Mittel), (spalten[0].Vertrauen, spalten[4].Vertrauen, spalten[5].Vertrauen));

        var blatt = new AiRohBlatt { Name = "B" };
        // Rows: header, a subheading with only a description, two positions (the second without
        // quantity), an empty row and a sum row.
        blatt.Zeilen.AddRange(new[]
        {
            new[] { "Art.-Nr.", "Bezeichnung", "Menge", "Einzelpreis" },
            new[] { "", "Elektro", "", "" },
            new[] { "A1", "Kabel", "3", "1.234,56" },
            new[] { "A2", "Stecker", "", "2,50" },
            new[] { "", "", "", "" },
            new[] { "", "Summe", "", "1.237,06" },
        });
        var sitzung = new AiDateiImportSitzung();
        AiPositionsExtraktion.Extrahiere(sitzung, blatt);
        // Extracting the same sheet twice into one session must not duplicate rows or warnings.
        AiPositionsExtraktion.Extrahiere(sitzung, blatt);
        // The empty row produces no line, so four lines remain.
        Assert.Equal(new[] { AiImportZeilenTyp.Zwischenueberschrift, AiImportZeilenTyp.Position, AiImportZeilenTyp.Position, AiImportZeilenTyp.Summe }, sitzung.Zeilen.Select(z => z.Typ));
        // "1.234,56" parses to 1234.56, and the sum line keeps its source row number 6, counting
        // the header as row 1.
        Assert.Equal((3m, 1234.56m, 6), (sitzung.Zeilen[1].Menge!.Value, sitzung.Zeilen[1].PreisNetto!.Value, sitzung.Zeilen[3].QuellZeilenNr));
        // The position without quantity gives the single warning "mengen_fehlen".
        Assert.Equal(new[] { "mengen_fehlen" }, sitzung.Warnungen.Select(w => w.Code));
        // Zahl takes German and English grouping and strips the euro sign; "12 Stk" and "" give
        // null.
        Assert.Equal(new decimal?[] { 1234.56m, 1234.56m, -5m, null, null }, new[] { "1.234,56", "1,234.56", "-5 €", "12 Stk", "" }.Select(AiPositionsExtraktion.Zahl));

        var leer = new AiDateiImportSitzung();
        AiPositionsExtraktion.Extrahiere(leer, new AiRohBlatt());
        // An empty sheet warns about the missing header and the missing positions, in that order.
        Assert.Equal(new[] { "keine_kopfzeile", "keine_positionen" }, leer.Warnungen.Select(w => w.Code));
    }

    [Fact]
    public void C5_Tabelle_AlsMarkdownJsonUndCsv()
    {
        // Cells cover a pipe, a decimal, a date, a null and a bool.
        var t = new AnalyseKiTabelle
        {
            Stand = new DateTime(2026, 3, 1, 9, 30, 0), Quelle = "belege", FilterBeschreibung = "f",
            Spalten = new[] { "Name", "Betrag", "Datum" },
            Zeilen = new IReadOnlyList<object?>[] { new object?[] { "a|b", 1234.5m, new DateTime(2026, 3, 1) }, new object?[] { "x;\"y\"", null, true } },
        };
        // Title with spaces and a limit of one row.
        var md = AnalyseKiTabellenMarkdown.Baue(t, " Titel ", 1);
        // The pipe becomes '¦' so it cannot break the Markdown table; the decimal uses German
        // grouping, the date dd.MM.yyyy. "\r" is removed so the line-ending style does not matter.
        Assert.Contains("| Name | Betrag | Datum |\n| --- | --- | --- |\n| a¦b | 1.234,50 | 01.03.2026 |", md.Replace("\r", ""));
        // The footer shows the cut: 1 of 2 rows, the stand time and the filter.
        Assert.Contains("_1 von 2 Zeilen · Stand: 01.03.2026 09:30 · Filter: f_", md);

        // A JSON round trip keeps source, column count and both rows.
        var zurueck = AnalyseKiTabelleJson.Lese(AnalyseKiTabelleJson.Schreibe(t))!;
        Assert.Equal((t.Quelle, t.Spalten.Count, 2), (zurueck.Quelle, zurueck.Spalten.Count, zurueck.Zeilen.Count));

        var pfad = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        try
        {
            AnalyseKiExportWriter.Schreibe(t, "CSV", pfad);
            var bytes = File.ReadAllBytes(pfad);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
            // The CSV starts with the UTF-8 byte order mark and uses ';'. Numbers have no
            // grouping, dates carry a time, and the cell with ';' and quotes is quoted with quotes
            // doubled. null is empty, true is "ja", and the pipe stays as is.
            Assert.Equal(new[] { "Name;Betrag;Datum", "a|b;1234,50;01.03.2026 00:00", "\"x;\"\"y\"\"\";;ja" }, Encoding.UTF8.GetString(bytes[3..]).Replace("\r", "").TrimEnd('\n').Split('\n'));
        }
        finally { File.Delete(pfad); }
        // A format of "pdf" is refused, while "CSV" was accepted above.
        Assert.Throws<NotSupportedException>(() => AnalyseKiExportWriter.Schreibe(t, "pdf", pfad));
    }

    [Fact]
    public void C6_DatevJournal_PrueftAuftragUndUebertragung()
    {
        var datei = Encoding.UTF8.GetBytes("EXTF");
        var auftrag = new DatevStapelAuftrag
        {
            AnfrageId = Guid.NewGuid(), Von = new DateTime(2026, 1, 1), Bis = new DateTime(2026, 1, 31), WirtschaftsjahrBeginn = new DateTime(2026, 1, 1),
            Sachkontenrahmen = "03", Sachkontenlaenge = 4, DateiEncoding = "UTF-8", Dateiname = "EXTF.csv", DateiInhalt = datei,
            DateiSha256 = DatevExportJournalPruefung.Sha256Hex(datei), ZeilenAnzahl = 1, UmsatzSumme = 10m,
            Belege = new[] { new DatevStapelBeleg(1, new string('a', 64), "RE1", 10.005m, 1) },
        };
        // The unchanged job passes without throwing.
        DatevExportJournalPruefung.PruefeAuftrag(auftrag);
        // Two decimals, halves away from zero: 10.005 gives 10.01, -2.345 gives -2.35.
        Assert.Equal((10.01m, -2.35m), (DatevExportJournalPruefung.BruttoFuerJournal(10.005m), DatevExportJournalPruefung.BruttoFuerJournal(-2.345m)));
        // Each of these single changes must be rejected: uppercase hash, chart "05", account
        // length 9, sum 10.005, a duplicated receipt, and a start after the end.
        Assert.All(new[]
        {
            auftrag with { DateiSha256 = auftrag.DateiSha256.ToUpperInvariant() },
            auftrag with { Sachkontenrahmen = "05" },
            auftrag with { Sachkontenlaenge = 9 },
            auftrag with { UmsatzSumme = 10.005m },
            auftrag with { Belege = new[] { auftrag.Belege[0], auftrag.Belege[0] } },
            auftrag with { Von = auftrag.Bis.AddDays(1) },
        }, a => Assert.Throws<ArgumentException>(() => DatevExportJournalPruefung.PruefeAuftrag(a)));

        var ue = new DatevUebertragungsAuftrag { AnfrageId = Guid.NewGuid(), Art = DatevUebertragungsArt.Erst, Datenbestand = "1234567-12345", Grund = "  ", BenutzerName = "  Anna " };
        var n = DatevUebertragungPruefung.NormalisiereAuftrag(ue);
        // A blank reason becomes null and the user name is trimmed.
        Assert.Equal(((string?)null, "Anna"), (n.Grund, n.BenutzerName));
        Assert.Throws<ArgumentException>(() => DatevUebertragungPruefung.NormalisiereAuftrag(ue with { Datenbestand = "12345678-1" }));
        // Umgebung "Sandbox" is refused, while the RPC below sends "sandbox" when none is set.
        Assert.Throws<ArgumentException>(() => DatevUebertragungPruefung.NormalisiereAuftrag(ue with { Umgebung = "Sandbox" }));
        // Each call is paired in order with its expected refusal code; null means the transfer is
        // allowed.
        Assert.Equal(new[] { null, "schon_uebertragen", "kein_datev_stapel", "versuch_offen", "grund_fehlt", "noch_nicht_erfolgreich" }, new[]
        {
            DatevUebertragungPruefung.Ablehnung(DatevUebertragungsArt.Erst, false, 0, false, true),
            DatevUebertragungPruefung.Ablehnung(DatevUebertragungsArt.Erst, false, 1, false, true),
            DatevUebertragungPruefung.Ablehnung(DatevUebertragungsArt.Wiederholung, false, 0, false, true),
            DatevUebertragungPruefung.Ablehnung(DatevUebertragungsArt.Wiederholung, false, 1, false, false),
            DatevUebertragungPruefung.Ablehnung(DatevUebertragungsArt.Support, false, 1, true, true),
            DatevUebertragungPruefung.Ablehnung(DatevUebertragungsArt.Support, true, 1, false, true),
        });
    }

    [Fact]
    public void C6_DatevRpc_BautArgumenteUndLiestNurEindeutigeAntworten()
    {
        // Company 9 and batch 4 go into the arguments, the kind in lower case, and the environment
        // defaults to "sandbox".
        var j = DatevUebertragungRpcFormat.BaueAuftrag(new DatevUebertragungsAuftrag { AnfrageId = Guid.Empty, Art = DatevUebertragungsArt.Wiederholung, StapelId = 4 }, 9);
        Assert.Equal((9, 4, "wiederholung", "sandbox"), ((int)j["firma_id"]!, (int)j["stapel_id"]!, (string)j["art"]!, (string)j["umgebung"]!));
        // An answer carries either an attempt id or a refusal code.
        Assert.Equal(new DatevUebertragungsAnlage(7, null), DatevUebertragungRpcFormat.LiesAnlage("{\"versuch_id\":7,\"ablehnung\":null}"));
        Assert.Equal(new DatevUebertragungsAnlage(null, "versuch_offen"), DatevUebertragungRpcFormat.LiesAnlage("{\"ablehnung\":\"versuch_offen\"}"));
        // Rejected: empty text, an array, both fields set, neither field, and a code with
        // different case.
        Assert.All(new[] { "", "[]", "{\"versuch_id\":1,\"ablehnung\":\"grund_fehlt\"}", "{}", "{\"ablehnung\":\"Versuch_offen\"}" },
            a => Assert.Throws<InvalidOperationException>(() => DatevUebertragungRpcFormat.LiesAnlage(a)));
        // An event id written as a JSON string is accepted; 0 is refused.
        Assert.Equal(12L, DatevUebertragungRpcFormat.LiesEreignisId("\"12\""));
        Assert.Throws<InvalidOperationException>(() => DatevUebertragungRpcFormat.LiesEreignisId("0"));
        // JSON null gives an empty list, not an error.
        Assert.Empty(DatevUebertragungRpcFormat.LiesStaende("null"));
        var stand = DatevUebertragungRpcFormat.LiesStaende("[{\"stapel_id\":1,\"versuch_id\":2,\"art\":\"erst\",\"versuche_anzahl\":1,\"belegbilder_anzahl\":0,\"erstellt_am\":\"2026-03-01T14:00:00+02:00\"}]").Single();
        // The +02:00 time is converted to 12:00 UTC.
        Assert.Equal(new DateTime(2026, 3, 1, 12, 0, 0), stand.ErstelltAmUtc);
        // A row missing its fields throws.
        Assert.Throws<InvalidOperationException>(() => DatevUebertragungRpcFormat.LiesStaende("[{\"stapel_id\":1}]"));
    }

    [Fact]
    public void C7_EbayListing_VorbereitenUndVersionskonflikte()
    {
        var id = Guid.NewGuid();
        // Status and item id are trimmed, the 600-char title cut to 500, a null SKU becomes "" and
        // a blank JSON "{}", and the created time gets UTC kind.
        var z = EbayListingRegeln.Vorbereiten(new EbayAngebotSchreibauftrag { Id = id, Status = "  Aktiv ", ItemId = " 123 ", Titel = new string('t', 600), Sku = null!, DatenJson = " ", ErstelltUtc = new DateTime(2026, 1, 1, 11, 0, 0) });
        Assert.Equal(("Aktiv", "123", 500, "", "{}", DateTimeKind.Utc), (z.Status, z.ItemId, z.Titel.Length, z.Sku, z.DatenJson, z.ErstelltUtc!.Value.Kind));
        Assert.Throws<ArgumentException>(() => EbayListingRegeln.Vorbereiten(z with { Status = " " }));
        Assert.Throws<ArgumentException>(() => EbayListingRegeln.Vorbereiten(z with { ItemId = new string('1', 31) }));
        // A live row with a blank item id is refused.
        Assert.Throws<ArgumentException>(() => EbayListingRegeln.Vorbereiten(new EbayLiveZeile { Id = id, ItemId = " " }));

        var jetzt = DateTime.UtcNow;
        // Stored state of the listing, with its version and company.
        EbayAngebotStand Stand(int version, int firma = 1) => new(id, firma, "Aktiv", "123", version, jetzt, null, jetzt);
        // Expected version equal to the stored one: no conflict.
        Assert.Null(EbayListingRegeln.SpeichernPruefen(z with { ErwarteteVersion = 3 }, 1, Stand(3)));
        // No stored row and no expected version: no conflict.
        Assert.Null(EbayListingRegeln.SpeichernPruefen(z, 1, null));
        var konflikt = EbayListingRegeln.SpeichernPruefen(z with { ErwarteteVersion = 2 }, 1, Stand(3))!;
        // Expected 2 against stored 3 is a conflict that reports the current version 3.
        Assert.Equal((EbayAngebotSchreibstatus.Konflikt, 3), (konflikt.Status, konflikt.Version));
        // An expected version with no stored row is also a conflict.
        Assert.Equal(EbayAngebotSchreibstatus.Konflikt, EbayListingRegeln.SpeichernPruefen(z with { ErwarteteVersion = 1 }, 1, null)!.Status);
        // Pushing to eBay onto another company's row gives Fremd.
        Assert.Equal(EbayAngebotSchreibstatus.Fremd, EbayListingRegeln.SpeichernPruefen(z with { NachEbay = true }, 1, Stand(3, firma: 2))!.Status);
        // Pushing to eBay within the same company ignores the expected version 9.
        Assert.Null(EbayListingRegeln.SpeichernPruefen(z with { NachEbay = true, ErwarteteVersion = 9 }, 1, Stand(3)));

        var live = new EbayLiveZeile { Id = id, ItemId = "123", ErwarteteVersion = 3 };
        Assert.True(EbayListingRegeln.LiveSchreiben(live, Stand(3), jetzt));
        // A write stamped one second earlier than jetzt is refused.
        Assert.False(EbayListingRegeln.LiveSchreiben(live, Stand(3), jetzt.AddSeconds(-1)));
        Assert.False(EbayListingRegeln.LiveSchreiben(live with { ItemId = "124" }, Stand(3), null));
        // Status "Aktiv" keeps version 3, "Beendet" raises it to 4.
        Assert.Equal((3, 4), (EbayListingRegeln.LiveVersion(live, Stand(3), "Aktiv"), EbayListingRegeln.LiveVersion(live, Stand(3), "Beendet")));
        // A count of 200 templates is refused, 199 accepted.
        Assert.Equal(EbayAngebotsvorlageSchreibstatus.ZuViele, EbayListingRegeln.AngebotsvorlageSpeichernPruefen(null, 0, false, 200)!.Status);
        Assert.Null(EbayListingRegeln.AngebotsvorlageSpeichernPruefen(null, 0, false, 199));
    }

    [Fact]
    public void C8_Backup_FaelligerSlotUndAnspruch()
    {
        var mittwoch = new DateTime(2026, 3, 11, 12, 0, 0);
        // At 02:00 with 17 the last due slot is two days back and the next one two days ahead; 0
        // and the time "25:00" give no slot.
        Assert.Equal(new DateTime(2026, 3, 9, 2, 0, 0), BackupSlot.LastDueSlot(17, "02:00", mittwoch));
        Assert.Equal(new DateTime(2026, 3, 13, 2, 0, 0), BackupSlot.NextSlot(17, "02:00", mittwoch));
        Assert.Null(BackupSlot.LastDueSlot(0, "02:00", mittwoch));
        Assert.Null(BackupSlot.NextSlot(17, "25:00", mittwoch));

        var ich = Guid.NewGuid();
        var heute = new DateTime(2026, 3, 11);
        // Enabled plan with 127 at 02:00, owned by the given user.
        BackupPlanModel Plan(Guid owner) => new() { Enabled = true, Wochentage = 127, Uhrzeit = "02:00", Owner_User_Id = owner };
        // Sets the heartbeat, then evaluates at 02:00 plus the given minutes, passing the same
        // instant for both times.
        BackupClaimAction Aktion(BackupPlanModel p, int minute, DateTime? herzschlag = null)
        {
            p.ClaimHeartbeatUtc = herzschlag;
            return BackupClaimDecision.Evaluate(p, ich, heute.AddHours(2).AddMinutes(minute), heute.AddHours(2).AddMinutes(minute)).Action;
        }
        // The owner may claim right at the slot.
        Assert.Equal(BackupClaimAction.AttemptClaim, Aktion(Plan(ich), 0));
        Assert.Equal(BackupClaimAction.None, Aktion(Plan(Guid.NewGuid()), 1));
        // Another user gets None at minute 1 and may claim from minute 2.
        Assert.Equal(BackupClaimAction.AttemptClaim, Aktion(Plan(Guid.NewGuid()), 2));
        var erledigt = Plan(ich); erledigt.DoneSlot = "2026-03-11_02:00";
        // A slot already marked done gives None.
        Assert.Equal(BackupClaimAction.None, Aktion(erledigt, 5));
        var belegt = Plan(ich); belegt.ClaimedSlot = "2026-03-11_02:00";
        Assert.Equal(BackupClaimAction.None, Aktion(belegt, 20, heute.AddHours(2).AddMinutes(10)));
        // Claimed with a heartbeat at minute 10: still held at minute 20, up for takeover at
        // minute 30.
        Assert.Equal(BackupClaimAction.AttemptClaim, Aktion(belegt, 30, heute.AddHours(2).AddMinutes(10)));
        var aus = Plan(ich); aus.Enabled = false;
        // A disabled plan gives None.
        Assert.Equal(BackupClaimAction.None, Aktion(aus, 5));
        // A null plan returns the shared None result instance.
        Assert.Same(BackupClaimResult.None, BackupClaimDecision.Evaluate(null!, ich, heute, heute));
    }

    [Fact]
    public void C9_Anmeldedaten_PinBremseZweiFaktorUndVerbindung()
    {
        var salz = UserCredentialService.GenerateSalt();
        var hash = UserCredentialService.HashPassword("Geheim12", salz);
        Assert.True(UserCredentialService.VerifyPassword("Geheim12", hash, salz));
        // The salted hash verifies only the exact password.
        Assert.False(UserCredentialService.VerifyPassword("Geheim13", hash, salz));
        // Without a capital letter and a digit the password is refused with this message.
        Assert.Equal("Das Passwort muss einen Großbuchstaben und eine Ziffer enthalten.", UserCredentialService.ValidatePassword("geheimnis").Error);
        // In local SQL mode "abcdef" is accepted.
        Assert.True(UserCredentialService.ValidatePassword("abcdef", lokalerSqlModus: true).Valid);
        // A dot in a user name is fine, spaces are not; an email works as login identifier.
        Assert.Equal((true, false, true), (UserCredentialService.ValidateUsername("anna.b").Valid, UserCredentialService.ValidateUsername("a b c").Valid, UserCredentialService.ValidateLoginIdentifier("a@b.de").Valid));

        // The PIN is trimmed; a blank PIN is EingabeFehlt, while a short PIN and an invalid user
        // name both give KennungOderPinUnbekannt.
        Assert.Equal(new[] { PasswortPerPinErgebnisArt.Weiter, PasswortPerPinErgebnisArt.EingabeFehlt, PasswortPerPinErgebnisArt.KennungOderPinUnbekannt, PasswortPerPinErgebnisArt.KennungOderPinUnbekannt },
            new[] { ("anna", " 1234 "), ("anna", " "), ("anna", "12"), ("a b", "1234") }.Select(e => PasswortPerPinRegeln.PruefeEingabe(e.Item1, e.Item2)));
        // Each finding is paired in order with its outcome.
        Assert.Equal(new[] { PasswortPerPinErgebnisArt.KeineLokaleDatenbank, PasswortPerPinErgebnisArt.KennungOderPinUnbekannt, PasswortPerPinErgebnisArt.Erfolg },
            new[] { new PasswortPerPinBefund(false, true, true, 1), new PasswortPerPinBefund(true, true, true, 0), new PasswortPerPinBefund(true, true, true, 1) }.Select(PasswortPerPinRegeln.BewerteBefund));

        var bremse = new PinVersuchsBremse();
        var t = new DateTime(2026, 1, 1);
        var warten = new List<int>();
        for (var i = 0; i < 4; i++) { bremse.Fehlversuch(t); warten.Add(bremse.VerbleibendeSekunden(t)); }
        // The first two failures cost no wait, the third 5 s, the fourth 15 s.
        Assert.Equal(new[] { 0, 0, 5, 15 }, warten);
        // 4.2 s later, 15 − 4.2 = 10.8 is shown as 11, rounded up.
        Assert.Equal(11, bremse.VerbleibendeSekunden(t.AddSeconds(4.2)));
        bremse.Zuruecksetzen();
        // Reset clears the wait.
        Assert.Equal(0, bremse.VerbleibendeSekunden(t));

        Assert.True(ZweiFaktorLogik.BrauchtChallenge(AuthenticatorAssuranceLevel.aal1, AuthenticatorAssuranceLevel.aal2));
        // A challenge is needed only when the current level is below the next one.
        Assert.False(ZweiFaktorLogik.BrauchtChallenge(AuthenticatorAssuranceLevel.aal2, AuthenticatorAssuranceLevel.aal2));
        Assert.True(ZweiFaktorLogik.HatVerifiziertenTotpFaktor(new[] { new Factor { FactorType = "phone", Status = "verified" }, new Factor { FactorType = "totp", Status = "verified" } }));
        // Only a verified TOTP factor counts.
        Assert.False(ZweiFaktorLogik.HatVerifiziertenTotpFaktor(new[] { new Factor { FactorType = "totp", Status = "unverified" } }));

        var opts = new SqlServerConnectionOptions { DataSource = "srv", DatabaseName = "Bribe_Rio-1", AuthMode = SqlAuthMode.SqlLogin, Username = "u", Password = "pw" };
        var cs = SqlServerConnectionService.BuildConnectionString(opts);
        var zurueck = SqlServerConnectionService.ParseConnectionString(cs);
        // A round trip with SQL login keeps all five values; underscore and hyphen are valid in
        // the name.
        Assert.Equal(("srv", "Bribe_Rio-1", SqlAuthMode.SqlLogin, "u", "pw"), (zurueck.DataSource, zurueck.DatabaseName, zurueck.AuthMode, zurueck.Username, zurueck.Password));
        // The master variant points at the master catalog.
        Assert.Contains("Initial Catalog=master", SqlServerConnectionService.BuildMasterConnectionString(opts));
        // Masking removes the password.
        Assert.DoesNotContain("pw", SqlServerConnectionService.MaskConnectionString(cs));
        // Without an auth mode the string uses integrated security.
        Assert.Contains("Integrated Security=True", SqlServerConnectionService.BuildConnectionString(new SqlServerConnectionOptions { DataSource = "srv", DatabaseName = "db" }));
        Assert.False(SqlServerConnectionService.IsValidDatabaseName("a;b"));
        Assert.Throws<ArgumentException>(() => SqlServerConnectionService.BuildConnectionString(new SqlServerConnectionOptions { DataSource = "srv", DatabaseName = "a b" }));
        // A ';' or a space in the name, or a SQL login without user and password, throws.
        Assert.Throws<ArgumentException>(() => SqlServerConnectionService.BuildConnectionString(new SqlServerConnectionOptions { DataSource = "srv", DatabaseName = "db", AuthMode = SqlAuthMode.SqlLogin }));
    }

    [Fact]
    public void C10_KleineRegeln()
    {
        var user = Guid.NewGuid();
        // Appointment on one fixed day from hour von to bis, with the default user and status.
        KalenderTermin T(int id, int von, int bis, Guid? u = null, BribeRio.SharedModels.Enums.KalenderTerminStatus status = default) =>
            new() { Id = id, User_Id = u ?? user, StartZeit = new DateTime(2026, 1, 1, von, 0, 0), EndeZeit = new DateTime(2026, 1, 1, bis, 0, 0), Status = status };
        // 9–11 conflicts only with 10–12. The one starting at 11 only touches, and another user's,
        // the cancelled one and the same id 0 are left out.
        Assert.Equal(new[] { 1 }, KalenderKonfliktService.FindeKonflikte(T(0, 9, 11), new[]
        {
            T(1, 10, 12), T(2, 11, 12), T(3, 9, 11, Guid.NewGuid()), T(4, 9, 11, status: BribeRio.SharedModels.Enums.KalenderTerminStatus.Abgesagt), T(0, 9, 11),
        }).Select(t => t.Id));

        var kunde = new Kunde { Vorname = " Erika", Nachname = "Mustermann ", Anrede = "Frau" };
        // Names compare trimmed and without case; a null salutation is not compared.
        Assert.True(KundenNamensDublette.Gleich(kunde, "erika", "MUSTERMANN", null));
        // A different salutation makes it no duplicate.
        Assert.False(KundenNamensDublette.Gleich(kunde, "Erika", "Mustermann", "Herr"));
        // 2601 counts, 547 does not; a PostgREST text containing 23505 counts, null does not.
        Assert.Equal((true, false, true, false), (DbUniqueViolation.IstSqlNummer(2601), DbUniqueViolation.IstSqlNummer(547),
            DbUniqueViolation.IstPostgrest("ERROR 23505"), DbUniqueViolation.IstPostgrest(null)));

        BankAutopilotAblageRegeln.Pruefe(1, "Kasse");
        // A leading space in the name is refused, and id 0 is out of range.
        Assert.Throws<ArgumentException>(() => BankAutopilotAblageRegeln.Pruefe(1, " Kasse"));
        Assert.Throws<ArgumentOutOfRangeException>(() => BankAutopilotAblageRegeln.Pruefe(0, "Kasse"));
        // A negative value is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => BankAutopilotAblageRegeln.PruefeSchreiben("", -1));
        // A blank value gives null; a long one is trimmed and capped at 120 chars.
        Assert.Equal(((string?)null, 120), (BankAutopilotAblageRegeln.Von("  "), BankAutopilotAblageRegeln.Von(" " + new string('v', 130))!.Length));
        // 0.001 can be stored; 0, 1.0001 and anything above MaxMenge cannot.
        Assert.Equal(new[] { true, false, false, false }, new[] { 0.001m, 0m, 1.0001m, AusschussBuchungRegeln.MaxMenge + 1 }.Select(AusschussBuchungRegeln.IstPersistierbar));

        var utc = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        // 12:00 at +02:00 is 10:00 UTC.
        Assert.Equal(utc, PostgrestZeit.AlsUtc(new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.FromHours(2))));
        // An unspecified kind is read as local time and then converted.
        Assert.Equal(DateTime.SpecifyKind(utc.ToLocalTime(), DateTimeKind.Unspecified).ToUniversalTime(), PostgrestZeit.AlsUtc(DateTime.SpecifyKind(utc.ToLocalTime(), DateTimeKind.Unspecified)));
        // AlsDatum keeps UTC kind and drops the time of day.
        Assert.Equal((DateTimeKind.Utc, 0L), (PostgrestZeit.AlsDatum(utc).Kind, PostgrestZeit.AlsDatum(utc).TimeOfDay.Ticks));
    }

    [Fact]
    public void C10_MahnVersandReservierung_PlanMarkierungUndEbaySeite()
    {
        var vorgang = Guid.NewGuid();
        // Reservation with a status and the process it belongs to.
        MahnVersandReservierung R(string status, Guid v) => new(1, 7, v, status, "email", "PC", "", null, DateTime.UtcNow, DateTime.UtcNow, 1);
        // Each Einordnen call is paired in order with its expected Lage.
        Assert.Equal(new[] { MahnVersandReservierungRegeln.Lage.Versendet, MahnVersandReservierungRegeln.Lage.Eigene, MahnVersandReservierungRegeln.Lage.Frei, MahnVersandReservierungRegeln.Lage.Frei, MahnVersandReservierungRegeln.Lage.Belegt, MahnVersandReservierungRegeln.Lage.Belegt },
            new[]
            {
                MahnVersandReservierungRegeln.Einordnen(R(MahnVersandReservierungStatus.Versendet, vorgang), vorgang, null),
                MahnVersandReservierungRegeln.Einordnen(R(MahnVersandReservierungStatus.Reserviert, vorgang), vorgang, null),
                MahnVersandReservierungRegeln.Einordnen(R(MahnVersandReservierungStatus.Freigegeben, Guid.NewGuid()), vorgang, null),
                MahnVersandReservierungRegeln.Einordnen(R(MahnVersandReservierungStatus.Reserviert, vorgang), Guid.NewGuid(), vorgang),
                MahnVersandReservierungRegeln.Einordnen(R(MahnVersandReservierungStatus.Reserviert, Guid.Empty), vorgang, Guid.Empty),
                MahnVersandReservierungRegeln.Einordnen(R(MahnVersandReservierungStatus.Reserviert, Guid.NewGuid()), vorgang, null),
            });
        var stand = R(MahnVersandReservierungStatus.Reserviert, vorgang);
        Assert.Equal(MahnVersandReservierungArt.Erhalten, MahnVersandReservierungRegeln.Ergebnis(MahnVersandReservierungRegeln.Lage.Eigene, stand).Art);
        // Eigene gives Erhalten; asking for a result of Frei throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => MahnVersandReservierungRegeln.Ergebnis(MahnVersandReservierungRegeln.Lage.Frei, stand));
        Assert.Throws<ArgumentException>(() => MahnVersandReservierungRegeln.PruefeReservierung(7, vorgang, "fax"));
        // Channel "fax" and purpose "storno" are refused.
        Assert.Throws<ArgumentException>(() => MahnVersandReservierungRegeln.PruefeVersandzweck(7, "storno"));
        // Blank gives null; long text is capped at 120.
        Assert.Equal(((string?)null, 120), (MahnVersandReservierungRegeln.Kurz(" "), MahnVersandReservierungRegeln.Kurz(new string('k', 150))!.Length));

        var plan = "{\"a\":[{\"ErzeugteRechnungDokumentId\":-1},{\"b\":{\"ErzeugteRechnungDokumentId\":-1}},{\"ErzeugteRechnungDokumentId\":\"-1\"}]}";
        // Numeric -1 markers are replaced with 99 at any depth, while the string "-1" is left
        // alone.
        Assert.Equal("{\"a\":[{\"ErzeugteRechnungDokumentId\":99},{\"b\":{\"ErzeugteRechnungDokumentId\":99}},{\"ErzeugteRechnungDokumentId\":\"-1\"}]}", DokumentPlanMarkierung.Ersetze(plan, 99));
        // Matching ignores property order and treats 5.0 as 5.
        Assert.True(DokumentPlanMarkierung.Passt("{\"x\":5.0,\"y\":1}", "{\"y\":1,\"x\":5}"));

        // Page 3 of size 50 starts at offset 150, so pages count from 0.
        Assert.Equal((150, 50), EbayZentraleRegeln.Seite(new EbayDatensatzFilter { Seite = 3, Groesse = 50 }));
        // A negative page and size 0 are raised to offset 0 and size 1.
        Assert.Equal((0, 1), EbayZentraleRegeln.Seite(new EbayDatensatzFilter { Seite = -1, Groesse = 0 }));
        // A row of company 2 cannot be prepared for company 1.
        Assert.Throws<InvalidOperationException>(() => EbayZentraleRegeln.ZeilenVorbereiten(new[] { new BribeRio.SharedModels.Ebay.EbayDatensatzModel { FirmaId = 2 } }, 1));
    }

    [Fact]
    public void C10_Buchungsformate_PruefenUndLesenNurBestaetigteAntworten()
    {
        var user = Guid.NewGuid();
        Assert.Throws<InvalidOperationException>(() => BribeRio.Database.Lager.LagerBuchungsFormat.Erstelle(1, 2, "um", 3, 3, 3, "", "", user));
        Assert.Throws<InvalidOperationException>(() => BribeRio.Database.Lager.LagerBuchungsFormat.Erstelle(1, 2, "kor", 2, 4, 4, "", "", user, bestandVorher: 12, bestandNachher: 9));
        // Quantity 0 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => BribeRio.Database.Lager.LagerBuchungsFormat.Erstelle(1, 2, "ein", 0, null, 4, "", "", user));
        // An empty user id throws.
        Assert.Throws<InvalidOperationException>(() => BribeRio.Database.Lager.LagerBuchungsFormat.Erstelle(1, 2, "ein", 1, null, 4, "", "", Guid.Empty));
        // Receipt, issue and correction map to "ein", "aus" and "kor".
        Assert.Equal(new[] { "ein", "aus", "kor" }, new[] { ((int)LagerbewegungTyp.Wareneingang, 2), ((int)LagerbewegungTyp.Warenausgang, -2), ((int)LagerbewegungTyp.Korrektur, -1) }.Select(b => BribeRio.Database.Lager.LagerBuchungsFormat.Modus(new Lagerbewegung { BewegungTyp = b.Item1, MengeDelta = b.Item2 })));
        // Movement type 1 with +2 has no mode and throws.
        Assert.Throws<InvalidOperationException>(() => BribeRio.Database.Lager.LagerBuchungsFormat.Modus(new Lagerbewegung { BewegungTyp = 1, MengeDelta = 2 }));
        Assert.Equal(7, BribeRio.Database.Lager.LagerBuchungsFormat.LiesBestand("7"));
        // The stock must be a bare number; a quoted one is refused.
        Assert.Throws<InvalidOperationException>(() => BribeRio.Database.Lager.LagerBuchungsFormat.LiesBestand("\"7\""));

        // Success flags with an empty Gebucht list are not accepted as a result.
        Assert.Throws<InvalidOperationException>(() => BribeRio.Database.Lager.InventurBuchungsFormat.LiesErgebnis("{\"Erfolgreich\":true,\"KopfAtomarAbgeschlossen\":true,\"Gebucht\":[]}"));

        BribeRio.Database.Lager.EinkaufWareneingangAuftrag We(params BribeRio.Database.Lager.EinkaufWareneingangZeile[] z) => new(1, 2, user, false, z);
        BribeRio.Database.Lager.EinkaufWareneingangZeile Z(int pos, decimal menge, string? charge = null) => new(pos, menge, 3, charge);
        // A repeated position number is refused.
        Assert.Throws<InvalidOperationException>(() => BribeRio.Database.Lager.EinkaufWareneingangsFormat.Erstelle(We(Z(1, 1m), Z(1, 2m))));
        // A quantity with four decimals is refused.
        Assert.Throws<InvalidOperationException>(() => BribeRio.Database.Lager.EinkaufWareneingangsFormat.Erstelle(We(Z(1, 1.2345m))));
        Assert.Throws<InvalidOperationException>(() => BribeRio.Database.Lager.EinkaufWareneingangsFormat.LiesStand("{\"status\":2}"));

        Assert.Throws<InvalidOperationException>(() => BribeRio.Database.Einkauf.EinkaufVorgangJson.LiesErgebnis("{}"));
        // Only code PT409 gives a conflict, with the message as its reason; another code or
        // non-JSON gives null.
        Assert.Equal("inzwischen_geaendert", BribeRio.Database.Einkauf.EinkaufVorgangJson.Konflikt("{\"code\":\"PT409\",\"message\":\"inzwischen_geaendert\"}")!.Grund);
        Assert.Null(BribeRio.Database.Einkauf.EinkaufVorgangJson.Konflikt("{\"code\":\"23505\",\"message\":\"inzwischen_geaendert\"}"));
        Assert.Null(BribeRio.Database.Einkauf.EinkaufVorgangJson.Konflikt("kein json"));
    }

    [Fact]
    public void C10_RegalfotoAuftrag_UndEingangbuchKalendertage()
    {
        // Valid job: process id, a one-byte image, 10 × 10.
        RegalfotoSpeicherauftrag A(Action<RegalfotoSpeicherauftrag>? aendern = null)
        {
            var a = new RegalfotoSpeicherauftrag { VorgangId = Guid.NewGuid(), Bild = new byte[] { 1 }, BildBreite = 10, BildHoehe = 10 };
            aendern?.Invoke(a);
            return a;
        }
        // A marker points at an existing place id or at the key of a new place.
        RegalfotoMarkierungEingabe M(int? id, string? schluessel, double x = 0.1) => new() { LagerortId = id, NeuerLagerortSchluessel = schluessel, XRel = x, YRel = 0.1, BreiteRel = 0.5, HoeheRel = 0.5 };
        var neu = new RegalfotoNeuerLagerort { Schluessel = "k", Ort = new LagerOrt { Name = "Fach 1" } };
        // A new place with key "k", one marker to that key and one to id 5 pass without message.
        Assert.Null(BribeRio.Database.Regalfoto.RegalfotoAuftragsRegeln.PruefeEingabe(A(a => { a.NeueLagerorte = new() { neu }; a.Markierungen = new() { M(null, "k"), M(5, null) }; })));
        // Each broken job gives its message in order; the last marker reaches 0.6 + 0.5 = 1.1,
        // past the image edge.
        Assert.Equal(new[] { "VorgangId fehlt", "Bild fehlt", "Vorschau ohne Bild", "Pruefsumme passt nicht", "Schluessel doppelt", "Markierung ohne eindeutiges Ziel", "Schluessel unbekannt", "Koordinaten ungueltig" }, new[]
        {
            A(a => a.VorgangId = Guid.Empty),
            A(a => a.Bild = null),
            A(a => { a.Bild = null; a.FotoId = 3; a.Vorschau = new byte[] { 1 }; }),
            A(a => a.InhaltSha256 = new string('0', 64)),
            A(a => a.NeueLagerorte = new() { neu, neu }),
            A(a => a.Markierungen = new() { M(5, "k") }),
            A(a => a.Markierungen = new() { M(null, "x") }),
            A(a => a.Markierungen = new() { M(5, null, x: 0.6) }),
        }.Select(BribeRio.Database.Regalfoto.RegalfotoAuftragsRegeln.PruefeEingabe));

        var beleg = new BelegModel { Rechnungsdatum = new DateTime(2026, 3, 1, 15, 30, 0), Zahlungsdatum = null };
        var geschrieben = BribeRio.Database.SupabaseRepository.EingangbuchKalendertage.FuerSchreiben(beleg);
        Assert.NotSame(beleg, geschrieben);
        // The copy keeps only the date, with UTC kind, and the missing payment date stays null.
        Assert.Equal((new DateTime(2026, 3, 1), DateTimeKind.Utc, (DateTime?)null), (geschrieben.Rechnungsdatum, geschrieben.Rechnungsdatum.Kind, geschrieben.Zahlungsdatum));
        // An already normalized record comes back as the same instance.
        Assert.Same(geschrieben, BribeRio.Database.SupabaseRepository.EingangbuchKalendertage.FuerSchreiben(geschrieben));
        // The original record keeps its time.
        Assert.Equal(new DateTime(2026, 3, 1, 15, 30, 0), beleg.Rechnungsdatum);
    }

    /// <summary>
    /// Fake that serves both as company service and as store. Reading before anything is remembered
    /// throws, and the first flows below still return normal outcomes.
    /// </summary>
    private sealed class FirmenwahlFake(params BenutzerFirma[] mitglieder) : IFirmenwahlDienst, IFirmenwahlSpeicher
    {
        public int? Gemerkt;
        public Task<IReadOnlyList<BenutzerFirma>> MitgliedschaftenAsync() => Task.FromResult<IReadOnlyList<BenutzerFirma>>(mitglieder);
        public Task<IReadOnlyList<FirmaAnzeige>> FirmenAsync(IReadOnlyCollection<int> firmaIds) => Task.FromResult<IReadOnlyList<FirmaAnzeige>>(firmaIds.Select(i => new FirmaAnzeige(i, "F" + i, null!, false)).ToList());
        public Task MerkeAsync(Guid kennung, int firmaId) { Gemerkt = firmaId; return Task.CompletedTask; }
        public Task<int?> LiesAsync(Guid kennung) => Gemerkt is null ? throw new InvalidOperationException() : Task.FromResult(Gemerkt);
    }

    [Fact]
    public async Task C10_Firmenwahl_UeberFakeDienst()
    {
        var ich = Guid.NewGuid();
        BenutzerFirma M(int id, int firma, bool aktiv = true) => new() { Id = id, Firma_Id = firma, User_Id = ich, Aktiv = aktiv };
        // Active in companies 1 and 2 (twice in 2), inactive in 3.
        var zwei = new FirmenwahlFake(M(1, 1), M(2, 2), M(3, 2), M(4, 3, aktiv: false));

        // No memberships give KeineFirma.
        Assert.Equal(FirmenwahlAusgang.KeineFirma, (await FirmenwahlAblauf.FuehreAsync(new FirmenwahlFake(), zwei, ich, FirmenwahlAnlass.Fortsetzung)).Ausgang);
        // Only an inactive membership, with no store.
        Assert.Equal(FirmenwahlAusgang.KeineAktiveMitgliedschaft, (await FirmenwahlAblauf.FuehreAsync(new FirmenwahlFake(M(9, 3, false)), null, ich, FirmenwahlAnlass.Fortsetzung)).Ausgang);
        // Two active companies and nothing remembered need a question.
        Assert.Equal(FirmenwahlAusgang.FrageNoetig, (await FirmenwahlAblauf.FuehreAsync(zwei, zwei, ich, FirmenwahlAnlass.Fortsetzung)).Ausgang);

        await FirmenwahlAblauf.MerkeAsync(zwei, ich, 2);
        var gemerkt = await FirmenwahlAblauf.FuehreAsync(zwei, zwei, ich, FirmenwahlAnlass.Fortsetzung);
        // The remembered company is chosen without asking; AktiveFirmen counts 2 companies from
        // three active memberships.
        Assert.Equal((FirmenwahlAusgang.Gewaehlt, 2, 2, false), (gemerkt.Ausgang, gemerkt.Mitglied.Firma_Id, gemerkt.AktiveFirmen, gemerkt.Gefragt));
        // A preferred company overrides the remembered one.
        Assert.Equal(1, (await FirmenwahlAblauf.FuehreAsync(zwei, zwei, ich, FirmenwahlAnlass.Fortsetzung, bevorzugteFirmaId: 1)).Mitglied.Firma_Id);

        FirmenwahlFrage? gestellt = null;
        var wechsel = await FirmenwahlAblauf.FuehreAsync(zwei, zwei, ich, FirmenwahlAnlass.Wechsel, geoeffneteFirmaId: 2, frage: f => (gestellt = f).Vorbelegt);
        // Switching away from open company 2 asks with both companies, and the preselected answer
        // is 1.
        Assert.Equal((FirmenwahlAusgang.Gewaehlt, 1, true), (wechsel.Ausgang, wechsel.Mitglied.Firma_Id, wechsel.Gefragt));
        Assert.Equal(new[] { 1, 2 }, gestellt!.Firmen.Select(f => f.FirmaId));
        // Answering with the open company counts as cancelled.
        Assert.Equal(FirmenwahlAusgang.Abgebrochen, (await FirmenwahlAblauf.FuehreAsync(zwei, zwei, ich, FirmenwahlAnlass.Wechsel, geoeffneteFirmaId: 2, frage: f => f.Firmen[1])).Ausgang);
        // A single company that is already open gives KeineAndere.
        Assert.Equal(FirmenwahlAusgang.KeineAndere, (await FirmenwahlAblauf.FuehreAsync(new FirmenwahlFake(M(1, 1)), null, ich, FirmenwahlAnlass.Wechsel, geoeffneteFirmaId: 1)).Ausgang);
    }

    /// <summary>
    /// More than nine invitations make reading throw "weg". Accepting id 1 answers null, any other
    /// id its value × 10, and takeover gives 5 only without a company.
    /// </summary>
    private sealed class EinladungsFake(IReadOnlyList<OffeneEinladung>? offen, bool hatFirma) : IEinladungsDienst
    {
        public readonly List<long> Abgelehnt = new();
        public Task<IReadOnlyList<OffeneEinladung>?> OffeneAsync() => offen is { Count: > 9 } ? throw new InvalidOperationException("weg") : Task.FromResult(offen);
        public Task<bool> HatMitgliedschaftAsync() => Task.FromResult(hatFirma);
        public Task<int?> AnnehmenAsync(long firmenBenutzerId) => Task.FromResult<int?>(firmenBenutzerId == 1 ? null : (int)firmenBenutzerId * 10);
        public Task<bool> AblehnenAsync(long firmenBenutzerId) { Abgelehnt.Add(firmenBenutzerId); return Task.FromResult(true); }
        public Task<int?> UebernimmOhneRueckfrageAsync() => Task.FromResult<int?>(hatFirma ? null : 5);
    }

    [Fact]
    public async Task C10_Einladungen_UeberFakeDienst()
    {
        // Invitation whose FirmenBenutzerId is id.
        OffeneEinladung E(long id) => new(id, id * 10, "F", null, null, null);
        var dienst = new EinladungsFake(new[] { E(1), E(2), E(3) }, hatFirma: false);
        var angenommen = await EinladungsAblauf.FuehreAsync(dienst, (e, _) => e.FirmenBenutzerId == 2 ? EinladungsEntscheidung.Ablehnen : EinladungsEntscheidung.Annehmen);
        // E(1) is accepted but answers null, E(2) is declined, E(3) is accepted with 30; the null
        // for the first did not end the run.
        Assert.Equal((EinladungsAusgang.Angenommen, (int?)30), (angenommen.Ausgang, angenommen.FirmaId));
        Assert.Equal(new long[] { 2 }, dienst.Abgelehnt);

        var nichtMehr = await EinladungsAblauf.FuehreAsync(new EinladungsFake(new[] { E(1) }, true), (_, _) => EinladungsEntscheidung.Annehmen);
        // A single invitation that can't be accepted gives NichtMehrOffen, and the user, who has a
        // company, stays signed in.
        Assert.Equal((EinladungsAusgang.NichtMehrOffen, false), (nichtMehr.Ausgang, nichtMehr.Abmelden));
        var abbruch = await EinladungsAblauf.FuehreAsync(new EinladungsFake(new[] { E(2) }, false), (_, _) => (EinladungsEntscheidung)99);
        // An unknown decision ends as Abgebrochen and signs out the user without a company.
        Assert.Equal((EinladungsAusgang.Abgebrochen, true), (abbruch.Ausgang, abbruch.Abmelden));
        var dialog = await EinladungsAblauf.FuehreAsync(new EinladungsFake(new[] { E(2) }, true), (_, _) => throw new Exception("x"));
        // A throwing dialog gives AntwortGescheitert with the reason prefixed "Dialog: ".
        Assert.Equal((EinladungsAusgang.AntwortGescheitert, "Dialog: x", true), (dialog.Ausgang, dialog.Grund, dialog.KeineNeueFirma));
        var ohneListe = await EinladungsAblauf.FuehreAsync(new EinladungsFake(null, false), (_, _) => default);
        // With no list and no company, the takeover supplies company 5.
        Assert.Equal((EinladungsAusgang.Angenommen, (int?)5), (ohneListe.Ausgang, ohneListe.FirmaId));
        var mitFirma = await EinladungsAblauf.FuehreAsync(new EinladungsFake(null, true), (_, _) => default);
        // With no list but a company the outcome is Keine.
        Assert.Equal((EinladungsAusgang.Keine, true), (mitFirma.Ausgang, mitFirma.HatFirma));
        var lesen = await EinladungsAblauf.FuehreAsync(new EinladungsFake(Enumerable.Range(1, 10).Select(i => E(i)).ToList(), false), (_, _) => default);
        // Ten invitations make reading fail with "weg", without sign-out.
        Assert.Equal((EinladungsAusgang.LesenGescheitert, "weg", false), (lesen.Ausgang, lesen.Grund, lesen.Abmelden));
        // An empty list, unlike a null one, gives Keine without a takeover.
        Assert.Equal(EinladungsAusgang.Keine, (await EinladungsAblauf.FuehreAsync(new EinladungsFake(Array.Empty<OffeneEinladung>(), false), (_, _) => default)).Ausgang);
    }
}
