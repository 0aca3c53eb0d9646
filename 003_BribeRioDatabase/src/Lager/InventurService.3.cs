/*
 * Runs a stock count for one storage place: it creates a header with a snapshot of expected
 * quantities, starts it, records counts per position, handles recount requests, hands the count in
 * for review and closes it by posting differences through the repository. Most public operations
 * follow the same path: VerlangeRolle checks role and right, LadeAsync loads the header and
 * rejects other companies, InventurStatusMaschine decides whether the step is allowed, positions
 * are written, header counters are recomputed with a status-guarded update, and a history entry is
 * written. Failures that do not stop an operation are collected in _begleitfehler. Only
 * AbschliessenAsync returns that list, and it clears it first.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager;
using BribeRio.SharedModels.Lager.Inventur;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using System.Diagnostics;

namespace BribeRio.Database.Lager
{
    /// <summary>
    /// Lagerplatzinventur-Vorgang: Anlage mit Soll-Snapshot, Status-Übergänge über
    /// <see cref="InventurStatusMaschine"/>, Zählpflege über <see cref="InventurZaehlRegeln"/>
    /// und Abschluss über <see cref="ILagerRepository.BucheInventurdifferenzenAsync"/>.
    ///
    /// Alle Datenzugriffe laufen über <see cref="ILagerRepository"/>. Dieser Service koordiniert
    /// holen → Fachregel prüfen → speichern → Historie.
    /// </summary>
    public sealed class InventurService
    {
        /// <summary>
        /// Every read and write of this service goes through this repository. The constructor
        /// rejects null, so it is always set.
        /// </summary>
        private readonly ILagerRepository _repo;
        /// <summary>
        /// The providers are called on every use and never cached. One service instance therefore
        /// follows a change of company, user or clock between two calls.
        /// </summary>
        private readonly Func<int> _firmaId;
        private readonly Func<Guid> _benutzerId;
        /// <summary>
        /// The default returns an empty string, so without a provider every header name field and
        /// history entry carries an empty user name.
        /// </summary>
        private readonly Func<string> _benutzerName;
        /// <summary>
        /// The default role is Administrator, so without a provider every role check in
        /// VerlangeRolle passes and only the optional right check remains.
        /// </summary>
        private readonly Func<LagerRolle> _rolle;
        /// <summary>
        /// The single time source for all timestamps written here (start, count, review, closure,
        /// history). Injecting a fixed clock controls all of them at once.
        /// </summary>
        private readonly Func<DateTime> _jetztUtc;
        /// <summary>
        /// When null, VerlangeRolle checks only the minimum role and skips the right check.
        /// </summary>
        private readonly Func<InventurRecht, bool>? _recht;
        /// <summary>
        /// Used only by VorbereitungPruefenAsync. When it is null, that check runs without product
        /// master data.
        /// </summary>
        private readonly Func<Task<IReadOnlyList<Produkt>>>? _produktLader;
        /// <summary>
        /// Used only by AbschliessenAsync to attach purchase prices to corrections. When it is
        /// null, the corrections keep the EkNetto the plan gave them.
        /// </summary>
        private readonly Func<IEnumerable<int>, Task<IReadOnlyDictionary<int, ProduktPreisNetto>>>? _preisLader;

        /// <summary>
        /// Begleitfehler des gerade laufenden Vorgangs (z. B. nicht gespeicherter
        /// Fehlerzustand, nicht fortgeschriebener Zähltermin). Der Vorgang selbst ist dabei
        /// korrekt – die Fehlermeldung des Aufrufers darf aber nicht verloren gehen. Wird
        /// zu Beginn des Abschlusses geleert.
        /// </summary>
        private readonly List<string> _begleitfehler = new();

        /// <param name="firmaIdProvider">Liefert die aktuelle Firmen-ID.</param>
        /// <param name="benutzerIdProvider">Liefert die aktuelle Benutzer-ID.</param>
        /// <param name="benutzerNameProvider">Liefert einen lesbaren Benutzernamen (optional).</param>
        /// <param name="rolleProvider">
        /// Liefert die Lagerrolle des angemeldeten Benutzers. Optional: fehlt der Provider,
        /// gilt die Anmeldung als <see cref="LagerRolle.Administrator"/>.
        /// </param>
        /// <param name="jetztUtcProvider">
        /// Liefert „jetzt" in UTC. Fehlt er, gilt der echte UTC-Zeitstempel.
        /// </param>
        /// <param name="produktLader">
        /// Optionaler Lader der Produktstammdaten für die Vorbereitungsprüfung. Fehlt der
        /// Lader, zeigt die Vorbereitungsprüfung nur die Bestände ohne Stammdaten.
        /// </param>
        public InventurService(ILagerRepository repo, Func<int> firmaIdProvider, Func<Guid> benutzerIdProvider,
                               Func<string>? benutzerNameProvider = null,
                               Func<LagerRolle>? rolleProvider = null,
                               Func<DateTime>? jetztUtcProvider = null,
                               Func<Task<IReadOnlyList<Produkt>>>? produktLader = null,
                               Func<IEnumerable<int>, Task<IReadOnlyDictionary<int, ProduktPreisNetto>>>? preisLader = null,
                               Func<InventurRecht, bool>? rechtGeber = null)
        {
            // Only the repository and the company and user id providers are required. All other
            // dependencies fall back to the defaults below.
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            _firmaId = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _benutzerId = benutzerIdProvider ?? throw new ArgumentNullException(nameof(benutzerIdProvider));
            _benutzerName = benutzerNameProvider ?? (() => "");
            _rolle = rolleProvider ?? (() => LagerRolle.Administrator);
            _jetztUtc = jetztUtcProvider ?? (() => DateTime.UtcNow);
            _produktLader = produktLader;
            _preisLader = preisLader;
            _recht = rechtGeber;
        }

        /// <summary>
        /// Prüft, ob der angemeldete Benutzer die Rolle und das Recht für eine Aktion hat;
        /// die Prüfung liefert eine verständliche Meldung im Client.
        /// </summary>
        private void VerlangeRolle(LagerRolle mindestens, InventurRecht recht, string aktion)
        {
            // The comparison uses the enum's underlying values. The check is only correct if
            // LagerRolle is declared in ascending order of privilege.
            var rolle = _rolle();
            if (rolle < mindestens)
            {
                throw new InventurBerechtigungException(
                    $"„{aktion}\" erfordert mindestens die Rolle {Beschreibe(mindestens)}; " +
                    $"vorhanden ist {Beschreibe(rolle)}.");
            }
            // The right is checked only after the role check has passed, so the caller must
            // satisfy both. With no right provider, the role alone decides.
            if (_recht != null && !_recht(recht))
            {
                throw new InventurBerechtigungException(
                    $"„{aktion}\" erfordert das Recht „{InventurRechtTexte.Label(recht)}\".");
            }
        }

        /// <summary>
        /// Known roles get a readable label for the exception message. Any other value falls back
        /// to the enum member name.
        /// </summary>
        private static string Beschreibe(LagerRolle rolle) => rolle switch
        {
            LagerRolle.MitarbeiterLager => "Lager-Mitarbeiter",
            LagerRolle.Teamleiter => "Teamleiter",
            LagerRolle.Administrator => "Administrator",
            _ => rolle.ToString(),
        };

        /// <summary>Die laufende (nicht endgültige) Inventur eines Lagerplatzes, sonst null.</summary>
        public async Task<LagerplatzInventur?> LaufendeInventurAsync(int lagerortId)
        {
            // Loads every open inventory and filters in memory. The IstEndzustand filter still
            // excludes finished or cancelled headers if the repository returns any. The result is
            // null when the repository returns null or no entry matches.
            var offene = await _repo.GetOffeneInventurenAsync();
            return offene?.FirstOrDefault(i =>
                i.LagerortId == lagerortId && !InventurStatusMaschine.IstEndzustand(i.Status));
        }

        /// <summary>
        /// Legt eine Inventur an. Eine vorhandene laufende Inventur des Lagerplatzes wird
        /// als „bereits vorhanden" zurückgegeben statt eine zweite anzulegen.
        /// </summary>
        /// <param name="lagerortId">Ziel-Lagerplatz.</param>
        /// <param name="typ">Inventurtyp.</param>
        /// <param name="stichtag">Stichtag; null = heute.</param>
        /// <param name="bemerkung">Optionale Bemerkung.</param>
        /// <param name="blindzaehlung">Zählung ohne sichtbares Soll.</param>
        /// <param name="nullbestaendeAufnehmen">Nullbestände mit aufnehmen.</param>
        /// <returns>Ergebnis mit der (neuen oder bestehenden) Inventur.</returns>
        /// <exception cref="InventurAblaufException">Lagerplatz fehlt/ist archiviert.</exception>
        public async Task<InventurStartErgebnis> AnlegenAsync(int lagerortId,
            InventurTyp typ = InventurTyp.PlanmaessigZaehlplatz, DateTime? stichtag = null,
            string bemerkung = "", bool blindzaehlung = true, bool nullbestaendeAufnehmen = true)
        {
            // Creating a count needs at least Teamleiter and the right InventurStarten. Without
            // that, the method throws before anything is read.
            VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.InventurStarten, "Inventur anlegen");
            int firmaId = _firmaId();
            var jetzt = _jetztUtc();

            // The place is found by loading every place of the current company and filtering by
            // id. A place of another company therefore ends in "Lagerort nicht gefunden".
            var orte = await _repo.GetLagerorteAsync(firmaId);
            var lagerort = orte?.FirstOrDefault(l => l.Id == lagerortId)
                ?? throw new InventurAblaufException("Lagerort nicht gefunden.");
            // Archived places cannot be counted. Other place states are not checked here.
            if (lagerort.LagerplatzStatusEnum == LagerplatzStatus.Archiviert)
                throw new InventurAblaufException("Für archivierte Lagerplätze kann keine Inventur gestartet werden.");

            // The header starts in status Geplant. The creator is also recorded as responsible,
            // with the same id and name.
            var inventur = new LagerplatzInventur
            {
                FirmaId = firmaId,
                LagerortId = lagerortId,
                InventurNummer = await NaechsteNummerAsync(stichtag ?? jetzt),
                Stichtag = stichtag ?? jetzt.Date,
                InventurTyp = typ,
                Status = InventurStatus.Geplant,
                GestartetAm = jetzt,
                GestartetVon = _benutzerId(),
                GestartetVonName = _benutzerName(),
                VerantwortlichVon = _benutzerId(),
                VerantwortlichVonName = _benutzerName(),
                Blindzaehlung = blindzaehlung,
                Bemerkung = bemerkung ?? ""
            };

            // The exclusive insert returns either the new header or the inventory already running
            // on this place. When both are null, creation failed and the method throws.
            var (angelegt, bestehende) = await _repo.InsertInventurExklusivAsync(inventur);
            if (angelegt == null)
            {
                if (bestehende == null)
                    throw new InventurAblaufException("Die Inventur konnte nicht angelegt werden.");
                // Ein abgebrochener Anlagevorgang hinterlässt eine geplante Kopfzeile ohne
                // vollständige Positionen – das Fortsetzen ergänzt den Snapshot.
                if (bestehende.Status == InventurStatus.Geplant)
                    await SollSnapshotVervollstaendigenAsync(bestehende, nullbestaendeAufnehmen);
                // An existing inventory is returned with WarBereitsVorhanden true and zero new
                // positions. AnlegenUndStartenAsync then returns it without starting it.
                return new InventurStartErgebnis(bestehende, true, 0);
            }

            // The number was chosen before the insert, so a parallel creation can hold the same
            // one. This check runs after the insert because it needs the new Id to decide which
            // header is older.
            await NummerEindeutigMachenAsync(angelegt, (stichtag ?? jetzt).Year);

            // The snapshot needs the header's database Id, so it runs after the insert. The second
            // tuple value is not used here.
            var (gesamt, nullbestand) = await SollSnapshotAnlegenAsync(angelegt, nullbestaendeAufnehmen);
            angelegt.PositionenGesamt = gesamt;
            // Persists PositionenGesamt and, if NummerEindeutigMachenAsync changed it, the final
            // number.
            await _repo.UpdateInventurAsync(angelegt);

            // The bemerkung is appended with a dash only when it is not blank, so an empty remark
            // leaves no trailing separator.
            await ProtokolliereAsync(lagerortId, null,
                LagerplatzHistorieAktion.InventurAngelegt,
                $"Inventur {angelegt.InventurNummer} angelegt ({gesamt} Positionen, " +
                $"{InventurTexte.TypLabel(typ)}, Stichtag {angelegt.Stichtag:dd.MM.yyyy})" +
                (string.IsNullOrWhiteSpace(bemerkung) ? "" : " – " + bemerkung));
            return new InventurStartErgebnis(angelegt, false, gesamt);
        }

        /// <summary>
        /// Reads the numbers already issued for the year and lets InventurNummer.Naechste choose
        /// the next one. A null list from the repository counts as no numbers issued.
        /// </summary>
        private async Task<string> NaechsteNummerAsync(DateTime bezugsdatum)
        {
            int jahr = bezugsdatum.Year;
            var vergeben = await _repo.GetInventurNummernAsync(jahr);
            return InventurNummer.Naechste(vergeben ?? new List<string>(), jahr);
        }

        /// <summary>Startet eine angelegte Inventur (Planung → Aktiv).</summary>
        public async Task<LagerplatzInventur> StartenAsync(int inventurId)
        {
            // Starting needs the same role and right as creating.
            VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.InventurStarten, "Inventur starten");
            var inventur = await LadeAsync(inventurId);
            // The state machine returns Erlaubt, Grund and Ziel. The new status is taken from Ziel
            // rather than hard-coded, and a refused step throws with the machine's reason.
            var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.Starten);
            if (!uebergang.Erlaubt) throw new InventurAblaufException(uebergang.Grund);

            // Fehlende Positionen ergänzen und die Sollmengen noch nicht gezählter
            // Positionen direkt vor dem Start auffrischen.
            await SollSnapshotVervollstaendigenAsync(inventur, nullbestaendeAufnehmen: false, speichern: false);
            // Completion runs first. New positions get the current stock as Soll, then the refresh
            // aligns Soll for older uncounted positions. Completion passes speichern: false
            // because the UpdateInventurAsync below stores PositionenGesamt together with the new
            // status in one write.
            await SollSnapshotAuffrischenAsync(inventur);
            // The status changes only in memory until the next line writes the whole header.
            inventur.Status = uebergang.Ziel;
            await _repo.UpdateInventurAsync(inventur);
            return inventur;
        }

        /// <summary>
        /// Anlegen und sofort starten. Eine bereits vorhandene laufende Inventur wird
        /// unverändert zurückgegeben.
        /// </summary>
        public async Task<InventurStartErgebnis> AnlegenUndStartenAsync(int lagerortId,
            InventurTyp typ = InventurTyp.PlanmaessigZaehlplatz, DateTime? stichtag = null,
            string bemerkung = "", bool blindzaehlung = true, bool nullbestaendeAufnehmen = true)
        {
            // An inventory that already exists is returned unchanged. Only a freshly created one
            // is started.
            var angelegtes = await AnlegenAsync(lagerortId, typ, stichtag, bemerkung, blindzaehlung, nullbestaendeAufnehmen);
            if (angelegtes.WarBereitsVorhanden) return angelegtes;
            // Starting reloads the header by Id, so the role check and state-machine check run
            // again on stored data.
            var gestartet = await StartenAsync(angelegtes.Inventur.Id);
            // The record copy keeps WarBereitsVorhanden false and the position count from
            // creation, and swaps in the started header.
            return angelegtes with { Inventur = gestartet };
        }

        /// <summary>
        /// Positionen Soll = Bestand anlegen (alle Lagerbestände am Lagerort, Nullbestände
        /// wahlweise). Bereits vorhandene Positionen bleiben unverändert; Vaterartikel und
        /// negative Bestände werden nicht aufgenommen. Liefert die Gesamtzahl der Positionen
        /// und die Zahl der neu angelegten.
        /// </summary>
        private async Task<(int gesamt, int nullbestand)> SollSnapshotAnlegenAsync(
            LagerplatzInventur inventur, bool nullbestaendeAufnehmen)
        {
            // A null stock list from the repository counts as an empty place, which leaves only
            // the already existing positions.
            var bestaende = await _repo.GetLagerbestaendeByLagerortAsync(inventur.FirmaId, inventur.LagerortId)
                ?? new List<Lagerbestand>();
            // Product ids that already have a position are collected first. A repeated run
            // therefore inserts only missing products, and gesamt starts at the existing count.
            var vorhandeneIds = (await _repo.GetInventurPositionenAsync(inventur.Id) ?? new())
                .Where(p => p != null).Select(p => p.ProduktId).ToHashSet();
            int gesamt = vorhandeneIds.Count;
            int nullbestand = 0;

            foreach (var bestand in bestaende.Where(b => b != null))
            {
                // Rows with zero stock are skipped only when zero stocks were not requested.
                if (!nullbestaendeAufnehmen && bestand.BestandMenge == 0) continue;
                // Negative stock is never taken into the snapshot. A product that already has a
                // position is not inserted again.
                if (bestand.BestandMenge < 0 || vorhandeneIds.Contains(bestand.ProduktId)) continue; // nicht mitzählen / bereits vorhanden
                // One repository query per remaining stock row decides whether the product has
                // child articles. Parent articles never become positions.
                if (await _repo.HatKindArtikelAsync(bestand.ProduktId)) continue; // Vaterartikel

                await _repo.InsertInventurPositionAsync(new InventurPosition
                {
                    FirmaId = inventur.FirmaId,
                    InventurId = inventur.Id,
                    LagerortId = inventur.LagerortId,
                    ProduktId = bestand.ProduktId,
                    SollMenge = bestand.BestandMenge,
                    Gezaehlt = false,
                    IstMenge = null
                });
                // Recording the id stops a second stock row of the same product from creating a
                // duplicate position.
                vorhandeneIds.Add(bestand.ProduktId);
                // Both counters grow together, so the second value is the number of positions
                // inserted in this run. For example, 3 existing positions and 2 inserted ones give
                // (5, 2).
                gesamt++; nullbestand++;
            }
            // When nothing is inserted, the second value is 0 and gesamt equals the number of
            // existing positions.
            return (gesamt, nullbestand);
        }

        /// <summary>
        /// Befüllt einen unvollständigen Snapshot über <see cref="SollSnapshotAnlegenAsync"/>;
        /// bei einem vollständigen Snapshot passiert nichts.
        /// <para>
        /// <paramref name="speichern"/> = false: der aufrufende Pfad schreibt den Kopf ohnehin
        /// gleich selbst.
        /// </para>
        /// </summary>
        private async Task SollSnapshotVervollstaendigenAsync(LagerplatzInventur inventur, bool nullbestaendeAufnehmen, bool speichern = true)
        {
            // neu is the number of positions inserted by this call.
            var (gesamt, neu) = await SollSnapshotAnlegenAsync(inventur, nullbestaendeAufnehmen);
            // When nothing was inserted and the stored total already matches, there is no write
            // and no history. A mismatched total with nothing inserted is corrected silently,
            // without history.
            if (neu == 0 && inventur.PositionenGesamt == gesamt) return;
            inventur.PositionenGesamt = gesamt;
            // With speichern false, the caller must write the header afterwards or the new total
            // is lost.
            if (speichern) await _repo.UpdateInventurAsync(inventur);
            // A history entry is written only when positions were actually added.
            if (neu > 0)
                await ProtokolliereAsync(inventur.LagerortId, null,
                    LagerplatzHistorieAktion.InventurAngelegt,
                    $"Inventur {inventur.Anzeige}: {neu} fehlende Position(en) nach abgebrochenem Anlegen ergänzt ({gesamt} insgesamt)");
        }

        /// <summary>
        /// Frischt beim Start die Sollmengen auf. Gezählte und unerwartet gefundene
        /// Positionen werden nie überschrieben.
        /// </summary>
        private async Task SollSnapshotAuffrischenAsync(LagerplatzInventur inventur)
        {
            // Without positions there is nothing to refresh, so the stock is not loaded.
            var positionen = await _repo.GetInventurPositionenAsync(inventur.Id);
            if (positionen == null || positionen.Count == 0) return;

            var bestaende = await _repo.GetLagerbestaendeByLagerortAsync(inventur.FirmaId, inventur.LagerortId);
            // A place can hold several stock rows for one product, so quantities are summed per
            // product. For example, rows of 4 and 6 give Soll 10.
            var bestandProdukt = (bestaende ?? new List<Lagerbestand>())
                .Where(b => b != null)
                .GroupBy(b => b.ProduktId).ToDictionary(g => g.Key, g => g.Sum(b => b.BestandMenge));

            // Counted positions and unexpected finds are never touched. Their Soll must stay what
            // it was when counted or found.
            foreach (var p in positionen.Where(p => !InventurZaehlRegeln.IstGezaehlt(p) && !p.Unerwartet))
            {
                // A product no longer in stock at the place gets Soll 0 rather than keeping its
                // old value.
                int soll = bestandProdukt.TryGetValue(p.ProduktId, out int b) ? b : 0;
                // Only positions whose Soll actually changed are written, one update each.
                if (soll != p.SollMenge)
                {
                    p.SollMenge = soll;
                    await _repo.UpdateInventurPositionAsync(p);
                }
            }
        }

        /// <summary>
        /// Doppelt vergebene Nummer: der ältere Vorgang desselben Jahres behält die Nummer,
        /// die eigene Anlage wird neu nummeriert (höchstens drei Versuche).
        /// </summary>
        private async Task NummerEindeutigMachenAsync(LagerplatzInventur angelegt, int jahr)
        {
            // At most three rounds. After the third the method returns without error, even if the
            // number is still taken twice.
            const int max = 3;
            for (int versuch = 0; versuch < max; versuch++)
            {
                // The issued numbers are read again each round, because a renumbering may itself
                // collide with a parallel creation.
                var vergeben = await _repo.GetInventurNummernAsync(jahr) ?? new List<string>();
                // Numbers are compared case-insensitively. A count below 2 means no other header
                // of the year shares this number.
                int zaehler = vergeben.Count(n => string.Equals(n, angelegt.InventurNummer, StringComparison.OrdinalIgnoreCase));
                if (zaehler < 2) return; // eindeutig – unsere Nummer ist allein
                // Doppelwurf: der ältere (geringere Id) behält die Nummer, der jüngere wird neu
                // nummeriert (Erstanlage ohne Eingaben, geringster Schaden).
                var alterVorgang = await _repo.GetInventurenAsync(200);
                // Looks for a header with a smaller Id and the same number. If there is none, or
                // the list is null (the != true comparison), this header keeps its number.
                if (alterVorgang?.Any(i => i != null && i.Id < angelegt.Id
                    && string.Equals(i.InventurNummer, angelegt.InventurNummer, StringComparison.OrdinalIgnoreCase)) != true)
                {
                    return; // wir sind der ältere – Nummer bleibt
                }
                // The new number is chosen from the current list, which already contains this
                // header's own number. It is written at once, and the next round checks it again.
                angelegt.InventurNummer = InventurNummer.Naechste(vergeben, jahr);
                await _repo.UpdateInventurAsync(angelegt);
            }
        }

        // --- Zählen ---

        /// <summary>Zählt eine Position ohne Erwartung an Inventur oder Artikel.</summary>
        public Task<InventurPosition> PositionZaehlenAsync(int positionId, int istMenge,
            InventurAbweichungsGrund? grund = null, string? kommentar = null,
            string? seriennummernJson = null, string? seriennummernBasisJson = null,
            string? seriennummernEntferntJson = null, string? seriennummernHinzuJson = null)
            => ZaehleGeprueftePositionAsync(null, positionId, istMenge, grund, kommentar, null,
                seriennummernJson, seriennummernBasisJson, seriennummernEntferntJson, seriennummernHinzuJson, null);

        /// <summary>
        /// Zählt eine Position und prüft dabei, dass sie zur erwarteten Inventur und zum
        /// erwarteten Artikel gehört.
        /// </summary>
        public Task<InventurPosition> ZaehleGeprueftePositionAsync(int? erwarteteInventurId, int positionId, int istMenge,
            InventurAbweichungsGrund? grund = null, string? kommentar = null, string? gezaehltVonName = null,
            string? seriennummernJson = null, string? seriennummernBasisJson = null,
            string? seriennummernEntferntJson = null, string? seriennummernHinzuJson = null,
            int? erwarteteProduktId = null)
            => ZaehleGeprueftePositionInternAsync(erwarteteInventurId, positionId, istMenge, grund, kommentar,
                gezaehltVonName, seriennummernJson, seriennummernBasisJson, seriennummernEntferntJson,
                seriennummernHinzuJson, erwarteteProduktId, 0);

        /// <summary>
        /// Does the actual count. versuch counts repeated attempts after a conflicting
        /// serial-number write and starts at 0 from the public overloads.
        /// </summary>
        private async Task<InventurPosition> ZaehleGeprueftePositionInternAsync(int? erwarteteInventurId, int positionId,
            int istMenge, InventurAbweichungsGrund? grund, string? kommentar, string? gezaehltVonName,
            string? seriennummernJson, string? seriennummernBasisJson, string? seriennummernEntferntJson,
            string? seriennummernHinzuJson, int? erwarteteProduktId, int versuch)
        {
            // A missing position is a flow error. A position of the wrong inventory or product is
            // treated as an authorization error below.
            var position = await _repo.GetInventurPositionAsync(positionId)
                ?? throw new InventurAblaufException("Inventurposition nicht gefunden.");
            // The inventory check runs only when the caller passes an expected inventory id.
            // PositionZaehlenAsync passes none.
            if (erwarteteInventurId is int inventurIdErwartet && position.InventurId != inventurIdErwartet)
                throw new InventurBerechtigungException(
                    $"Die Position #{positionId} gehört zur Inventur #{position.InventurId}, " +
                    $"nicht zur erwarteten #{inventurIdErwartet}.");
            // The product check runs only when an expected product id is passed. It catches a
            // count meant for the same position id in a different data set.
            if (erwarteteProduktId is int produktIdErwartet && position.ProduktId != produktIdErwartet)
                throw new InventurBerechtigungException(
                    $"Die Position #{positionId} gehört zu Artikel #{position.ProduktId}, die Zählung zu " +
                    $"Artikel #{produktIdErwartet} — sie stammt vermutlich aus einem anderen Datenbestand (z. B. der Vorführung).");

            // LadeAsync rejects a header of another company. EnsureGleicheInventur then compares
            // the position's inventory id and company with the loaded header.
            var inventur = await LadeAsync(position.InventurId);
            EnsureGleicheInventur(inventur, position);
            // Counting must be an allowed step in the current status. Ziel is kept so the header
            // status can move with the counters later.
            var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.PostenZaehlen);
            if (!uebergang.Erlaubt) throw new InventurAblaufException(uebergang.Grund);
            // A position whose difference has already been booked is frozen and can no longer be
            // counted.
            if (position.BestandKorrigiert)
                throw new InventurAblaufException("Diese Position wurde bereits gebucht und kann nicht mehr gezählt werden.");

            // The stored serial list is kept as the version token for
            // TryUpdateInventurPositionAsync and to detect whether the list changed.
            var alteSeriennummern = position.SeriennummernJson;
            // Given serial numbers are merged with the stored ones using the caller's base,
            // removed and added lists. An active list then sets the quantity to its count, so
            // three serials give istMenge 3 whatever the caller sent.
            if (seriennummernJson != null)
            {
                position.SeriennummernJson = InventurSeriennummern.Abgleichen(alteSeriennummern, seriennummernBasisJson,
                    seriennummernJson, seriennummernEntferntJson, seriennummernHinzuJson);
                if (InventurSeriennummern.IstAktiv(position.SeriennummernJson))
                    istMenge = InventurSeriennummern.Anzahl(position.SeriennummernJson);
            }
            else if (InventurSeriennummern.IstAktiv(alteSeriennummern)
                     && istMenge != InventurSeriennummern.Anzahl(alteSeriennummern))
            {
                // A position counted by serial number rejects a plain quantity that differs from
                // the stored serial count. The same count still passes, so the position can be
                // confirmed again.
                throw new InventurAblaufException("Diese Position wird über Seriennummern gezählt. Bitte die einzelnen Nummern bearbeiten.");
            }

            // Checks the quantity against Soll together with the reason and comment. A refused
            // check throws with the rule's message before anything is written.
            var pruefung = InventurZaehlRegeln.PruefeZaehlung(position.SollMenge, istMenge, grund, kommentar, false);
            if (!pruefung.IstGueltig)
                throw new InventurAblaufException(pruefung.Fehler!);

            // Read before UebernehmeZaehlung changes the position, so the history can tell a first
            // count from a recount.
            bool warSchonGezaehlt = InventurZaehlRegeln.IstGezaehlt(position);
            var jetzt = _jetztUtc();
            // A name passed by the caller, for example from a mobile device, wins over the
            // provider's user name.
            var zaehler = string.IsNullOrWhiteSpace(gezaehltVonName) ? _benutzerName() : gezaehltVonName;
            // Writes quantity, reason, comment, user and time into the position in memory only.
            InventurZaehlRegeln.UebernehmeZaehlung(position, istMenge, grund, kommentar, _benutzerId(), zaehler, jetzt);

            if (seriennummernJson != null)
            {
                // When the merged serial list differs from the stored one, the time and the
                // counting user are set again here.
                if (alteSeriennummern != position.SeriennummernJson)
                {
                    position.GezaehltAm = jetzt;
                    position.GezaehltVon = _benutzerId();
                    position.GezaehltVonName = zaehler;
                }
                // The conditional update succeeds only if the stored serial list still equals
                // alteSeriennummern. A failure means someone else changed the serials since this
                // position was loaded.
                if (!await _repo.TryUpdateInventurPositionAsync(position, alteSeriennummern))
                {
                    // Gleichzeitige Änderung der Seriennummern: frisch laden und erneut abgleichen
                    if (versuch >= 4)
                        throw new InventurAblaufException("Die Position wird gerade gleichzeitig bearbeitet. Bitte erneut speichern.");
                    // The whole method runs again, so the position is reloaded and the merge uses
                    // the new stored serials. versuch 0 to 4 allows five attempts in total, and
                    // the fifth conflict throws.
                    return await ZaehleGeprueftePositionInternAsync(erwarteteInventurId, positionId, istMenge, grund,
                        kommentar, gezaehltVonName, seriennummernJson, seriennummernBasisJson,
                        seriennummernEntferntJson, seriennummernHinzuJson, erwarteteProduktId, versuch + 1);
                }
            }
            else await _repo.UpdateInventurPositionAsync(position);

            // Recomputes the header counters and moves the status to uebergang.Ziel. If the header
            // status changed meanwhile this throws, but the position write above is already
            // stored.
            await KopfzahlenNachfuehrenOderMeldenAsync(inventur, uebergang.Ziel);

            // For a blind count whose current status does not allow seeing Soll, the Soll values
            // are left out of the history text and old quantity.
            bool verbergen = SollInHistorieVerbergen(inventur);
            // The action depends on warSchonGezaehlt. The new quantity is the final istMenge,
            // which may come from the serial count.
            await ProtokolliereAsync(position.LagerortId, position.ProduktId,
                warSchonGezaehlt
                    ? LagerplatzHistorieAktion.InventurPositionNachgezaehlt
                    : LagerplatzHistorieAktion.InventurPositionGezaehlt,
                InventurHistorienNotiz.Bauen(inventur.Anzeige, position.SollMenge, istMenge, position.Abweichung,
                    grund, gezaehltVonName, verbergen),
                InventurHistorienNotiz.AlteMenge(position.SollMenge, verbergen), istMenge);
            // Returns the in-memory position as it was written, including any merged serial list.
            return position;
        }

        /// <summary>
        /// Nimmt einen Artikel in die Inventur auf. Ist die Position schon vorhanden, wird sie
        /// gezählt; sonst entsteht sie als unerwartet gefundene Position mit Sollmenge 0.
        /// </summary>
        public async Task<InventurPosition> ArtikelAufnehmenAsync(int inventurId, int produktId,
            int istMenge, InventurAbweichungsGrund? grund = null, string? kommentar = null,
            string? seriennummernJson = null, string? seriennummernBasisJson = null,
            string? seriennummernEntferntJson = null, string? seriennummernHinzuJson = null,
            string? gezaehltVonName = null)
        {
            // A negative quantity is rejected before anything is loaded. The path that reuses an
            // existing position also checks it through PruefeZaehlung.
            if (istMenge < 0)
                throw new InventurAblaufException("Die gezählte Menge darf nicht negativ sein.");

            var inventur = await LadeAsync(inventurId);
            // Whether articles may be added depends only on the status. There is no role check in
            // this method.
            if (!InventurStatusMaschine.DarfArtikelAufgenommenWerden(inventur.Status))
                throw new InventurAblaufException("In diesem Status können keine Artikel mehr aufgenommen werden.");

            // Vaterartikel niemals als eigene Inventurposition anlegen.
            if (await _repo.HatKindArtikelAsync(produktId))
                throw new InventurAblaufException(
                    LagerVaterArtikelGuard.BuchungGesperrtMeldung(null));

            // Searches the inventory's positions in memory for the product. The first match is
            // used.
            var vorhanden = await _repo.GetInventurPositionenAsync(inventurId);
            var position = (vorhanden ?? new()).FirstOrDefault(p => p.ProduktId == produktId);

            // An existing position is counted through the checked path with this inventory id as
            // expectation. The caller's reason is passed only for unexpected finds; planned
            // positions get null.
            if (position != null)
            {
                // Nur bei unerwartet gefundenen Positionen wird der übergebene Grund übernommen
                return await ZaehleGeprueftePositionAsync(inventurId, position.Id, istMenge,
                    position.Unerwartet ? grund : null, kommentar, gezaehltVonName,
                    seriennummernJson, seriennummernBasisJson, seriennummernEntferntJson, seriennummernHinzuJson);
            }

            // A found article without a given reason gets UnerwartetBestandAngetroffen.
            var fundGrund = grund ?? InventurAbweichungsGrund.UnerwartetBestandAngetroffen;
            var jetzt = _jetztUtc();
            // The new row is inserted uncounted with Soll 0 and flagged Unerwartet, so later
            // refreshes of Soll skip it.
            var neu = new InventurPosition
            {
                FirmaId = inventur.FirmaId,
                InventurId = inventurId,
                LagerortId = inventur.LagerortId,
                ProduktId = produktId,
                SollMenge = 0,
                Unerwartet = true,
                Gezaehlt = false,
                IstMenge = null
            };

            // With serial numbers the list is built from an empty base. Its count replaces
            // istMenge, and the result is checked against Soll 0 before the insert.
            if (seriennummernJson != null)
            {
                neu.SeriennummernJson = InventurSeriennummern.Abgleichen("", "",
                    seriennummernJson, seriennummernEntferntJson, seriennummernHinzuJson);
                if (InventurSeriennummern.IstAktiv(neu.SeriennummernJson))
                    istMenge = InventurSeriennummern.Anzahl(neu.SeriennummernJson);
                var gueltigerErgebnis = InventurZaehlRegeln.PruefeZaehlung(0, istMenge,
                    fundGrund, kommentar, nachzaehlung: false);
                if (!gueltigerErgebnis.IstGueltig)
                    throw new InventurAblaufException(gueltigerErgebnis.Fehler!);
            }

            // The insert returns the stored row, with its Id, which replaces the local object.
            neu = await _repo.InsertInventurPositionAsync(neu);

            // A reason is stored only for a nonzero quantity. For example, an unexpected find
            // counted as 0 matches Soll 0 and carries no reason.
            InventurZaehlRegeln.UebernehmeZaehlung(neu, istMenge,
                istMenge != 0 ? fundGrund : null,
                kommentar, _benutzerId(), gezaehltVonName ?? _benutzerName(), jetzt);
            // The count is stored in a second write after the insert, so an error here leaves an
            // uncounted unexpected position behind.
            await _repo.UpdateInventurPositionAsync(neu);

            // Unlike ZaehleGeprueftePositionInternAsync, a refused counting step does not throw
            // here. The header keeps its current status and only the counters are updated.
            var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.PostenZaehlen);
            await KopfzahlenNachfuehrenOderMeldenAsync(inventur, uebergang.Erlaubt ? uebergang.Ziel : inventur.Status);

            // The history records old quantity 0 and the counted quantity as the new one.
            await ProtokolliereAsync(inventur.LagerortId, produktId,
                LagerplatzHistorieAktion.InventurArtikelAufgenommen,
                $"Inventur {inventur.Anzeige}: unerwartet gefundener Artikel aufgenommen, Ist {istMenge}",
                0, istMenge);
            return neu;
        }

        /// <summary>
        /// Nachzählung für eine Position anfordern (Recht Nachzählung). Die Zählung selbst
        /// bleibt unverändert.
        /// </summary>
        public async Task<InventurPosition> NachzaehlungAnfordernAsync(int positionId, string? grund = null)
        {
            // Requesting a recount needs Teamleiter and the right Nachzaehlung.
            VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Nachzaehlung, "Nachzählung anfordern");
            var position = await _repo.GetInventurPositionAsync(positionId)
                ?? throw new InventurAblaufException("Inventurposition nicht gefunden.");
            var inventur = await LadeAsync(position.InventurId);
            EnsureGleicheInventur(inventur, position);
            // Only end states block the request. No state-machine step is checked, so it is
            // possible in any running status.
            if (InventurStatusMaschine.IstEndzustand(inventur.Status))
                throw new InventurAblaufException("Für eine abgeschlossene oder stornierte Inventur kann keine Nachzählung angefordert werden.");
            // A new request always resets the done flag, even if an earlier recount was completed.
            position.NachzaehlungErforderlich = true;
            position.NachzaehlungErledigt = false;
            // The reason is trimmed and appended after " | ". For example, comment "A" and reason
            // " B " give "A | B". An empty comment becomes just "B".
            if (!string.IsNullOrWhiteSpace(grund))
                position.Kommentar = string.IsNullOrWhiteSpace(position.Kommentar) ? grund.Trim() : position.Kommentar + " | " + grund.Trim();
            // Only the flags and the comment change; the quantity and count data stay as they
            // were.
            await _repo.UpdateInventurPositionAsync(position);
            await ProtokolliereAsync(position.LagerortId, position.ProduktId,
                LagerplatzHistorieAktion.InventurNachzaehlungAngefordert,
                $"Inventur {inventur.Anzeige}: Nachzählung angefordert" + (string.IsNullOrWhiteSpace(grund) ? "" : " – " + grund));
            return position;
        }

        /// <summary>Anforderung OHNE neue Zählung zurücknehmen (Recht Nachzählung).</summary>
        public async Task<InventurPosition> NachzaehlungZuruecknehmenAsync(int positionId)
        {
            // Withdrawing a request needs the same role and right as requesting it.
            VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Nachzaehlung, "Nachzählung zurücknehmen");
            var position = await _repo.GetInventurPositionAsync(positionId)
                ?? throw new InventurAblaufException("Inventurposition nicht gefunden.");
            var inventur = await LadeAsync(position.InventurId);
            EnsureGleicheInventur(inventur, position);
            if (InventurStatusMaschine.IstEndzustand(inventur.Status))
                throw new InventurAblaufException("Für eine abgeschlossene oder stornierte Inventur kann nichts mehr geändert werden.");
            // Without an open request nothing is written and no history entry is made.
            if (!position.NachzaehlungErforderlich) return position;
            position.NachzaehlungErforderlich = false;
            position.NachzaehlungErledigt = false;
            await _repo.UpdateInventurPositionAsync(position);
            // The history uses the same action as the request; only the text tells them apart.
            await ProtokolliereAsync(position.LagerortId, position.ProduktId,
                LagerplatzHistorieAktion.InventurNachzaehlungAngefordert,
                $"Inventur {inventur.Anzeige}: Anforderung zur Nachzählung zurückgenommen");
            return position;
        }

        /// <summary>
        /// Nimmt eine Zählung zurück – die Position ist danach wieder ungezählt. Mit
        /// <paramref name="erwarteteSeriennummernJson"/>: wurden die Seriennummern
        /// zwischenzeitlich geändert, bleibt die Position unangetastet.
        /// </summary>
        public async Task<InventurPosition> ZaehlungVerwerfenAsync(int positionId,
            string? erwarteteSeriennummernJson = null)
        {
            // Discarding a count has no role check of its own. It is gated only by the counting
            // step of the state machine.
            var position = await _repo.GetInventurPositionAsync(positionId)
                ?? throw new InventurAblaufException("Inventurposition nicht gefunden.");
            var inventur = await LadeAsync(position.InventurId);
            EnsureGleicheInventur(inventur, position);
            // Discarding is allowed in the same statuses as counting.
            var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.PostenZaehlen);
            if (!uebergang.Erlaubt) throw new InventurAblaufException(uebergang.Grund);
            if (position.BestandKorrigiert)
                throw new InventurAblaufException("Eine bereits gebuchte Position kann nicht zurückgesetzt werden.");
            // An uncounted position is returned unchanged, without a write or history entry.
            if (!InventurZaehlRegeln.IstGezaehlt(position)) return position;

            // Prüfsumme VOR dem Zurücksetzen festhalten – die Position ist danach leer
            var erwartet = position.SeriennummernJson;
            // The caller's expected serial list is compared exactly, with a stored null treated as
            // an empty string. A mismatch stops the reset before any change.
            if (erwarteteSeriennummernJson != null
                && !string.Equals(erwarteteSeriennummernJson, erwartet ?? "", StringComparison.Ordinal))
                throw new InventurAblaufException("Die Seriennummern wurden zwischenzeitlich geändert. Bitte die Position neu laden.");

            // Resets the count fields in memory. The serial list is cleared separately below.
            InventurZaehlRegeln.VerwerfeZaehlung(position);
            // The serial list captured before the reset is the version token. A conditional update
            // is needed only when that list was active.
            if (InventurSeriennummern.IstAktiv(erwartet))
            {
                position.SeriennummernJson = "";
                if (!await _repo.TryUpdateInventurPositionAsync(position, erwartet))
                    throw new InventurAblaufException("Die Seriennummern wurden zwischenzeitlich geändert. Bitte die Position neu laden.");
            }
            else await _repo.UpdateInventurPositionAsync(position);

            // The current status is passed, so the header status stays the same and only the
            // counters follow.
            await KopfzahlenNachfuehrenOderMeldenAsync(inventur, inventur.Status);
            // The history uses the counted action, with text saying the count was discarded.
            await ProtokolliereAsync(position.LagerortId, position.ProduktId,
                LagerplatzHistorieAktion.InventurPositionGezaehlt,
                $"Inventur {inventur.Anzeige}: Zählung verworfen");
            return position;
        }

        /// <summary>
        /// Nimmt eine mobil erfasste Zählung zurück. Eine Zählung, die jünger ist als die
        /// Rücknahme, bleibt bestehen. Fehlt die Position, liefert die Methode null.
        /// </summary>
        public async Task<InventurPosition?> MobileZaehlungZuruecknehmenAsync(int erwarteteInventurId, int positionId,
            int produktId, DateTime zurueckgenommenUtc)
        {
            // With a positive id the position is loaded directly. Otherwise the first position of
            // the expected inventory for the product is used.
            var position = positionId > 0
                ? await _repo.GetInventurPositionAsync(positionId)
                : (await _repo.GetInventurPositionenAsync(erwarteteInventurId) ?? new())
                    .FirstOrDefault(p => p.ProduktId == produktId);
            // A missing position returns null instead of throwing, so a withdrawal for data that
            // no longer exists is ignored.
            if (position == null) return null;
            // Inventory and product are checked on both lookup paths. A direct id load can return
            // a position of another inventory.
            if (position.InventurId != erwarteteInventurId || position.ProduktId != produktId)
                throw new InventurBerechtigungException(
                    $"Die Position #{position.Id} gehört nicht zur erwarteten Inventur #{erwarteteInventurId} " +
                    $"und zum Artikel #{produktId}.");
            // An uncounted position needs no withdrawal and is returned as is.
            if (!InventurZaehlRegeln.IstGezaehlt(position)) return position;
            // Both times are compared as UTC. A count stamped five minutes after the withdrawal
            // time stays. A count without a timestamp is discarded.
            if (position.GezaehltAm is DateTime gezaehltAm && AlsUtc(gezaehltAm) > AlsUtc(zurueckgenommenUtc))
                return position;
            // Discards through the regular path, which checks status and booking again. No
            // expected serial list is passed.
            return await ZaehlungVerwerfenAsync(position.Id);
        }

        /// <summary>
        /// Unspecified values are taken as UTC without shifting, Local values are converted, and
        /// UTC values pass through.
        /// </summary>
        private static DateTime AlsUtc(DateTime wert) => wert.Kind switch
        {
            DateTimeKind.Unspecified => DateTime.SpecifyKind(wert, DateTimeKind.Utc),
            DateTimeKind.Local => wert.ToUniversalTime(),
            _ => wert,
        };

        /// <summary>
        /// Soll neu einlesen: Buchbestand des Artikels am Lagerplatz erneut ablesen. Bei einer
        /// bereits gezählten Position wird ihr Zähleintrag verworfen, weil Soll und Ist dann
        /// nicht mehr zueinander passen; der Vorgang steht als Hinweis in der Historie.
        /// </summary>
        public async Task<InventurSollNeuEinlesenErgebnis> SollNeuEinlesenAsync(int positionId)
        {
            // Rereading Soll needs Teamleiter and the right Nachzaehlung.
            VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Nachzaehlung,
                "Soll neu einlesen");
            var position = await _repo.GetInventurPositionAsync(positionId)
                ?? throw new InventurAblaufException("Inventurposition nicht gefunden.");
            var inventur = await LadeAsync(position.InventurId);
            EnsureGleicheInventur(inventur, position);
            var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.PostenZaehlen);
            if (!uebergang.Erlaubt) throw new InventurAblaufException(uebergang.Grund);
            if (position.BestandKorrigiert)
                throw new InventurAblaufException("Diese Position wurde bereits gebucht; ihr Soll kann nicht mehr neu eingelesen werden.");

            // A missing stock row counts as stock 0.
            var bestand = await _repo.TryGetLagerbestandAsync(inventur.FirmaId, position.ProduktId, position.LagerortId);
            int aktuell = bestand?.BestandMenge ?? 0;
            // When the stock equals Soll, nothing is written and the result reports no change.
            if (aktuell == position.SollMenge) return new InventurSollNeuEinlesenErgebnis(position, false);

            // The old Soll, the counted flag and the serial list are taken before the position
            // changes. They feed the history and the conditional update.
            int alterSoll = position.SollMenge;
            bool warGezaehlt = InventurZaehlRegeln.IstGezaehlt(position);
            var erwarteteSeriennummern = position.SeriennummernJson;
            position.SollMenge = aktuell;
            // A count made against the old Soll is discarded, because Soll and Ist would no longer
            // match.
            if (warGezaehlt) InventurZaehlRegeln.VerwerfeZaehlung(position);
            // The note is appended after " | " when a comment exists, so earlier comments stay.
            position.Kommentar = string.IsNullOrWhiteSpace(position.Kommentar)
                ? "Soll neu eingelesen (Buchbestand hatte sich verändert) – bitte neu zählen"
                : position.Kommentar + " | Soll neu eingelesen (Buchbestand hatte sich verändert) – bitte neu zählen";
            // A conditional update is needed only when a serial-counted position is reset. Its
            // serial list is cleared and the stored list must still match.
            if (warGezaehlt && InventurSeriennummern.IstAktiv(erwarteteSeriennummern))
            {
                position.SeriennummernJson = "";
                if (!await _repo.TryUpdateInventurPositionAsync(position, erwarteteSeriennummern))
                    throw new InventurAblaufException("Die Seriennummern wurden zwischenzeitlich geändert. Bitte die Position neu laden.");
            }
            else await _repo.UpdateInventurPositionAsync(position);

            // The status stays the same; only the counters follow the reset.
            await KopfzahlenNachfuehrenOderMeldenAsync(inventur, inventur.Status);

            // For a hidden Soll, the old and new values are left out of the text, and the amounts
            // are stored as null.
            bool verbergen = SollInHistorieVerbergen(inventur);
            await ProtokolliereAsync(position.LagerortId, position.ProduktId,
                LagerplatzHistorieAktion.InventurNachzaehlungAngefordert,
                $"Inventur {inventur.Anzeige}: Soll neu eingelesen" +
                (verbergen ? "" : $" ({alterSoll} → {aktuell})") +
                $", der Buchbestand hatte sich seit dem Start verändert" +
                (warGezaehlt ? " – Zählung zurückgesetzt, bitte neu zählen" : ""),
                alteMenge: verbergen ? null : alterSoll,
                neueMenge: verbergen ? null : aktuell);
            return new InventurSollNeuEinlesenErgebnis(position, true);
        }

        /// <summary>
        /// Sammelbestätigung: alle noch OFFENEN Positionen als „Bestand stimmt" übernehmen.
        /// Die Aktion setzt ausdrücklich voraus, dass die Positionen körperlich geprüft wurden.
        /// </summary>
        public async Task<int> OffeneAlsGeprueftBestaetigenAsync(int inventurId, bool koerperlichGeprueftBestaetigt)
        {
            // The explicit physical-check confirmation is required before the role is checked or
            // anything is loaded.
            if (!koerperlichGeprueftBestaetigt)
                throw new InventurAblaufException("Positionen können nur als „Bestand stimmt\" übernommen werden, wenn ausdrücklich bestätigt wird, dass sie körperlich geprüft wurden.");
            VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Nachzaehlung, "Bestände sammelbestätigen");
            var inventur = await LadeAsync(inventurId);
            var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.PostenZaehlen);
            if (!uebergang.Erlaubt) throw new InventurAblaufException(uebergang.Grund);

            // Only positions not yet counted are taken. Positions already counted keep their
            // values.
            var offene = (await _repo.GetInventurPositionenAsync(inventurId) ?? new())
                .Where(p => !InventurZaehlRegeln.IstGezaehlt(p)).ToList();
            var jetzt = _jetztUtc();
            foreach (var p in offene)
            {
                // Each open position gets Ist equal to Soll, with no reason and a fixed comment,
                // so none of them shows a difference.
                InventurZaehlRegeln.UebernehmeZaehlung(p, p.SollMenge, null,
                    "Körperlich geprüft, Bestand stimmt",
                    _benutzerId(), _benutzerName(), jetzt);
                // One update per position; there is no shared transaction in this method.
                await _repo.UpdateInventurPositionAsync(p);
            }
            // The header counters are updated, and the status moves to the counting step's target,
            // even when no position was open.
            await KopfzahlenNachfuehrenOderMeldenAsync(inventur, uebergang.Ziel);
            await ProtokolliereAsync(inventur.LagerortId, null,
                LagerplatzHistorieAktion.InventurPositionenBestaetigt,
                $"Inventur {inventur.Anzeige}: {offene.Count} Position(en) nach körperlicher Prüfung " +
                $"als „Bestand stimmt\" bestätigt");
            // Returns the number of confirmed positions. With none open it returns 0, but the
            // header update and history still happen.
            return offene.Count;
        }

        /// <summary>
        /// „Zur Prüfung freigeben": Hindernisse ermittelt der Abschlussplaner; eine Inventur
        /// ohne Positionen wird nur bei leerem Lagerplatz freigegeben.
        /// </summary>
        public async Task<LagerplatzInventur> ZurPruefungFreigebenAsync(int inventurId)
        {
            // Handing in for review has no role or state-machine check here.
            // InventurAbschlussPlaner decides what blocks it.
            var inventur = await LadeAsync(inventurId);
            var positionen = await _repo.GetInventurPositionenAsync(inventurId) ?? new();
            // True only when there are no positions and the place holds no positive stock except
            // parent articles.
            var platzLeer = await PlatzLeerOhnePositionenAsync(inventur, positionen);
            var hindernisse = InventurAbschlussPlaner.HindernisseFuerPruefungsfreigabe(inventur, positionen, platzLeer);
            // The exception carries the list of obstacles, so the client can show each reason.
            if (hindernisse.Count > 0) throw new InventurAblaufException("Die Inventur kann noch nicht zur Prüfung gegeben werden.", hindernisse);
            // The status is set directly rather than through InventurStatusMaschine.Pruefe.
            inventur.Status = InventurStatus.ZurPruefung;
            inventur.ZurPruefungAm = _jetztUtc();
            await _repo.UpdateInventurAsync(inventur);
            // The history text uses the header counters as loaded, or, for an empty place, a note
            // that emptiness was confirmed.
            await ProtokolliereAsync(inventur.LagerortId, null,
                LagerplatzHistorieAktion.InventurZurPruefung,
                platzLeer
                    ? $"Inventur {inventur.Anzeige} zur Prüfung freigegeben – Lagerplatz leer bestätigt (keine Positionen)"
                    : $"Inventur {inventur.Anzeige} zur Prüfung freigegeben " +
                      $"({inventur.PositionenGezaehlt}/{inventur.PositionenGesamt} gezählt, {inventur.PositionenMitAbweichung} Abweichungen)");
            return inventur;
        }

        /// <summary>
        /// Gibt eine eingereichte Inventur mit Pflichtbegründung in die Nachbearbeitung
        /// zurück.
        /// </summary>
        public async Task<LagerplatzInventur> ZurueckweisenAsync(int inventurId, string kommentar)
        {
            VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Nachzaehlung, "Inventur zurückgeben");
            // The reason is checked before the header is loaded, so a missing reason fails without
            // reading data.
            if (string.IsNullOrWhiteSpace(kommentar))
                throw new InventurAblaufException("Bitte begründen, warum die Inventur zurückgegeben wird.");

            var inventur = await LadeAsync(inventurId);
            var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.Zurueckweisen);
            if (!uebergang.Erlaubt) throw new InventurAblaufException(uebergang.Grund);

            inventur.Status = uebergang.Ziel;
            // The review timestamp is cleared, so a later hand-in sets it again.
            inventur.ZurPruefungAm = null;
            await _repo.UpdateInventurAsync(inventur);
            await ProtokolliereAsync(inventur.LagerortId, null,
                LagerplatzHistorieAktion.InventurZurueckgewiesen,
                $"Inventur {inventur.Anzeige} zur Nachbearbeitung zurückgegeben: {kommentar.Trim()}");
            return inventur;
        }

        /// <summary>
        /// Vorschau des Abschlussplans: reine Auswertung der aktuellen Positionen – bucht
        /// nichts, schreibt nichts.
        /// </summary>
        public async Task<InventurAbschlussPlan> AbschlussVorschauAsync(int inventurId)
        {
            // Only reads. AbschliessenAsync relies on this, because it calls this method to build
            // its plan.
            var inventur = await LadeAsync(inventurId);
            var warenvorschub0 = await _repo.GetInventurPositionenAsync(inventurId);
            var positionen = warenvorschub0 ?? new();
            // Vaterartikel-Vorprüfung: nur für gezählte Positionen mit Differenz, eine Anfrage
            // je beteiligtem Produkt.
            var vaterartikel = new Dictionary<int, bool>();
            // The parent-article check is limited to counted positions with a difference. Each
            // product is queried once, even when several positions share it.
            foreach (int produktId in positionen.Where(p => p != null && InventurZaehlRegeln.IstGezaehlt(p)
                    && InventurZaehlRegeln.Differenz(p) != 0)
                .Select(p => p!.ProduktId).Distinct())
                vaterartikel[produktId] = await _repo.HatKindArtikelAsync(produktId);
            // Checks for an empty place only when there are no positions; otherwise it costs no
            // query.
            var platzLeer = await PlatzLeerOhnePositionenAsync(inventur, positionen);
            IReadOnlyDictionary<int, int>? ersatzbestaende = null;
            // Stock is loaded only if some counted, unbooked position has no difference. Otherwise
            // no replacement stock is passed to the planner.
            if (positionen.Any(p => p != null && !p.BestandKorrigiert
                && InventurZaehlRegeln.IstGezaehlt(p) && InventurZaehlRegeln.Differenz(p) == 0))
            {
                var bestaende = await _repo.GetLagerbestaendeByLagerortAsync(
                    inventur.FirmaId, inventur.LagerortId) ?? new List<Lagerbestand>();
                // Quantities are summed per product, as in SollSnapshotAuffrischenAsync.
                ersatzbestaende = bestaende.Where(b => b != null)
                    .GroupBy(b => b!.ProduktId)
                    .ToDictionary(g => g.Key, g => g.Sum(b => b!.BestandMenge));
            }
            // The lookup throws when the planner asks about a product that was not pre-checked.
            // This keeps the pre-check filter above in line with the planner's needs.
            return InventurAbschlussPlaner.Erstelle(inventur, positionen,
                id => vaterartikel.TryGetValue(id, out bool h) ? h : throw new InvalidOperationException($"Der Abschlussplan fragt nach Produkt #{id}, das nicht auf Vaterartikel geprüft wurde."),
                platzLeer, ersatzbestaende);
        }

        /// <summary>Lagerplatz ohne Positionen gilt als leer, wenn er nur Vaterartikel oder keinen Bestand hält.</summary>
        private async Task<bool> PlatzLeerOhnePositionenAsync(LagerplatzInventur inventur,
            IReadOnlyCollection<InventurPosition> positionen)
        {
            // Any position at all means the place does not count as empty, and no stock is loaded.
            if (positionen.Count > 0) return false;
            var bestaende = await _repo.GetLagerbestaendeByLagerortAsync(
                inventur.FirmaId, inventur.LagerortId) ?? new List<Lagerbestand>();
            // Rows with zero or negative stock are ignored. The first positive row whose product
            // has no child articles ends the check with false. A place holding only a parent
            // article with stock 5 counts as empty.
            foreach (var b in bestaende.Where(b => b != null && b.BestandMenge > 0))
                if (!await _repo.HatKindArtikelAsync(b!.ProduktId)) return false;
            return true;
        }

        // --- Abschluss ---

        /// <summary>
        /// Abschluss: Abschlussplan prüfen, Einkaufspreise der Korrekturen mitgeben und die
        /// Differenzen über <see cref="ILagerRepository.BucheInventurdifferenzenAsync"/>
        /// buchen. Ein Fehlschlag wird am Inventurkopf festgehalten.
        /// </summary>
        public async Task<InventurAbschlussErgebnis> AbschliessenAsync(int inventurId)
        {
            // Closing is the only step that needs Administrator together with the right
            // InventurAbschliessen.
            VerlangeRolle(LagerRolle.Administrator, InventurRecht.InventurAbschliessen, "Inventur abschließen");
            // Clears errors collected by earlier calls on this instance, so the result only
            // carries those from this closure.
            _begleitfehler.Clear();
            // This header object is the one updated and returned. AbschlussVorschauAsync loads its
            // own copy for the plan.
            var inventur = await LadeAsync(inventurId);

            var plan = await AbschlussVorschauAsync(inventurId);
            // A plan that cannot close returns a failed result with the obstacles joined by
            // spaces. Nothing is written.
            if (!plan.IstAbschlussfaehig)
                return new InventurAbschlussErgebnis(false, string.Join(" ", plan.Hindernisse),
                    inventur, plan, Array.Empty<InventurGebuchteZeile>(),
                    _begleitfehler.ToList());

            var jetzt = _jetztUtc();

            var korrekturen = plan.Korrekturen;
            // Einkaufspreis je Korrektur vor dem Buchen mitgeben; nicht bewertbare Preise
            // bleiben leer.
            if (_preisLader != null && korrekturen.Count > 0)
            {
                // A failure while loading prices does not stop the posting. The corrections keep
                // their plan values, and the message goes to the side errors.
                try
                {
                    // Each product's price is requested once, even when several corrections share
                    // it.
                    var preise = await _preisLader(korrekturen.Select(k => k.ProduktId).Distinct().ToList())
                        ?? new Dictionary<int, ProduktPreisNetto>();
                    // Every correction gets a price or null. A product that is missing or not
                    // priceable is posted without a purchase price.
                    korrekturen = korrekturen.Select(k => k with
                    {
                        EkNetto = preise.TryGetValue(k.ProduktId, out var preis) && InventurBewertung.IstBewertbar(preis)
                            ? preis.EkNetto
                            : null
                    }).ToList();
                }
                catch (Exception e)
                {
                    _begleitfehler.Add("Einkaufspreise konnten nicht geladen werden – Bewertung nicht festgeschrieben: " + e.Message);
                }
            }

            InventurBuchungsErgebnis ergebnis;
            // When the plan has nothing to post, a successful result with no rows replaces the
            // repository call.
            if (plan.NichtsZuBuchen)
            {
                ergebnis = InventurBuchungsErgebnis.Ok(Array.Empty<InventurGebuchteZeile>(), true, false);
            }
            else
            {
                // Posts all corrections with one timestamp and the current user. The repository
                // reports which rows were posted and whether it failed.
                ergebnis = await _repo.BucheInventurdifferenzenAsync(new InventurBuchungsAuftrag(
                    inventur.FirmaId, inventur.Id, inventur.Anzeige, inventur.LagerortId,
                    korrekturen, _benutzerId(), _benutzerName(), jetzt));
            }
            // On failure the header status stays unchanged; only the error text and the attempt
            // time are stored.
            if (!ergebnis.Erfolgreich)
            {
                // A failed result without text gets a generic message, so the caller always
                // receives a reason.
                string fehlertext = ergebnis.Fehler ?? "Unbekannter Fehler beim Buchen.";
                // Fehlerzustand speichern, ohne dass ein Scheitern des Speicherns die
                // Fehlermeldung des Buchens verdeckt.
                try
                {
                    // The error fields are set in memory inside the try, so a failed save leaves
                    // them only on the returned header.
                    inventur.AbschlussFehler = fehlertext;
                    inventur.AbschlussVersuchtAm = jetzt;
                    await _repo.UpdateInventurAsync(inventur);
                    // The history states how many of the planned corrections were posted, and adds
                    // a rollback note when the repository reports an atomic posting.
                    await ProtokolliereAsync(inventur.LagerortId, null,
                        LagerplatzHistorieAktion.InventurAbgebrochen,
                        $"Inventur {inventur.Anzeige}: Abschluss fehlgeschlagen – {fehlertext} " +
                        $"({ergebnis.Gebucht.Count} von {plan.Korrekturen.Count} Positionen gebucht" +
                        (ergebnis.WarAtomar ? ", vollständig zurückgerollt)" : ")"));
                }
                catch (Exception dateiEx)
                {
                    // A failure to save the error state is traced and added to the side errors.
                    // The returned message stays the posting error.
                    Trace.WriteLine($"[Inventur] Fehlerzustand der Inventur {inventur.Id} konnte nicht " +
                                    $"gespeichert werden: {dateiEx.Message}");
                    _begleitfehler.Add("Der Fehlerzustand konnte nicht am Inventurkopf gespeichert werden: " + dateiEx.Message);
                }
                return new InventurAbschlussErgebnis(false, fehlertext, inventur, plan,
                    ergebnis.Gebucht, _begleitfehler.ToList());
            }
            // The posting succeeded but the valuation was not stored. This is reported as a side
            // error only.
            if (ergebnis.BewertungNichtGespeichert)
                _begleitfehler.Add("Bewertung nicht festgeschrieben: Migration 247 fehlt oder die Spalte ek_netto_gebucht ist nicht schreibbar – Wertzahlen werden live gerechnet.");

            // One history entry per posted row, with before and after stock and the ids in the
            // extra info. A positive delta gets a plus sign, so 5 to 7 shows "(+2)" and 7 to 5
            // shows "(-2)".
            foreach (var g in ergebnis.Gebucht)
                await ProtokolliereAsync(g.LagerortId, g.ProduktId,
                    LagerplatzHistorieAktion.InventurDifferenzGebucht,
                    $"Inventur {inventur.Anzeige}: Bestand {g.BestandVorher} → {g.BestandNachher} " +
                    $"({(g.Delta > 0 ? "+" : "")}{g.Delta})",
                    g.BestandVorher, g.BestandNachher,
                    $"inventur_id={inventur.Id};position_id={g.PositionId};bewegung_id={g.BewegungId}");

            // The closure fields are set only after a successful posting.
            inventur.Status = InventurStatus.Abgeschlossen;
            inventur.AbgeschlossenAm = jetzt;
            inventur.AbgeschlossenVon = _benutzerId();
            inventur.AbgeschlossenVonName = _benutzerName();
            // Prüfung nur nachtragen, wenn noch keine vorliegt (niemals überschreiben).
            if (inventur.GeprueftVon == null)
                inventur.GeprueftVon = _benutzerId();
            // Review fields already filled stay as they are. Only missing values get the closing
            // user and time.
            if (string.IsNullOrWhiteSpace(inventur.GeprueftVonName))
                inventur.GeprueftVonName = _benutzerName();
            if (inventur.GeprueftAm == null)
                inventur.GeprueftAm = jetzt;
            // Clears any error text left from an earlier failed attempt.
            inventur.AbschlussFehler = "";
            // The header is saved before the schedule update, so a schedule error cannot undo the
            // closure.
            await _repo.UpdateInventurAsync(inventur);

            // Zähltermin am Lagerplatz fortschreiben; Fehler landen bei den Begleitfehlern.
            await ZyklusFortschreibenAsync(inventur, jetzt);

            // The summary comes from the plan computed before the posting.
            var stat = plan.Zusammenfassung;
            await ProtokolliereAsync(inventur.LagerortId, null,
                LagerplatzHistorieAktion.InventurAbgeschlossen,
                $"Inventur {inventur.Anzeige} abgeschlossen: {stat.Gezaehlt}/{stat.PositionenGesamt} gezählt, " +
                $"{stat.MitDifferenz} Abweichungen ({stat.Mehrbestaende} Mehr / {stat.Fehlbestaende} Fehl), " +
                $"{ergebnis.Gebucht.Count} Differenzbuchung(en)");
            // Success carries the posted rows and any side errors from pricing, valuation,
            // schedule or history.
            return new InventurAbschlussErgebnis(true, null, inventur, plan, ergebnis.Gebucht, _begleitfehler.ToList());
        }

        /// <summary>
        /// Stornieren: Bestände werden nie rückgängig gemacht – eine Inventur mit bereits
        /// gebuchten Differenzen kann nicht storniert werden.
        /// </summary>
        public async Task<LagerplatzInventur> StornierenAsync(int inventurId, string? grund = null)
        {
            // Cancelling needs Administrator together with the right InventurStornieren.
            VerlangeRolle(LagerRolle.Administrator, InventurRecht.InventurStornieren, "Inventur stornieren");
            var inventur = await LadeAsync(inventurId);
            var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.Stornieren);
            if (!uebergang.Erlaubt) throw new InventurAblaufException(uebergang.Grund);

            var positionen = await _repo.GetInventurPositionenAsync(inventurId);
            // Any position whose difference was already booked blocks the cancel. Booked stock is
            // never reversed here.
            int gebuchte = (positionen ?? new()).Count(p => p.BestandKorrigiert);
            if (gebuchte > 0)
                throw new InventurAblaufException($"Diese Inventur hat bereits {gebuchte} Differenz(en) gebucht und kann nicht " +
                    "storniert werden. Bestandskorrekturen müssen als eigener Vorgang zurückgenommen werden.");

            // A cancelled count reuses the closure fields for its time and user.
            inventur.Status = InventurStatus.Storniert;
            inventur.AbgeschlossenAm = _jetztUtc();
            inventur.AbgeschlossenVon = _benutzerId();
            inventur.AbgeschlossenVonName = _benutzerName();
            await _repo.UpdateInventurAsync(inventur);

            // The history uses the action InventurGeloescht, with the optional reason appended.
            await ProtokolliereAsync(inventur.LagerortId, null,
                LagerplatzHistorieAktion.InventurGeloescht,
                $"Inventur {inventur.Anzeige} storniert – Bestände unverändert" +
                (string.IsNullOrWhiteSpace(grund) ? "" : " – " + grund));
            return inventur;
        }

        // --- Planung/Fälligkeit ---

        /// <summary>
        /// Fällige Lagerplätze der Firma. Reine Fachregel in
        /// <see cref="LagerplatzInventurPlan.Faellige"/>; hier nur Parametersammeln.
        /// </summary>
        /// <param name="heute">Bezugsdatum; null = jetzt (UTC).</param>
        public async Task<IReadOnlyList<InventurFaelligkeit>> FaelligeLagerplaetzeAsync(DateTime? heute = null)
        {
            // Due places are computed for the current company only.
            int firmaId = _firmaId();
            var orte = await _repo.GetLagerorteAsync(firmaId);
            var offene = await _repo.GetOffeneInventurenAsync() ?? new List<LagerplatzInventur>();
            // Places with a running count are collected as a set. Its Contains method is passed as
            // the predicate for excluding them.
            var laufend = offene.Where(i => !InventurStatusMaschine.IstEndzustand(i.Status))
                .Select(i => i.LagerortId).ToHashSet();
            // The place list is passed on as returned, even if null. Without a date, the service
            // clock is used.
            return LagerplatzInventurPlan.Faellige(orte, heute ?? _jetztUtc(), laufend.Contains);
        }

        /// <summary>
        /// Schreibt den Zähltermin am Lagerplatz nach Abschluss fort: nächster Termin =
        /// Datum + Intervall. Fehler werden protokolliert und als Begleitfehler gemeldet.
        /// </summary>
        private async Task ZyklusFortschreibenAsync(LagerplatzInventur inventur, DateTime jetzt)
        {
            // The whole update is wrapped, so a failure here never affects the completed closure;
            // it only adds a side error.
            try
            {
                var orte = await _repo.GetLagerorteAsync(inventur.FirmaId);
                LagerOrt? lagerort = orte?.FirstOrDefault(l => l.Id == inventur.LagerortId);
                // When the place is not found, the method ends without an error or a side error.
                if (lagerort == null) return;
                lagerort.LetzteInventur = jetzt;
                // The next date is computed from the closure time and the place's interval in
                // days.
                lagerort.NaechsteInventur = LagerplatzInventurPlan.NaechsterTermin(jetzt, lagerort.InventurIntervallTage);
                await _repo.UpdateLagerort(lagerort);
            }
            catch (Exception e)
            {
                Trace.WriteLine($"[Inventur] Zähltermin des Lagerplatzes {inventur.LagerortId} " +
                                $"konnte nicht fortgeschrieben werden: {e.Message}");
                _begleitfehler.Add($"Zähltermin des Lagerplatzes {inventur.LagerortId}: {e.Message}");
            }
        }

        /// <summary>
        /// Vorbereitungsprüfung über die Bestände des Lagerplatzes. Stammdaten werden nach
        /// Möglichkeit ergänzt; fehlen sie, läuft die Prüfung ohne sie.
        /// </summary>
        public async Task<InventurVorbereitungErgebnis> VorbereitungPruefenAsync(int lagerortId)
        {
            // Rows with negative stock are left out, while zero stock stays in the check.
            var bestaende = await _repo.GetLagerbestaendeByLagerortAsync(_firmaId(), lagerortId)
                ?? new List<Lagerbestand>();
            var zeilenRoh = bestaende.Where(b => b != null && b.BestandMenge >= 0).ToList();
            var vaterartikel = new Dictionary<int, bool>();
            // One parent-article query per distinct product.
            foreach (int produktId in zeilenRoh.Select(b => b.ProduktId).Distinct())
                vaterartikel[produktId] = await _repo.HatKindArtikelAsync(produktId);

            var produkte = new Dictionary<int, Produkt>();
            bool stammdaten = false;
            if (_produktLader != null)
            {
                try
                {
                    foreach (var p in await _produktLader() ?? Array.Empty<Produkt>())
                    {
                        // Null products and products without an id are skipped. The first product
                        // per id wins.
                        if (p?.ProduktID is int id && !produkte.ContainsKey(id)) produkte[id] = p;
                    }
                    // Set only after the loader completes, so a failure reports the check as
                    // running without master data.
                    stammdaten = true;
                }
                catch (Exception e)
                {
                    // A loader failure is only traced. It is not added to the side errors, because
                    // this method does not return them.
                    Trace.WriteLine("[Inventur] Vorbereitung ohne Stammdaten: " + e.Message);
                }
            }

            // The lines are built lazily when InventurVorbereitung.Pruefe enumerates them, after
            // both dictionaries are filled. Missing master data gives null fields and a
            // non-service item.
            var zeilen = zeilenRoh.Select(b =>
            {
                produkte.TryGetValue(b.ProduktId, out var produkt);
                return new InventurVorbereitungZeile(
                    b.ProduktId, produkt?.ArtikelNr, produkt?.Bezeichnung, produkt?.EAN,
                    produkt?.Barcode,
                    produkt?.Einheit, produkt?.IstDienstleistung ?? false,
                    vaterartikel.TryGetValue(b.ProduktId, out var h) && h,
                    b.ReserviertMenge,
                    b.BestelltMenge ?? 0);
            });
            return InventurVorbereitung.Pruefe(zeilen, stammdaten);
        }

        /// <summary>
        /// Sperrprüfung vor einem operativen Vorgang. Die Regel liegt in
        /// <see cref="InventurSperre.Pruefe"/>; hier nur die Offene-Inventuren-Abfrage.
        /// </summary>
        public async Task<InventurSperrErgebnis> PruefeSperreAsync(int lagerortId, LagerVorgang vorgang)
        {
            // Only the query happens here; a null result is passed to the rule unchanged.
            var inventuren = await _repo.GetOffeneInventurenAsync();
            return InventurSperre.Pruefe(lagerortId, vorgang, inventuren);
        }

        /// <summary>Bequemer Guard: wirft, wenn der Lagerplatz für den Vorgang gesperrt ist.</summary>
        /// <param name="lagerortId">Lagerplatz des Vorgangs.</param>
        /// <param name="vorgang">Art des beabsichtigten Vorgangs.</param>
        public async Task EnsureNichtGesperrtAsync(int lagerortId, LagerVorgang vorgang)
        {
            var ergebnis = await PruefeSperreAsync(lagerortId, vorgang);
            // A blocked result throws with the rule's message; an allowed one returns without
            // effect.
            if (ergebnis.IstGesperrt)
                throw new InventurAblaufException(ergebnis.Meldung!);
        }

        // --- interne Helfer ---

        /// <summary>Lädt den Inventurkopf; eine Inventur einer anderen Firma wird abgewiesen.</summary>
        private async Task<LagerplatzInventur> LadeAsync(int inventurId)
        {
            // Every operation that takes an inventory id loads it through here.
            var inventur = await _repo.GetInventurAsync(inventurId)
                ?? throw new InventurAblaufException("Inventur nicht gefunden.");
            // The company check uses the provider's current value, so an id from another company
            // is refused even when it exists.
            if (inventur.FirmaId != _firmaId())
                throw new InventurBerechtigungException("Diese Inventur gehört zu einer anderen Firma.");
            return inventur;
        }

        /// <summary>
        /// The third argument of DarfSollSehen is always false here. Whether Soll is hidden depends
        /// on the blind-count flag and the status.
        /// </summary>
        private static bool SollInHistorieVerbergen(LagerplatzInventur inventur)
            => !InventurSollSicht.DarfSollSehen(inventur.Blindzaehlung, inventur.Status, false);

        private static void EnsureGleicheInventur(LagerplatzInventur inventur, InventurPosition position)
        {
            // The position must belong to this header and to the same company.
            if (position.InventurId != inventur.Id || position.FirmaId != inventur.FirmaId)
                throw new InventurBerechtigungException("Die Position gehört nicht zu dieser Inventur.");
        }

        /// <summary>
        /// Führt die Kopfzähler nach; hat die Inventur inzwischen den Zustand gewechselt,
        /// wird das gemeldet.
        /// </summary>
        private async Task KopfzahlenNachfuehrenOderMeldenAsync(LagerplatzInventur inventur, InventurStatus neuerStatus)
        {
            // When the guarded write succeeds there is nothing to report.
            if (await KopfzahlenNachfuehrenAsync(inventur, neuerStatus)) return;
            // The header is reloaded to name its current status in the message. A missing header
            // is reported as deleted.
            var aktuell = await _repo.GetInventurAsync(inventur.Id);
            string zustand = aktuell == null ? "gelöscht" : InventurTexte.StatusLabel(aktuell.Status);
            // Thrown after the position write, so the count stays stored even though the caller
            // sees an error.
            throw new InventurAblaufException($"Die Inventur {inventur.Anzeige} hat den Zustand gewechselt ({zustand}), " +
                "während gezählt wurde. Die Zählung ist gespeichert, wirkt sich aber nicht mehr auf diesen Vorgang aus. Bitte die Inventur neu laden.");
        }

        /// <summary>
        /// Kopfzähler entstehen allein aus den Positionen und werden nur geschrieben, wenn der
        /// Kopf noch den erwarteten Status trägt.
        /// </summary>
        private async Task<bool> KopfzahlenNachfuehrenAsync(LagerplatzInventur inventur, InventurStatus neuerStatus)
        {
            // The counters are always recomputed from all positions rather than adjusted step by
            // step.
            var positionen = await _repo.GetInventurPositionenAsync(inventur.Id) ?? new List<InventurPosition>();
            var zusammenfassung = InventurZusammenfassung.Aus(positionen);
            // The repository writes only when the stored status still equals the loaded status. A
            // parallel status change therefore returns false instead of being overwritten.
            bool geschrieben = await _repo.UpdateInventurKopfzahlenAsync(inventur.Id, inventur.Status, neuerStatus,
                zusammenfassung.PositionenGesamt, zusammenfassung.Gezaehlt, zusammenfassung.MitDifferenz);
            if (geschrieben)
            {
                // The in-memory header is updated only after a successful write, so it never shows
                // values that were not stored.
                inventur.PositionenGesamt = zusammenfassung.PositionenGesamt;
                inventur.PositionenGezaehlt = zusammenfassung.Gezaehlt;
                inventur.PositionenMitAbweichung = zusammenfassung.MitDifferenz;
                inventur.Status = neuerStatus;
            }
            return geschrieben;
        }

        /// <summary>Schreibt einen Historieneintrag; ein Fehler wird als Begleitfehler gemeldet.</summary>
        private async Task ProtokolliereAsync(int lagerortId, int? produktId, LagerplatzHistorieAktion aktion,
            string kommentar, int? alteMenge = null, int? neueMenge = null, string zusatzinfo = "")
        {
            // A history failure never aborts the operation that asked for the entry.
            try
            {
                await _repo.AddHistorieAsync(new LagerplatzHistorie
                {
                    FirmaId = _firmaId(),
                    LagerortId = lagerortId,
                    ProduktId = produktId,
                    Aktion = aktion,
                    AlteMenge = alteMenge,
                    NeueMenge = neueMenge,
                    Kommentar = kommentar,
                    BenutzerName = _benutzerName(),
                    BenutzerId = _benutzerId(),
                    Zeitstempel = _jetztUtc(),
                    Zusatzinfo = zusatzinfo ?? ""
                });
            }
            catch (Exception e)
            {
                Trace.WriteLine($"[Inventur] Historieneintrag ({aktion}) konnte nicht geschrieben werden: {e.Message}");
                // The failed action is named in the side error, so callers of AbschliessenAsync
                // can see which entry is missing.
                _begleitfehler.Add($"Historieneintrag „{aktion}“: {e.Message}");
            }
        }
    }
}
