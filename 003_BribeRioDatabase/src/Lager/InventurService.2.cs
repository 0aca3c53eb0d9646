/*
 * Runs a stock-taking for one storage place from start to finish. It creates the header with a
 * snapshot of target quantities, starts it, takes counts (including serial-number lists and
 * offline device counts), handles review and recount steps, and either closes with posted
 * differences or cancels. All reads and writes go through the injected IInventurRepository.
 * Company, user, role, clock and the optional rights, product and price loaders are delegates read
 * at each use. Most mutating calls follow one order: check role and InventurStatusMaschine, write
 * the position, recompute header counters through KopfzahlenNachfuehrenOderMeldenAsync, then log
 * through ProtokolliereAsync. Non-fatal failures collect in one per-instance list that
 * AbschliessenAsync clears at its start and returns.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager;
using BribeRio.SharedModels.Lager.Inventur;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Kampagne = BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.Database.Lager;

/// <summary>
/// Sealed service holding only delegates, the repository and the side-error list. The list is
/// instance state: every method that logs appends to it, but only AbschliessenAsync clears and
/// reports it.
/// </summary>
public sealed class InventurService
{
    /// <summary>
    /// Only persistence path: positions, headers, stock, history and number lookups all go through
    /// it. Optional capabilities are detected with type tests against further interfaces.
    /// </summary>
    private readonly IInventurRepository _repo;
    /// <summary>
    /// Called on every use rather than cached, so LadeAsync checks each loaded header against the
    /// company valid at that moment.
    /// </summary>
    private readonly Func<int> _firmaId;
    /// <summary>
    /// Also read per use; it becomes the counter, closer and history user id, and is compared with
    /// GezaehltVon to detect a different counter.
    /// </summary>
    private readonly Func<Guid> _benutzerId;
    /// <summary>
    /// Defaults to an empty string when no provider is given, so counter names and history entries
    /// may be empty.
    /// </summary>
    private readonly Func<string> _benutzerName;
    /// <summary>
    /// Role source for VerlangeRolle; when absent the constructor substitutes LagerRolle.Admin.
    /// </summary>
    private readonly Func<LagerRolle> _rolle;
    /// <summary>
    /// Single clock for all timestamps, injectable so that creation, counting and closing times can
    /// be fixed from outside.
    /// </summary>
    private readonly Func<DateTime> _jetztUtc;
    /// <summary>
    /// May stay null; then VerlangeRolle checks only the role order and skips the per-right check.
    /// </summary>
    private readonly Func<InventurRecht, bool> _recht;
    /// <summary>
    /// May stay null; VerlangeRolle's sibling VorbereitungPruefenAsync then reports stammdaten as
    /// false and builds rows without product master data.
    /// </summary>
    private readonly Func<Task<IReadOnlyList<Produkt>>> _produktLader;
    /// <summary>
    /// May stay null; AbschliessenAsync then posts corrections without a fixed purchase price.
    /// </summary>
    private readonly Func<IEnumerable<int>, Task<IReadOnlyDictionary<int, Kampagne.ProduktPreisNetto>>> _preisLader;
    /// <summary>
    /// Side errors that must not abort a step (history, prices, header error state, cycle update).
    /// AbschliessenAsync copies them into its result.
    /// </summary>
    private readonly List<string> _begleitfehler = new();

    /// <summary>
    /// Repository, company and user providers are mandatory and throw ArgumentNullException when
    /// null. Every other dependency gets a default or stays null.
    /// </summary>
    public InventurService(
        IInventurRepository repo,
        Func<int> firmaIdProvider,
        Func<Guid> benutzerIdProvider,
        Func<string>? benutzerNameProvider = null,
        Func<LagerRolle>? rolleProvider = null,
        Func<DateTime>? jetztUtcProvider = null,
        Func<Task<IReadOnlyList<Produkt>>>? produktLader = null,
        Func<IEnumerable<int>, Task<IReadOnlyDictionary<int, Kampagne.ProduktPreisNetto>>>? preisLader = null,
        Func<InventurRecht, bool>? rechtGeber = null)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _firmaId = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _benutzerId = benutzerIdProvider ?? throw new ArgumentNullException(nameof(benutzerIdProvider));
        // Empty name rather than null, so the string comparisons and concatenations further down
        // never see null from this delegate.
        _benutzerName = benutzerNameProvider ?? (() => "");
        // Without a role provider every call runs with Admin, so checks that require Admin pass.
        _rolle = rolleProvider ?? (() => LagerRolle.Admin);
        // Defaults to the system UTC clock; all DateTime values written by the service come from
        // this delegate.
        _jetztUtc = jetztUtcProvider ?? (() => DateTime.UtcNow);
        // Stored as given, including null; each consumer checks for null before calling.
        _produktLader = produktLader;
        _preisLader = preisLader;
        _recht = rechtGeber;
    }

    #region Berechtigungen

    /// <summary>
    /// Guards an action in two stages: first the role, then the optional right. Each failure throws
    /// InventurBerechtigungException with the action name and the missing role or right in the
    /// message.
    /// </summary>
    private void VerlangeRolle(LagerRolle mindestens, InventurRecht recht, string aktion)
    {
        var vorhanden = _rolle();
        // Compares the enum values numerically, so the check depends on the declared order of
        // LagerRolle members.
        if (vorhanden < mindestens)
            throw new InventurBerechtigungException(
                $"„{aktion}\" erfordert mindestens die Rolle {Beschreibe(mindestens)}; " +
                $"vorhanden ist {Beschreibe(vorhanden)}.");

        // Only consulted when a rights delegate was injected; a false answer blocks even a user
        // whose role is high enough.
        if (_recht != null && !_recht(recht))
            throw new InventurBerechtigungException(
                $"„{aktion}\" erfordert das Recht „{InventurRechtTexte.Label(recht)}\".");
    }

    /// <summary>
    /// German display names for the three known roles; any other value falls back to its enum name,
    /// so a new role still yields readable text.
    /// </summary>
    private static string Beschreibe(LagerRolle rolle) => rolle switch
    {
        LagerRolle.Mitarbeiter => "Lager-Mitarbeiter",
        LagerRolle.Teamleiter => "Teamleiter",
        LagerRolle.Admin => "Administrator",
        _ => rolle.ToString()
    };

    #endregion

    #region Anlegen & Starten

    /// <summary>
    /// Returns the first open inventory of the place that is not in an end state, or null. The
    /// null-conditional also turns a null list from the repository into null instead of an
    /// exception.
    /// </summary>
    public async Task<LagerplatzInventur?> LaufendeInventurAsync(int lagerortId)
        => (await _repo.GetOffeneInventurenAsync())?
            .FirstOrDefault(i => i.LagerortId == lagerortId
                                 && !InventurStatusMaschine.IstEndzustand(i.Status));

    /// <summary>
    /// Legt eine Inventur samt Soll-Snapshot an. <paramref name="stichtag"/> ist der Buchungs- und
    /// Bewegungszeitpunkt: ohne Angabe jetzt. Er dient der Bewegungsrechnung, dem Zähltermin des
    /// Lagerplatzes und den Vorschlägen zur Datumszeile; die Sollbestände bleiben Ist-Bestände.
    /// </summary>
    public async Task<InventurStartErgebnis> AnlegenAsync(
        int lagerortId,
        InventurTyp typ = InventurTyp.Stichtagsinventur,
        DateTime? stichtag = null,
        string bemerkung = "",
        bool blindzaehlung = true,
        bool nullbestaendeAufnehmen = true,
        int? kampagneId = null)
    {
        // Creating needs at least Teamleiter plus the Starten right; the check runs before any
        // repository access.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Starten, "Inventur anlegen");

        // Company and time are read once so the header, its number and its history entry share one
        // value.
        var firmaId = _firmaId();
        var jetzt = _jetztUtc();

        // The place must belong to the current company's list; a null list is treated like a
        // missing place.
        var orte = await _repo.GetLagerorteAsync(firmaId);
        var platz = orte?.FirstOrDefault(l => l.Id == lagerortId)
                    ?? throw new InventurAblaufException("Lagerort nicht gefunden.");
        // Archived places never get a new inventory, also not through the campaign path below.
        if (platz.LagerplatzStatusEnum == LagerplatzStatus.Archiviert)
            throw new InventurAblaufException("Für archivierte Lagerplätze kann keine Inventur gestartet werden.");

        // Header starts in Entwurf. A given stichtag is used with its time part, while the default
        // is today's date from jetzt; the number uses the same reference date's year.
        var kopf = new LagerplatzInventur
        {
            FirmaId = firmaId,
            LagerortId = lagerortId,
            Status = InventurStatus.Entwurf,
            InventurNummer = await NaechsteNummerAsync(stichtag ?? jetzt),
            Stichtag = stichtag ?? jetzt.Date,
            InventurTyp = typ,
            GestartetAm = jetzt,
            GestartetVon = _benutzerId(),
            GestartetVonName = _benutzerName(),
            VerantwortlichVon = _benutzerId(),
            VerantwortlichVonName = _benutzerName(),
            Blindzaehlung = blindzaehlung,
            Bemerkung = bemerkung ?? "",
        };

        // Exactly one of angelegt or bestehende is expected from the exclusive insert; both null
        // ends in an exception further down.
        LagerplatzInventur? angelegt = null;
        LagerplatzInventur? bestehende = null;
        // Stays false unless the campaign insert returned; it decides both the fallback insert and
        // the flag in the result.
        bool kampagneZugeordnet = false;

        // Campaign assignment runs only when an id is given and the repository also implements
        // IInventurKampagnenStartRepository; otherwise kampagneId is ignored.
        if (kampagneId.HasValue && _repo is IInventurKampagnenStartRepository kampagnenRepo)
        {
            try
            {
                (angelegt, bestehende) = await kampagnenRepo
                    .InsertKampagnenInventurExklusivAsync(kopf, kampagneId.Value);
                kampagneZugeordnet = true;
            }
            catch (Exception ex) when (LagerFaehigkeitFehlt.Ist(ex))
            {
                // Only exceptions LagerFaehigkeitFehlt recognises reach this block; they are
                // traced and the plain insert below creates the header without campaign. Any other
                // exception propagates to the caller.
                System.Diagnostics.Trace.WriteLine(LagerFaehigkeitFehlt.Meldung(
                    "inventur_kampagne_sitzung_anlegen", ex));
            }
        }

        // Plain exclusive insert, used without campaign or after the campaign path fell back.
        if (!kampagneZugeordnet)
        {
            (angelegt, bestehende) = await _repo.InsertInventurExklusivAsync(kopf);
        }

        // A null angelegt means the repository found an existing running inventory for the place
        // and returned it instead of inserting.
        if (angelegt == null)
        {
            if (bestehende == null)
                throw new InventurAblaufException("Die Inventur konnte nicht angelegt werden.");
            // A still unstarted existing header gets any snapshot rows it lacks, so a creation
            // that stopped half-way can be repeated; the zero in the result means no new rows were
            // reported.
            if (bestehende.Status == InventurStatus.Entwurf)
                await SollSnapshotVervollstaendigenAsync(bestehende, nullbestaendeAufnehmen);
            return new InventurStartErgebnis(bestehende, WarBereitsVorhanden: true, 0);
        }

        // Runs after insert because the uniqueness rule compares database ids, which exist only
        // now.
        await NummerEindeutigMachenAsync(angelegt, (stichtag ?? jetzt).Year);
        // The snapshot count becomes PositionenGesamt and is saved in a second header update.
        var anzahl = (await SollSnapshotAnlegenAsync(angelegt, nullbestaendeAufnehmen)).Gesamt;
        angelegt.PositionenGesamt = anzahl;
        await _repo.UpdateInventurAsync(angelegt);

        // History names number, row count, type label and target date, with the remark appended
        // only when it has text.
        await ProtokolliereAsync(lagerortId, null, LagerplatzHistorieAktion.InventurGestartet,
            $"Inventur {angelegt.InventurNummer} angelegt ({anzahl} Positionen, " +
            $"{InventurTexte.TypLabel(typ)}, Stichtag {angelegt.Stichtag:dd.MM.yyyy})"
            + (string.IsNullOrWhiteSpace(bemerkung) ? "" : " – " + bemerkung));

        return new InventurStartErgebnis(angelegt, WarBereitsVorhanden: false, anzahl, kampagneZugeordnet);
    }

    /// <summary>
    /// Schaltet eine angelegte Inventur auf „läuft" und friert den Soll-Bestand ein.
    /// Der Soll-Snapshotvorgang ist wiederholbar; erst der erfolgreiche Statuswechsel schließt ihn ab.
    /// </summary>
    public async Task<LagerplatzInventur> StartenAsync(int inventurId)
    {
        // Same guard as creating: Teamleiter plus the Starten right.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Starten, "Inventur starten");

        // LadeAsync also rejects headers of another company.
        var inventur = await LadeAsync(inventurId);
        // The state machine both permits the step and supplies the target status written at the
        // end.
        var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.Starten);
        if (!uebergang.Erlaubt)
            throw new InventurAblaufException(uebergang.Grund);

        // Fills rows a broken creation left out, without zero stock and without saving, because
        // the status update below writes the header anyway.
        await SollSnapshotVervollstaendigenAsync(inventur, nullbestaendeAufnehmen: false, speichern: false);
        // Pulls uncounted rows to the stock valid at start time, so a header prepared earlier
        // starts with current targets.
        await SollSnapshotAuffrischenAsync(inventur);

        // Status changes only after the snapshot steps succeeded; if one throws, the header stays
        // in its old status and the start can be repeated.
        inventur.Status = uebergang.Ziel;
        await _repo.UpdateInventurAsync(inventur);
        return inventur;
    }

    /// <summary>Komfort: anlegen und gleich starten.</summary>
    public async Task<InventurStartErgebnis> AnlegenUndStartenAsync(
        int lagerortId,
        InventurTyp typ = InventurTyp.Stichtagsinventur,
        DateTime? stichtag = null,
        string bemerkung = "",
        bool blindzaehlung = true,
        bool nullbestaendeAufnehmen = true,
        int? kampagneId = null)
    {
        // All parameters are passed through unchanged.
        var ergebnis = await AnlegenAsync(lagerortId, typ, stichtag, bemerkung, blindzaehlung,
            nullbestaendeAufnehmen, kampagneId);
        // An inventory that already existed is returned as found and not started here, even if it
        // is still in Entwurf.
        if (ergebnis.WarBereitsVorhanden)
            return ergebnis;

        // Starts by id so StartenAsync reloads the header and runs its own checks.
        var gestartet = await StartenAsync(ergebnis.Inventur.Id);
        // Record copy with only the Inventur replaced; count and campaign flag stay from creation.
        return ergebnis with { Inventur = gestartet };
    }

    /// <summary>
    /// Friert den Soll-Bestand als echte Positionen des Inventurkopfs ein. Wiederholen ist erlaubt
    /// (ein abgebrochenes Anlegen soll sich nachholen lassen); Nullbestände werden auf Wunsch
    /// aufgenommen, weil auch „kein Bestand" gezählt sein will.
    /// </summary>
    private async Task<(int Gesamt, int AngelegteZeilen)> SollSnapshotAnlegenAsync(
        LagerplatzInventur inventur, bool nullbestaendeAufnehmen)
    {
        // Null results from the repository become empty lists so the loop needs no null checks.
        var bestaende = await _repo.GetLagerbestaendeByLagerortAsync(inventur.FirmaId, inventur.LagerortId)
                        ?? new List<Lagerbestand>();
        var vorhandene = await _repo.GetInventurPositionenAsync(inventur.Id) ?? new List<InventurPosition>();
        // Products that already have a position; null entries are skipped. This set is what makes
        // the method repeatable without creating duplicates.
        var vorhanden = vorhandene.Where(p => p != null).Select(p => p.ProduktId).ToHashSet();
        // Starting total is the number of distinct products already present, not the number of
        // position rows.
        var gesamt = vorhanden.Count;
        var anzahl = 0;

        foreach (var bestand in bestaende.Where(b => b != null))
        {
            // Zero stock is skipped only when the caller does not want it; StartenAsync passes
            // false.
            if (!nullbestaendeAufnehmen && bestand.BestandMenge == 0) continue;
            // Negative stock never becomes a row; a product already present is skipped.
            if (bestand.BestandMenge < 0 || vorhanden.Contains(bestand.ProduktId)) continue;
            // Products with child articles never get a row, which is the same rule
            // PlatzLeerOhnePositionenAsync and AbschlussVorschauAsync apply.
            if (await _repo.HatKindArtikelAsync(bestand.ProduktId)) continue;

            // New rows take SollMenge from this stock row and start uncounted.
            await _repo.InsertInventurPositionAsync(new InventurPosition
            {
                FirmaId = inventur.FirmaId,
                InventurId = inventur.Id,
                LagerortId = inventur.LagerortId,
                ProduktId = bestand.ProduktId,
                SollMenge = bestand.BestandMenge,
                Gezaehlt = false
            });
            // Adding here means a product listed in two stock rows becomes one position carrying
            // the first row's quantity; SollSnapshotAuffrischenAsync later sums all rows per
            // product.
            vorhanden.Add(bestand.ProduktId);
            anzahl++;
        }

        // Example: 3 products present, stock rows for 5 products, one zero skipped, one present,
        // one parent article: 2 inserted, result (5, 2).
        return (gesamt + anzahl, anzahl);
    }

    /// <summary>Ergänzt die während des Anlegens abgebrochenen Sollzeilen nach, ohne bereits
    /// gespeicherte Zählungen zu verlieren.</summary>
    private async Task SollSnapshotVervollstaendigenAsync(
        LagerplatzInventur inventur, bool nullbestaendeAufnehmen, bool speichern = true)
    {
        // Reuses the snapshot routine; only rows still missing are inserted.
        var (gesamt, neu) = await SollSnapshotAnlegenAsync(inventur, nullbestaendeAufnehmen);
        // Nothing new and a matching total means no header write and no history entry.
        if (neu == 0 && inventur.PositionenGesamt == gesamt) return;

        // The total is corrected even when no row was added, e.g. if the stored count was off.
        inventur.PositionenGesamt = gesamt;
        // StartenAsync passes false because it saves the header itself after changing status.
        if (speichern)
            await _repo.UpdateInventurAsync(inventur);
        // History is written only when rows were actually added.
        if (neu > 0)
            await ProtokolliereAsync(inventur.LagerortId, null, LagerplatzHistorieAktion.InventurGestartet,
                $"Inventur {inventur.Anzeige}: {neu} fehlende Position(en) nach abgebrochenem Anlegen " +
                $"ergänzt ({gesamt} insgesamt)");
    }

    /// <summary>Zieht die noch nicht gezählten Positionen erst beim tatsächlichen Start auf den aktuellen
    /// Soll-Stand. So geht ein vorbereitet gebliebener Inventurkopf nicht mit einem Bestand ins Rennen,
    /// der sich zwischenzeitlich verändert hat; gezählte Positionen werden nicht angefasst.</summary>
    private async Task SollSnapshotAuffrischenAsync(LagerplatzInventur inventur)
    {
        // Works on the stored positions; a header without positions is left alone.
        var positionen = await _repo.GetInventurPositionenAsync(inventur.Id);
        if (positionen == null || positionen.Count == 0) return;

        var bestaende = await _repo.GetLagerbestaendeByLagerortAsync(inventur.FirmaId, inventur.LagerortId)
                        ?? new List<Lagerbestand>();
        // Sums all stock rows per product, so several rows of one product count together.
        var bestand = bestaende.Where(b => b != null)
                            .GroupBy(b => b.ProduktId)
                            .ToDictionary(g => g.Key, g => g.Sum(b => b.BestandMenge));

        // Counted rows keep their target, and unexpected finds keep target 0 because they had no
        // stock at snapshot time.
        foreach (var position in positionen.Where(p => !InventurZaehlRegeln.IstGezaehlt(p) && !p.Unerwartet))
        {
            // A product no longer in stock gets target 0.
            var aktuell = bestand.TryGetValue(position.ProduktId, out var m) ? m : 0;
            // Writes only rows whose target differs, one update each.
            if (position.SollMenge != aktuell)
            {
                position.SollMenge = aktuell;
                await _repo.UpdateInventurPositionAsync(position);
            }
        }
    }

    /// <summary>Macht eine frisch vergebene Nummer gegen parallele Anlagen eindeutig. Ist die Nummer
    /// bereits von einer älteren Inventur belegt, erhält diese Anlage die nächste freie Nummer; nach
    /// wenigen Versuchen wird aufgegeben.</summary>
    private async Task NummerEindeutigMachenAsync(LagerplatzInventur angelegt, int jahr)
    {
        // At most three rounds; after that the header keeps whatever number it has, without an
        // error.
        const int max = 3;
        for (int versuch = 0; versuch < max; versuch++)
        {
            // Reloads the year's numbers on each round, so a renumbering by a parallel creation is
            // seen.
            var nummern = await _repo.GetInventurNummernAsync(jahr) ?? new List<string>();
            // Case-insensitive count of the own number; two or more hits mean a collision.
            var dieselben = nummern.Count(n => string.Equals(n, angelegt.InventurNummer, StringComparison.OrdinalIgnoreCase));
            if (dieselben < 2) return; // eindeutig

            // Gibt es eine ältere Übereinstimmung, gibt der Datensatz mit größerer ID nach und
            // vergibt die eigene Nummer neu.
            var inventurListe = await _repo.GetInventurenAsync(200) ?? new List<LagerplatzInventur>();
            // The older header is the one with the smaller id, looked up among the headers
            // GetInventurenAsync(200) returns.
            var existiertAeltere = inventurListe
                .Any(i => i != null && i.Id < angelegt.Id
                          && string.Equals(i.InventurNummer, angelegt.InventurNummer, StringComparison.OrdinalIgnoreCase));
            // Only the newer of two colliding headers yields; the older keeps its number.
            if (!existiertAeltere) return; // wir sind die ältere und behalten die Nummer

            // The next number is computed from the list that still contains the duplicate, so it
            // lies past it.
            angelegt.InventurNummer = InventurNummer.Naechste(nummern, jahr);
            // Saved immediately so a parallel round sees the new number.
            await _repo.UpdateInventurAsync(angelegt);
        }
    }

    /// <summary>Nächste laufende Inventurnummer – zentral aus dem Datenbestand berechnet,
    /// damit Geräte verschiedener Installationen keine Nummern doppelt vergeben.</summary>
    private async Task<string> NaechsteNummerAsync(DateTime bezugsdatum)
    {
        // The year of the reference date picks the number sequence.
        var jahr = bezugsdatum.Year;
        var nummern = await _repo.GetInventurNummernAsync(jahr) ?? new List<string>();
        // Number format and increment come entirely from InventurNummer.Naechste.
        return InventurNummer.Naechste(nummern, jahr);
    }

    #endregion

    #region Zählen

    /// <summary>
    /// Counting without an expected inventory, counter name or product check; it runs the same
    /// checked path with attempt 0.
    /// </summary>
    public Task<InventurPosition> PositionZaehlenAsync(int positionId, int istMenge,
        InventurAbweichungsGrund? grund = null, string? kommentar = null,
        string? seriennummernJson = null, string? seriennummernBasisJson = null,
        string? seriennummernEntferntJson = null, string? seriennummernHinzuJson = null)
        => ZaehleGeprueftePositionAsync(null, positionId, istMenge, grund, kommentar,
            seriennummernJson: seriennummernJson, seriennummernBasisJson: seriennummernBasisJson,
            seriennummernEntferntJson: seriennummernEntferntJson,
            seriennummernHinzuJson: seriennummernHinzuJson);

    /// <summary>
    /// Speichert eine Zählung.
    /// <paramref name="erwarteteInventurId"/> ist der Konflikt-/Sicherheitsschutz: ist die Position
    /// nicht von ihr, wird abgebrochen statt eine parallele Zählung in eine andere Inventur zu schreiben.
    /// <paramref name="gezaehltVonName"/> nennt den Zähler; ohne Angabe gilt der angemeldete Benutzer.
    /// </summary>
    public async Task<InventurPosition> ZaehleGeprueftePositionAsync(
        int? erwarteteInventurId,
        int positionId, int istMenge,
        InventurAbweichungsGrund? grund = null, string? kommentar = null, string? gezaehltVonName = null,
        string? seriennummernJson = null, string? seriennummernBasisJson = null,
        string? seriennummernEntferntJson = null, string? seriennummernHinzuJson = null,
        int? erwarteteProduktId = null, DateTime? mobileQuellzeitUtc = null)
        => await ZaehleGeprueftePositionInternAsync(erwarteteInventurId, positionId, istMenge, grund,
            kommentar, gezaehltVonName, seriennummernJson, seriennummernBasisJson,
            seriennummernEntferntJson, seriennummernHinzuJson, erwarteteProduktId, mobileQuellzeitUtc, 0);

    /// <summary>
    /// Records reason and comment for an already counted position without touching the quantity.
    /// </summary>
    public async Task<InventurPosition> BegruendungErfassenAsync(
        int? erwarteteInventurId, int positionId, InventurAbweichungsGrund? grund, string? kommentar)
    {
        // Missing positions are a workflow error, not a rights error.
        var position = await _repo.GetInventurPositionAsync(positionId)
                       ?? throw new InventurAblaufException("Inventurposition nicht gefunden.");
        // A position of another inventory is rejected before anything else is loaded.
        if (erwarteteInventurId is int erwartet && position.InventurId != erwartet)
            throw new InventurBerechtigungException(
                $"Die Position #{positionId} gehört zur Inventur #{position.InventurId}, " +
                $"nicht zur erwarteten #{erwartet}.");

        // LadeAsync adds the company check; EnsureGleicheInventur then confirms position and
        // header belong together.
        var inventur = await LadeAsync(position.InventurId);
        EnsureGleicheInventur(inventur, position);
        // Only the permission of the count step is used; the header status itself does not change
        // here.
        var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.Zaehlen);
        if (!uebergang.Erlaubt)
            throw new InventurAblaufException(uebergang.Grund);
        // Booked positions are final.
        if (position.BestandKorrigiert)
            throw new InventurAblaufException(
                "Diese Position wurde bereits gebucht und kann nicht mehr geändert werden.");

        // A reason needs a stored count; the pattern also takes the stored quantity for the
        // validation below.
        if (!InventurZaehlRegeln.IstGezaehlt(position) || position.IstMenge is not int istMenge)
            throw new InventurAblaufException("Einen Abweichungsgrund gibt es erst zu einer gezählten Position.");

        // Validates reason and comment against the stored target and count, the same rule a new
        // count uses.
        var pruefung = InventurZaehlRegeln.PruefeZaehlung(position.SollMenge, istMenge, grund, kommentar);
        if (!pruefung.IstGueltig)
            throw new InventurAblaufException(pruefung.Fehler!);

        // Old values are kept to detect whether anything really changed.
        var alterGrund = position.AbweichungsGrund;
        var alterKommentar = position.Kommentar;
        InventurZaehlRegeln.UebernehmeBegruendung(position, grund, kommentar);
        // Comments compare after trimming and case-sensitively, so added whitespace alone is not a
        // change.
        var kommentarGeaendert = !string.Equals((alterKommentar ?? "").Trim(),
            (position.Kommentar ?? "").Trim(), StringComparison.Ordinal);
        // Unchanged reason and comment end here without a write or history entry.
        if (alterGrund == position.AbweichungsGrund && !kommentarGeaendert)
            return position; // nichts geändert – weder schreiben noch protokollieren
        await _repo.UpdateInventurPositionAsync(position);
        // Recomputes header counters; the status stays as it is.
        await KopfzahlenNachfuehrenOderMeldenAsync(inventur, inventur.Status);
        // BegruendungBauen receives the hide flag so a blind count does not reveal the target in
        // history.
        await ProtokolliereAsync(position.LagerortId, position.ProduktId,
            LagerplatzHistorieAktion.InventurAbweichungsgrundErfasst,
            InventurHistorienNotiz.BegruendungBauen(inventur.Anzeige, position.SollMenge, istMenge,
                position.AbweichungsGrund, kommentarGeaendert,
                SollInHistorieVerbergen(inventur)));
        return position;
    }

    /// <summary>
    /// Shared counting path; versuch counts the retries after a failed optimistic write, and every
    /// retry reloads the position.
    /// </summary>
    private async Task<InventurPosition> ZaehleGeprueftePositionInternAsync(
        int? erwarteteInventurId,
        int positionId, int istMenge,
        InventurAbweichungsGrund? grund, string? kommentar, string? gezaehltVonName,
        string? seriennummernJson, string? seriennummernBasisJson,
        string? seriennummernEntferntJson, string? seriennummernHinzuJson,
        int? erwarteteProduktId, DateTime? mobileQuellzeitUtc, int versuch)
    {
        // Fresh read on every attempt, so a retry works on the concurrently written state.
        var position = await _repo.GetInventurPositionAsync(positionId)
                       ?? throw new InventurAblaufException("Inventurposition nicht gefunden.");

        // An expected inventory that does not match aborts with a rights exception instead of
        // writing into another inventory.
        if (erwarteteInventurId is int erwartet && position.InventurId != erwartet)
            throw new InventurBerechtigungException(
                $"Die Position #{positionId} gehört zur Inventur #{position.InventurId}, " +
                $"nicht zur erwarteten #{erwartet}.");

        // The expected product guards against a count whose position id belongs to another
        // dataset; it is only checked when given.
        if (erwarteteProduktId is int erwarteterArtikel && position.ProduktId != erwarteterArtikel)
            throw new InventurBerechtigungException(
                $"Die Position #{positionId} gehört zu Artikel #{position.ProduktId}, die Zählung zu " +
                $"Artikel #{erwarteterArtikel} — sie stammt vermutlich aus einem anderen Datenbestand " +
                "(z. B. der Vorführung).");

        // Loading the header also enforces the company; EnsureGleicheInventur matches position and
        // header.
        var inventur = await LadeAsync(position.InventurId);
        EnsureGleicheInventur(inventur, position);

        // Example: stored device time 10:05 UTC, incoming 10:00 without kind (read as UTC): the
        // position is returned unchanged. This returns before the status checks and without a
        // write.
        if (mobileQuellzeitUtc is DateTime neuereZaehlung &&
            position.MobileQuellzeitUtc is DateTime vorhanden &&
            AlsUtc(vorhanden) >= AlsUtc(neuereZaehlung))
        {
            // Ein älterer Gerätestand überschreibt keinen bereits gespeicherten neueren.
            return position;
        }

        // Counting must be allowed in the current status; its target is used for the header later.
        var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.Zaehlen);
        if (!uebergang.Erlaubt)
            throw new InventurAblaufException(uebergang.Grund);
        // Booked positions cannot be counted again.
        if (position.BestandKorrigiert)
            throw new InventurAblaufException(
                "Diese Position wurde bereits gebucht und kann nicht mehr gezählt werden.");

        // Previous list, needed for merging, change detection and as the expected value of the
        // optimistic write.
        var vorherigeSeriennummern = position.SeriennummernJson;
        // A new list is merged with the stored one using the client's base, removed and added
        // entries, so parallel edits of different numbers both survive.
        if (seriennummernJson != null)
        {
            position.SeriennummernJson = InventurSeriennummern.Abgleichen(
                vorherigeSeriennummern, seriennummernBasisJson, seriennummernJson,
                seriennummernEntferntJson, seriennummernHinzuJson);
            // With an active list the quantity is its number of entries and the passed istMenge is
            // ignored.
            if (InventurSeriennummern.IstAktiv(position.SeriennummernJson))
                istMenge = InventurSeriennummern.Anzahl(position.SeriennummernJson);
        }
        // Auch ohne neue Liste gilt die Pflicht: eine aktive Liste erreicht man weder durch
        // Unterschreiten noch durch Überschreiten der Stückzahl.
        else if (InventurSeriennummern.IstAktiv(vorherigeSeriennummern) &&
                 istMenge != InventurSeriennummern.Anzahl(vorherigeSeriennummern))
            throw new InventurAblaufException(
                "Diese Position wird über Seriennummern gezählt. Bitte die einzelnen Nummern bearbeiten.");

        // Validation runs after the serial override, so it checks the quantity actually stored.
        var pruefung = InventurZaehlRegeln.PruefeZaehlung(position.SollMenge, istMenge, grund, kommentar);
        if (!pruefung.IstGueltig)
            throw new InventurAblaufException(pruefung.Fehler!);
        // Captured before the count is applied; the history classification needs the old state.
        var warSchonGezaehlt = InventurZaehlRegeln.IstGezaehlt(position);
        // One timestamp for the count and the serial restamp below.
        var zaehlungAm = _jetztUtc();
        // An empty or whitespace name falls back to the signed-in user's name.
        var zaehlerName = string.IsNullOrWhiteSpace(gezaehltVonName)
            ? _benutzerName()
            : gezaehltVonName;

        // Bisheriger Stand für den Eintragstext; der Kommentar zählt mit, ein Begründungswechsel ist
        // eine Änderung, auch wenn Menge und Grund gleich bleiben.
        var alteMenge = position.IstMenge;
        // Old reason and comment let the classification detect a pure reasoning change.
        var alterGrund = position.AbweichungsGrund;
        var alterKommentar = position.Kommentar;
        // A recount counts as pending only when requested and not yet done.
        var nachzaehlungWarOffen = position.NachzaehlungErforderlich && !position.NachzaehlungErledigt;
        // Different user id, or a trimmed name that differs ignoring case, marks a count by
        // someone else.
        var andererZaehler = position.GezaehltVon != _benutzerId()
            || !string.Equals((zaehlerName ?? "").Trim(), (position.GezaehltVonName ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
        // Applies quantity, reason, comment and counter in one step.
        InventurZaehlRegeln.UebernehmeZaehlung(position, istMenge, grund, kommentar,
            _benutzerId(), zaehlerName, zaehlungAm);
        // Device time is stored as UTC so the staleness check above compares like with like.
        if (mobileQuellzeitUtc is DateTime offlineZeit)
            position.MobileQuellzeitUtc = AlsUtc(offlineZeit);
        // Reference comparison of strings is by value in C#, so a merged list with identical text
        // leaves the counter stamp alone.
        if (seriennummernJson != null && vorherigeSeriennummern != position.SeriennummernJson)
        {
            // Jede Änderung der Liste ist eine eigene Zählung: auch bei gleicher Stückzahl.
            position.GezaehltAm = zaehlungAm;
            position.GezaehltVon = _benutzerId();
            position.GezaehltVonName = zaehlerName;
        }

        // Device counts go through the repository's mobile write when it offers one; it is called
        // with the previous list.
        if (mobileQuellzeitUtc is DateTime && _repo is IInventurMobileZaehlRepository mobilRepo)
        {
            // A false result means the stored state changed since the read.
            if (!await mobilRepo.TryUpdateInventurPositionMobilAsync(position, vorherigeSeriennummern))
            {
                // Attempts are numbered 0 to 4, so at most five writes are tried before the user
                // is asked to save again.
                if (versuch >= 4)
                    throw new InventurAblaufException(
                        "Die Position wird gerade gleichzeitig bearbeitet. Bitte erneut speichern.");
                // Recursive retry with the same inputs; the new attempt reloads the position and
                // merges again.
                return await ZaehleGeprueftePositionInternAsync(
                    erwarteteInventurId, positionId, istMenge, grund, kommentar, gezaehltVonName,
                    seriennummernJson, seriennummernBasisJson, seriennummernEntferntJson,
                    seriennummernHinzuJson, erwarteteProduktId, mobileQuellzeitUtc, versuch + 1);
            }
        }
        else if (seriennummernJson != null)
        {
            // Ein paralleler Serverstand gewinnt; der Abgleich wird auf dem neu geladenen Stand wiederholt.
            if (!await _repo.TryUpdateInventurPositionAsync(position, vorherigeSeriennummern))
            {
                // Same limit of five attempts as the mobile path.
                if (versuch >= 4)
                    throw new InventurAblaufException(
                        "Die Position wird gerade gleichzeitig bearbeitet. Bitte erneut speichern.");
                // Retry on the reloaded state; the merge uses the server's current list as the new
                // previous value.
                return await ZaehleGeprueftePositionInternAsync(
                    erwarteteInventurId, positionId, istMenge, grund, kommentar, gezaehltVonName,
                    seriennummernJson, seriennummernBasisJson, seriennummernEntferntJson,
                    seriennummernHinzuJson, erwarteteProduktId, mobileQuellzeitUtc, versuch + 1);
            }
        }
        else await _repo.UpdateInventurPositionAsync(position);
        // Header counters and the count step's target status; if the header changed status
        // concurrently this throws after the position is already saved.
        await KopfzahlenNachfuehrenOderMeldenAsync(inventur, uebergang.Ziel);

        // Decides whether target quantities may appear in history.
        var bestandVerborgen = SollInHistorieVerbergen(inventur);
        // Classifies the change from old and new quantity, counter, list, reason and comment; only
        // three outcomes write a history entry.
        var ereignis = InventurHistorienNotiz.Einordnen(warSchonGezaehlt, nachzaehlungWarOffen,
            alteMenge, istMenge, andererZaehler, vorherigeSeriennummern != position.SeriennummernJson,
            alterGrund, position.AbweichungsGrund, alterKommentar, position.Kommentar);
        switch (ereignis)
        {
            case InventurZaehlEreignis.Gezaehlt:
            case InventurZaehlEreignis.Nachgezaehlt:
                // The note uses the passed grund and gezaehltVonName, not the stored values; the
                // old quantity may be hidden for blind counts.
                await ProtokolliereAsync(position.LagerortId, position.ProduktId,
                    ereignis == InventurZaehlEreignis.Nachgezaehlt
                        ? LagerplatzHistorieAktion.InventurNachgezaehlt
                        : LagerplatzHistorieAktion.InventurPositionGezaehlt,
                    InventurHistorienNotiz.Bauen(inventur.Anzeige, position.SollMenge, istMenge,
                        position.Abweichung, grund, gezaehltVonName, bestandVerborgen),
                    InventurHistorienNotiz.AlteMenge(position.SollMenge, bestandVerborgen), istMenge);
                // Unlisted classifications write no history.
                break;
            case InventurZaehlEreignis.BegruendungErfasst:
                // The comment-changed flag is recomputed here with the same trimmed, ordinal rule
                // as in BegruendungErfassenAsync.
                await ProtokolliereAsync(position.LagerortId, position.ProduktId,
                    LagerplatzHistorieAktion.InventurAbweichungsgrundErfasst,
                    InventurHistorienNotiz.BegruendungBauen(inventur.Anzeige, position.SollMenge, istMenge,
                        position.AbweichungsGrund,
                        !string.Equals((alterKommentar ?? "").Trim(), (position.Kommentar ?? "").Trim(), StringComparison.Ordinal),
                        bestandVerborgen));
                break;
        }

        // Returns the locally updated position, also after a retry path returned earlier.
        return position;
    }

    /// <summary>
    /// Nimmt einen unerwartet gefundenen Artikel mit Sollbestand 0 in die Inventur auf und zählt ihn.
    /// Gibt es zum Artikel bereits eine Position, wird stattdessen diese gezählt.
    /// </summary>
    public async Task<InventurPosition> ArtikelAufnehmenAsync(
        int inventurId, int produktId, int istMenge,
        InventurAbweichungsGrund? grund = null, string? kommentar = null,
        string? seriennummernJson = null, string? seriennummernBasisJson = null,
        string? seriennummernEntferntJson = null, string? seriennummernHinzuJson = null,
        string? gezaehltVonName = null, DateTime? mobileQuellzeitUtc = null)
    {
        // Negative quantities are rejected before any repository call.
        if (istMenge < 0)
            throw new InventurAblaufException("Die gezählte Menge darf nicht negativ sein.");

        // Bestehende Position desselben Artikels? Dann ist diese Zählung ein normaler Eintrag –
        // neu anlegen wäre ein Duplikat, das die Kopfzahlen und den Abschluss durcheinanderbringt.
        var positionen = await _repo.GetInventurPositionenAsync(inventurId) ?? new List<InventurPosition>();
        // An existing position of the product turns the request into a normal count, so no second
        // row for the same product appears.
        var schonDrin = positionen.FirstOrDefault(p => p.ProduktId == produktId);
        // Device counts for an existing product go straight to the checked path, with the product
        // check, before the status and parent checks below.
        if (mobileQuellzeitUtc != null && schonDrin != null)
        {
            // A reason is only passed through for rows that were themselves unexpected finds.
            return await ZaehleGeprueftePositionAsync(inventurId, schonDrin.Id, istMenge,
                schonDrin.Unerwartet ? grund : null, kommentar, gezaehltVonName,
                seriennummernJson, seriennummernBasisJson, seriennummernEntferntJson,
                seriennummernHinzuJson, produktId, mobileQuellzeitUtc);
        }
        // Header load enforces the company.
        var inventur = await LadeAsync(inventurId);
        // The rule for adding articles is separate from the count step and may differ from it.
        if (!InventurStatusMaschine.DarfArtikelAufgenommenWerden(inventur.Status))
            throw new InventurAblaufException("In diesem Status können keine Artikel mehr aufgenommen werden.");

        // Die Prüfung liegt hier im gemeinsamen Dienst, nicht nur in der Artikelliste oder einem
        // einzelnen Controller.
        if (await _repo.HatKindArtikelAsync(produktId))
            throw new InventurAblaufException(LagerVaterArtikelGuard.BuchungGesperrtMeldung());

        // Non-device counts of an existing product go the normal counting way without a product
        // check.
        if (schonDrin != null)
        {
            return await ZaehleGeprueftePositionAsync(inventurId, schonDrin.Id, istMenge,
                schonDrin.Unerwartet ? grund : null, kommentar, gezaehltVonName,
                seriennummernJson, seriennummernBasisJson, seriennummernEntferntJson,
                seriennummernHinzuJson, mobileQuellzeitUtc: mobileQuellzeitUtc);
        }

        // Without a given reason the find is recorded as UnerwartetGefunden.
        var fundGrund = grund ?? InventurAbweichungsGrund.UnerwartetGefunden;
        var jetzt = _jetztUtc();
        // Unexpected rows always start with target 0 and the Unerwartet flag, which keeps them out
        // of SollSnapshotAuffrischenAsync.
        var position = new InventurPosition
        {
            FirmaId = inventur.FirmaId,
            InventurId = inventurId,
            LagerortId = inventur.LagerortId,
            ProduktId = produktId,
            SollMenge = 0,
            Unerwartet = true,
            Gezaehlt = false,
        };
        // A serial list on a new row is merged against an empty base.
        if (seriennummernJson != null)
        {
            position.SeriennummernJson = InventurSeriennummern.Abgleichen("", "",
                seriennummernJson, seriennummernEntferntJson, seriennummernHinzuJson);
            // An active list sets the quantity to its entry count.
            if (InventurSeriennummern.IstAktiv(position.SeriennummernJson))
                istMenge = InventurSeriennummern.Anzahl(position.SeriennummernJson);
            // With a list the count is validated against target 0 before inserting.
            var pruefung = InventurZaehlRegeln.PruefeZaehlung(0, istMenge, fundGrund, kommentar);
            if (!pruefung.IstGueltig)
                throw new InventurAblaufException(pruefung.Fehler!);
        }
        // Insert returns the stored row, whose id the later update and retry need.
        position = await _repo.InsertInventurPositionAsync(position);
        // A count of zero carries no reason; otherwise the find reason applies. The name falls
        // back only when null.
        InventurZaehlRegeln.UebernehmeZaehlung(position, istMenge,
            istMenge == 0 ? null : fundGrund, kommentar,
            _benutzerId(), gezaehltVonName ?? _benutzerName(), jetzt);
        // Device time stored as UTC, as in the counting path.
        if (mobileQuellzeitUtc is DateTime offlineZeit)
            position.MobileQuellzeitUtc = AlsUtc(offlineZeit);
        // Device writes use the mobile write with the just-stored list as expected value.
        if (mobileQuellzeitUtc is DateTime && _repo is IInventurMobileZaehlRepository mobilRepo)
        {
            // The row already exists at this point, so the fallback counts it by id with the
            // product check instead of inserting again.
            if (!await mobilRepo.TryUpdateInventurPositionMobilAsync(position, position.SeriennummernJson))
                // Die Position wurde zwischenzeitlich parallel geändert; die Zählung läuft über den
                // normalen Weg auf dem neu geladenen Stand.
                return await ZaehleGeprueftePositionAsync(inventurId, position.Id, istMenge, grund, kommentar,
                    gezaehltVonName, seriennummernJson, seriennummernBasisJson, seriennummernEntferntJson,
                    seriennummernHinzuJson, produktId, mobileQuellzeitUtc);
        }
        else await _repo.UpdateInventurPositionAsync(position);

        // If counting is not allowed in the current status, the header keeps its status while
        // counters are updated.
        var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.Zaehlen);
        await KopfzahlenNachfuehrenOderMeldenAsync(inventur,
            uebergang.Erlaubt ? uebergang.Ziel : inventur.Status);
        // History records old 0 and the found quantity.
        await ProtokolliereAsync(inventur.LagerortId, produktId,
            LagerplatzHistorieAktion.InventurArtikelAufgenommen,
            $"Inventur {inventur.Anzeige}: unerwartet gefundener Artikel aufgenommen, Ist {istMenge}",
            alteMenge: 0, neueMenge: istMenge);
        return position;
    }

    /// <summary>Fordert eine Nachzählung an; nicht mehr für abgeschlossene oder stornierte Inventuren.</summary>
    public async Task<InventurPosition> NachzaehlungAnfordernAsync(int positionId, string? grund = null)
    {
        // Requesting a recount needs Teamleiter plus the Pruefen right.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Pruefen, "Nachzählung anfordern");
        var position = await _repo.GetInventurPositionAsync(positionId)
                       ?? throw new InventurAblaufException("Inventurposition nicht gefunden.");
        var inventur = await LadeAsync(position.InventurId);
        EnsureGleicheInventur(inventur, position);
        // Only end states block a request; other statuses are accepted without the state machine.
        if (InventurStatusMaschine.IstEndzustand(inventur.Status))
            throw new InventurAblaufException(
                "Für eine abgeschlossene oder stornierte Inventur kann keine Nachzählung angefordert werden.");

        // A new request resets the done flag, so a position can be requested again after an
        // earlier recount.
        position.NachzaehlungErforderlich = true;
        position.NachzaehlungErledigt = false;
        // Example: comment "alt" and reason "  neu " give "alt | neu"; an empty comment becomes
        // just the trimmed reason.
        if (!string.IsNullOrWhiteSpace(grund))
            position.Kommentar = string.IsNullOrWhiteSpace(position.Kommentar)
                ? grund.Trim()
                : position.Kommentar + " | " + grund.Trim();

        // Only the position is written; header counters are not recomputed.
        await _repo.UpdateInventurPositionAsync(position);
        await ProtokolliereAsync(
            position.LagerortId,
            position.ProduktId,
            LagerplatzHistorieAktion.InventurNachzaehlungAngefordert,
            "Inventur " + inventur.Anzeige + ": Nachzählung angefordert" +
            (string.IsNullOrWhiteSpace(grund) ? "" : " – " + grund));
        return position;
    }

    /// <summary>Nimmt eine versehentlich angeforderte Nachzählung zurück.</summary>
    public async Task<InventurPosition> NachzaehlungZuruecknehmenAsync(int positionId)
    {
        // Same role and right as requesting.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Pruefen, "Nachzählung zurücknehmen");
        var position = await _repo.GetInventurPositionAsync(positionId)
                       ?? throw new InventurAblaufException("Inventurposition nicht gefunden.");
        var inventur = await LadeAsync(position.InventurId);
        EnsureGleicheInventur(inventur, position);
        if (InventurStatusMaschine.IstEndzustand(inventur.Status))
            throw new InventurAblaufException(
                "Für eine abgeschlossene oder stornierte Inventur kann nichts mehr geändert werden.");
        // Without an open request nothing is written or logged.
        if (!position.NachzaehlungErforderlich)
            return position;

        position.NachzaehlungErforderlich = false;
        // Both flags are cleared, so the position looks as if no recount was ever requested.
        position.NachzaehlungErledigt = false;
        await _repo.UpdateInventurPositionAsync(position);
        // Uses the request action with its own text for the withdrawal.
        await ProtokolliereAsync(
            position.LagerortId,
            position.ProduktId,
            LagerplatzHistorieAktion.InventurNachzaehlungAngefordert,
            "Inventur " + inventur.Anzeige + ": Anforderung zur Nachzählung zurückgenommen");
        return position;
    }

    /// <summary>Verwirft eine ältere Zählung kontrolliert, ohne dabei fremde parallele Änderungen zu überschreiben.</summary>
    public async Task<InventurPosition> ZaehlungVerwerfenAsync(
        int positionId,
        string? erwarteteSeriennummernJson = null)
    {
        // No role check here; discarding is bound to the count step's status rule instead.
        var position = await _repo.GetInventurPositionAsync(positionId)
                       ?? throw new InventurAblaufException("Inventurposition nicht gefunden.");
        var inventur = await LadeAsync(position.InventurId);
        EnsureGleicheInventur(inventur, position);
        // Only the permission of the count step is checked; the status stays.
        var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.Zaehlen);
        if (!uebergang.Erlaubt)
            throw new InventurAblaufException(uebergang.Grund);
        // Booked rows keep their count.
        if (position.BestandKorrigiert)
            throw new InventurAblaufException(
                "Eine bereits gebuchte Position kann nicht zurückgesetzt werden.");
        // An uncounted row is returned unchanged without a write.
        if (!InventurZaehlRegeln.IstGezaehlt(position))
            return position;

        // The caller's expected list guards against discarding a list edited meanwhile; a stored
        // null compares as an empty string.
        var vorherigeSeriennummern = position.SeriennummernJson;
        if (erwarteteSeriennummernJson != null &&
            !string.Equals(erwarteteSeriennummernJson, vorherigeSeriennummern ?? "", StringComparison.Ordinal))
            throw new InventurAblaufException(
                "Die Seriennummern wurden zwischenzeitlich geändert. Bitte die Position neu laden.");

        // Resets the count fields through the shared rule.
        InventurZaehlRegeln.VerwerfeZaehlung(position);
        // An active list is emptied with an optimistic write against the previous list; a conflict
        // aborts without retry.
        if (InventurSeriennummern.IstAktiv(vorherigeSeriennummern))
        {
            position.SeriennummernJson = "";
            if (!await _repo.TryUpdateInventurPositionAsync(position, vorherigeSeriennummern))
                throw new InventurAblaufException(
                    "Die Seriennummern wurden zwischenzeitlich geändert. Bitte die Position neu laden.");
        }
        else await _repo.UpdateInventurPositionAsync(position);
        // Header counters drop the discarded count; the status is passed unchanged.
        await KopfzahlenNachfuehrenOderMeldenAsync(inventur, inventur.Status);
        // Logged under the count action with its own text.
        await ProtokolliereAsync(
            position.LagerortId,
            position.ProduktId,
            LagerplatzHistorieAktion.InventurPositionGezaehlt,
            "Inventur " + inventur.Anzeige + ": Zählung verworfen");
        return position;
    }

    /// <summary>Nimmt eine Offlinezählung zurück. Eine später gespeicherte Zählung bleibt erhalten.</summary>
    public async Task<InventurPosition?> MobileZaehlungZuruecknehmenAsync(
        int erwarteteInventurId, int positionId, int produktId, DateTime zurueckgenommenUtc)
    {
        // Without a positive id the position is found by product in the expected inventory; the
        // first match is used.
        var position = positionId > 0
            ? await _repo.GetInventurPositionAsync(positionId)
            : (await _repo.GetInventurPositionenAsync(erwarteteInventurId) ?? [])
                .FirstOrDefault(p => p.ProduktId == produktId);
        // Nothing found is reported as null rather than an error.
        if (position == null)
            return null;
        // Both inventory and product must match, whichever lookup found the row.
        if (position.InventurId != erwarteteInventurId || position.ProduktId != produktId)
            throw new InventurBerechtigungException(
                $"Die Position #{position.Id} gehört nicht zur erwarteten Inventur #{erwarteteInventurId} " +
                $"und zum Artikel #{produktId}.");
        // An uncounted row needs no withdrawal.
        if (!InventurZaehlRegeln.IstGezaehlt(position))
            return position;
        // A count made after the withdrawal time stays; an offline count is judged by its device
        // time. At equal times the count is discarded.
        if ((position.MobileQuellzeitUtc ?? position.GezaehltAm) is DateTime spaeteZaehlung &&
            AlsUtc(spaeteZaehlung) > AlsUtc(zurueckgenommenUtc))
            return position;

        // Discards without an expected list, so the serial conflict check there does not apply.
        return await ZaehlungVerwerfenAsync(position.Id);
    }

    /// <summary>Ein Zeitpunkt ohne Zone gilt als UTC.</summary>
    private static DateTime AlsUtc(DateTime wert) => wert.Kind switch
    {
        DateTimeKind.Utc => wert,
        DateTimeKind.Local => wert.ToUniversalTime(),
        _ => DateTime.SpecifyKind(wert, DateTimeKind.Utc)
    };

    /// <summary>Liest das Soll einer Position aus dem aktuellen Bestand neu ein; eine vorhandene
    /// Zählung wird dabei verworfen.</summary>
    public async Task<InventurSollNeuEinlesenErgebnis> SollNeuEinlesenAsync(int positionId)
    {
        // Re-reading targets needs Teamleiter plus the Pruefen right.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Pruefen,
            "Soll neu einlesen");

        var position = await _repo.GetInventurPositionAsync(positionId)
                       ?? throw new InventurAblaufException("Inventurposition nicht gefunden.");
        var inventur = await LadeAsync(position.InventurId);
        EnsureGleicheInventur(inventur, position);

        // Allowed only where counting is allowed.
        var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.Zaehlen);
        if (!uebergang.Erlaubt)
            throw new InventurAblaufException(uebergang.Grund);
        // Booked rows keep their target.
        if (position.BestandKorrigiert)
            throw new InventurAblaufException(
                "Diese Position wurde bereits gebucht; ihr Soll kann nicht mehr neu eingelesen werden.");

        // Reads one stock record for product and place, with the company from the header.
        var bestand = await _repo.TryGetLagerbestandAsync(
            inventur.FirmaId, position.ProduktId, position.LagerortId);
        // No stock record means target 0.
        var aktuell = bestand?.BestandMenge ?? 0;
        // An unchanged target returns false without a write.
        if (aktuell == position.SollMenge)
            return new InventurSollNeuEinlesenErgebnis(position, false);

        var alterSoll = position.SollMenge;
        // The count is reset only if there was one; an uncounted row just gets the new target.
        var warGezaehlt = InventurZaehlRegeln.IstGezaehlt(position);
        var vorherigeSeriennummern = position.SeriennummernJson;
        position.SollMenge = aktuell;
        if (warGezaehlt) InventurZaehlRegeln.VerwerfeZaehlung(position);
        // Appends the fixed note with " | " or sets it when the comment is empty, so counters see
        // why they must count again.
        position.Kommentar = string.IsNullOrWhiteSpace(position.Kommentar)
            ? "Soll neu eingelesen (Buchbestand hatte sich verändert) – bitte neu zählen"
            : position.Kommentar + " | Soll neu eingelesen (Buchbestand hatte sich verändert) – bitte neu zählen";
        // An active list of a counted row is emptied with an optimistic write; a conflict aborts.
        if (warGezaehlt && InventurSeriennummern.IstAktiv(vorherigeSeriennummern))
        {
            position.SeriennummernJson = "";
            if (!await _repo.TryUpdateInventurPositionAsync(position, vorherigeSeriennummern))
                throw new InventurAblaufException(
                    "Die Seriennummern wurden zwischenzeitlich geändert. Bitte die Position neu laden.");
        }
        else await _repo.UpdateInventurPositionAsync(position);
        // Counters follow the reset; status unchanged.
        await KopfzahlenNachfuehrenOderMeldenAsync(inventur, inventur.Status);

        // Example: target 7 to 5 with visible targets adds " (7 → 5)" and both quantities; when
        // hidden, neither text nor quantities are logged.
        var zahlenVerbergen = SollInHistorieVerbergen(inventur);
        await ProtokolliereAsync(position.LagerortId, position.ProduktId,
            LagerplatzHistorieAktion.InventurNachzaehlungAngefordert,
            "Inventur " + inventur.Anzeige + ": Soll neu eingelesen"
            + (zahlenVerbergen ? "" : $" ({alterSoll} → {aktuell})")
            + ", der Buchbestand hatte sich seit dem Start verändert" +
            (warGezaehlt ? " – Zählung zurückgesetzt, bitte neu zählen" : ""),
            alteMenge: zahlenVerbergen ? null : alterSoll,
            neueMenge: zahlenVerbergen ? null : aktuell);
        // True tells the caller the target changed.
        return new InventurSollNeuEinlesenErgebnis(position, true);
    }

    #endregion

    #region Zwischenschritte

    /// <summary>
    /// Übernimmt die noch nicht gezählten Positionen als „Bestand stimmt" (Ist = Soll).
    /// </summary>
    public async Task<int> OffeneAlsGeprueftBestaetigenAsync(int inventurId, bool koerperlichGeprueftBestaetigt)
    {
        // The explicit physical-check confirmation is required before even the role is checked.
        if (!koerperlichGeprueftBestaetigt)
            throw new InventurAblaufException(
                "Positionen können nur als „Bestand stimmt\" übernommen werden, wenn ausdrücklich " +
                "bestätigt wird, dass sie körperlich geprüft wurden.");

        // Bulk confirmation needs Teamleiter plus the Pruefen right.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Pruefen, "Bestände sammelbestätigen");

        var inventur = await LadeAsync(inventurId);
        // Uses the count step's permission and target status.
        var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.Zaehlen);
        if (!uebergang.Erlaubt)
            throw new InventurAblaufException(uebergang.Grund);

        var positionen = await _repo.GetInventurPositionenAsync(inventurId)
                    ?? new List<InventurPosition>();
        // Uncounted rows only, including unexpected ones, whose target is 0.
        var offen = positionen.Where(p => !InventurZaehlRegeln.IstGezaehlt(p)).ToList();
        var jetzt = _jetztUtc();
        foreach (var position in offen)
        {
            // Each open row gets Ist equal to Soll, no reason and a fixed comment, all with one
            // timestamp.
            InventurZaehlRegeln.UebernehmeZaehlung(position, position.SollMenge, null,
                "Körperlich geprüft, Bestand stimmt", _benutzerId(), _benutzerName(), jetzt);
            // One write per row; a failure part-way leaves earlier rows confirmed.
            await _repo.UpdateInventurPositionAsync(position);
        }

        // Counters are recomputed once after the loop.
        await KopfzahlenNachfuehrenOderMeldenAsync(inventur, uebergang.Ziel);
        await ProtokolliereAsync(inventur.LagerortId, null,
            LagerplatzHistorieAktion.BestandBestaetigt,
            $"Inventur {inventur.Anzeige}: {offen.Count} Position(en) nach körperlicher Prüfung " +
            "als „Bestand stimmt\" bestätigt");
        // Returns the number of rows confirmed.
        return offen.Count;
    }

    /// <summary>
    /// Release for review has no role check; readiness comes entirely from the planner's obstacle
    /// list.
    /// </summary>
    public async Task<LagerplatzInventur> ZurPruefungFreigebenAsync(int inventurId)
    {
        var inventur = await LadeAsync(inventurId);
        var positionen = await _repo.GetInventurPositionenAsync(inventurId)
                    ?? new List<InventurPosition>();
        // An inventory without rows counts as releasable when the place holds no countable stock.
        var platzLeer = await PlatzLeerOhnePositionenAsync(inventur, positionen);
        var hindernisse = InventurAbschlussPlaner.HindernisseFuerPruefungsfreigabe(
            inventur, positionen, platzLeer);
        // All obstacles travel inside the exception.
        if (hindernisse.Count > 0)
            throw new InventurAblaufException(
                "Die Inventur kann noch nicht zur Prüfung gegeben werden.", hindernisse);

        // Status is set directly, without the state machine.
        inventur.Status = InventurStatus.ZurPruefung;
        inventur.ZurPruefungAm = _jetztUtc();
        await _repo.UpdateInventurAsync(inventur);
        // The text names either an empty place or the header's counters as currently stored.
        await ProtokolliereAsync(inventur.LagerortId, null,
            LagerplatzHistorieAktion.InventurZurPruefung,
            platzLeer
                ? "Inventur " + inventur.Anzeige
                  + " zur Prüfung freigegeben – Lagerplatz leer bestätigt (keine Positionen)"
                : $"Inventur {inventur.Anzeige} zur Prüfung freigegeben " +
                  $"({inventur.PositionenGezaehlt}/{inventur.PositionenGesamt} gezählt, " +
                  $"{inventur.PositionenMitAbweichung} Abweichungen)");
        return inventur;
    }

    /// <summary>Gibt die Inventur von der Prüfung zur Nachbearbeitung zurück.</summary>
    public async Task<LagerplatzInventur> ZurueckweisenAsync(int inventurId, string kommentar)
    {
        // Returning needs Teamleiter plus Pruefen.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Pruefen, "Inventur zurückgeben");
        // A reason is mandatory and checked before loading.
        if (string.IsNullOrWhiteSpace(kommentar))
            throw new InventurAblaufException("Bitte begründen, warum die Inventur zurückgegeben wird.");

        var inventur = await LadeAsync(inventurId);
        // The state machine decides whether returning is allowed and which status follows.
        var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.Zurueckweisen);
        if (!uebergang.Erlaubt)
            throw new InventurAblaufException(uebergang.Grund);

        inventur.Status = uebergang.Ziel;
        // Clears the review timestamp set when released.
        inventur.ZurPruefungAm = null;
        await _repo.UpdateInventurAsync(inventur);
        // The trimmed reason is logged.
        await ProtokolliereAsync(inventur.LagerortId, null,
            LagerplatzHistorieAktion.InventurZurueckgewiesen,
            "Inventur " + inventur.Anzeige + " zur Nachbearbeitung zurückgegeben: " + kommentar.Trim());
        return inventur;
    }

    #endregion

    #region Abschluss

    /// <summary>Prüft, ob die Inventur abschließbar ist und welche Hindernisse vorliegen. Schreibt nichts.</summary>
    public async Task<InventurAbschlussPlan> AbschlussVorschauAsync(int inventurId)
    {
        // Builds the close plan only; no write happens here.
        var inventur = await LadeAsync(inventurId);
        var positionen = await _repo.GetInventurPositionenAsync(inventurId)
                    ?? new List<InventurPosition>();

        // Vaterartikel dürfen nicht als Bestände fortgeschrieben werden. Wir prüfen die Artikel der
        // abweichenden Positionen einmal vorab und reichen das Ergebnis synchron an den reinen
        // Berechner weiter.
        var vaterartikel = new Dictionary<int, bool>();
        // Only counted rows with a difference can lead to postings, so only their products are
        // checked for child articles, each once.
        foreach (var produktId in positionen
            .Where(p => p != null && InventurZaehlRegeln.IstGezaehlt(p) && InventurZaehlRegeln.Differenz(p) != 0)
            .Select(p => p.ProduktId).Distinct())
        {
            vaterartikel[produktId] = await _repo.HatKindArtikelAsync(produktId);
        }

        // Same empty-place rule as the review release.
        var platzLeer = await PlatzLeerOhnePositionenAsync(inventur, positionen);

        // Der aktuelle Bestand wird nur geladen, wenn gezählte, noch nicht gebuchte Positionen
        // ohne Differenz vorliegen.
        IReadOnlyDictionary<int, int>? aktuellerBestand = null;
        // Current stock is loaded only when counted, unbooked rows without difference exist;
        // otherwise null goes to the planner.
        if (positionen.Any(p => p != null && !p.BestandKorrigiert && InventurZaehlRegeln.IstGezaehlt(p)
                                && InventurZaehlRegeln.Differenz(p) == 0))
        {
            aktuellerBestand = (await _repo.GetLagerbestaendeByLagerortAsync(inventur.FirmaId, inventur.LagerortId)
                                ?? new List<Lagerbestand>())
                .Where(b => b != null)
                .GroupBy(b => b.ProduktId)
                .ToDictionary(g => g.Key, g => g.Sum(b => b.BestandMenge));
        }

        // The lookup throws for any product not checked above, so a planner asking outside that
        // set fails loudly instead of reading false.
        return InventurAbschlussPlaner.Erstelle(inventur, positionen,
            id => vaterartikel.TryGetValue(id, out var ja) ? ja
                : throw new InvalidOperationException(
                    $"Der Abschlussplan fragt nach Produkt #{id}, das nicht auf Vaterartikel geprüft wurde."),
            platzLeer, aktuellerBestand);
    }

    /// <summary>Ein Lagerplatz gilt als leer, wenn die Inventur keine Positionen hat und am Platz
    /// kein positiver Bestand außer bei Vaterartikeln liegt.</summary>
    private async Task<bool> PlatzLeerOhnePositionenAsync(
        LagerplatzInventur inventur, IReadOnlyCollection<InventurPosition> positionen)
    {
        // Any position at all means the place is not treated as empty.
        if (positionen.Count > 0)
            return false;

        // Example: stock rows with 0 and with 4 of a parent article still count as empty; 4 of a
        // normal article do not.
        var bestaende = await _repo.GetLagerbestaendeByLagerortAsync(inventur.FirmaId, inventur.LagerortId)
                        ?? new List<Lagerbestand>();
        foreach (var bestand in bestaende.Where(b => b != null && b.BestandMenge > 0))
        {
            // The first positive normal article ends the scan with false.
            if (!await _repo.HatKindArtikelAsync(bestand.ProduktId))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Schließt eine Inventur ab und bucht die Differenzen.
    /// Der Plan wird unmittelbar vor der Buchung noch einmal aus dem Server-Zustand aufgebaut,
    /// damit keine veralteten Mengen gebucht werden.
    /// </summary>
    public async Task<InventurAbschlussErgebnis> AbschliessenAsync(int inventurId)
    {
        // Closing needs Admin plus the Abschliessen right.
        VerlangeRolle(LagerRolle.Admin, InventurRecht.Abschliessen, "Inventur abschließen");
        // Side errors from earlier calls on this instance are dropped so the result lists only
        // this close.
        _begleitfehler.Clear();

        var inventur = await LadeAsync(inventurId);
        // The plan is rebuilt from stored data immediately before posting.
        var plan = await AbschlussVorschauAsync(inventurId);
        // A plan with obstacles returns false with the obstacles joined by spaces; nothing is
        // written.
        if (!plan.IstAbschlussfaehig)
            return new InventurAbschlussErgebnis(
                false,
                string.Join(" ", plan.Hindernisse),
                inventur,
                plan,
                Array.Empty<InventurGebuchteZeile>(),
                _begleitfehler.ToList());

        // One time for posting, header and cycle.
        var jetzt = _jetztUtc();

        // Einkaufspreise für die Bewertung festschreiben; scheitert das Laden, bleibt die Buchung gültig.
        var korrekturen = plan.Korrekturen;
        // Prices are loaded only with a loader and at least one correction.
        if (_preisLader != null && korrekturen.Count > 0)
        {
            try
            {
                // Each product id is asked for once; a null answer becomes an empty dictionary.
                var preise = await _preisLader(korrekturen.Select(k => k.ProduktId).Distinct().ToList())
                             ?? new Dictionary<int, Kampagne.ProduktPreisNetto>();
                // Corrections with a valuable price get it as EkNetto; all others get null.
                korrekturen = korrekturen.Select(k =>
                {
                    return (preise.TryGetValue(k.ProduktId, out var pp) && Kampagne.InventurBewertung.IstBewertbar(pp))
                        ? k with { EkNetto = pp.EkNetto }
                        : k with { EkNetto = null };
                }).ToList();
            }
            catch (Exception ex)
            {
                // On failure the unpriced corrections are posted and the reason is reported as a
                // side error.
                _begleitfehler.Add("Einkaufspreise konnten nicht geladen werden – Bewertung nicht festgeschrieben: "
                                   + ex.Message);
            }
        }

        // One posting call carries company, inventory, place, corrections, user and time.
        var ergebnis = await _repo.BucheInventurdifferenzenAsync(new InventurBuchungsAuftrag(
            inventur.FirmaId, inventur.Id, inventur.Anzeige, inventur.LagerortId,
            korrekturen, _benutzerId(), _benutzerName(), jetzt));
        // A failed posting stores the error on the header instead of throwing.
        if (!ergebnis.Erfolgreich)
        {
            // A missing error text gets a generic message.
            var fehlertext = ergebnis.Fehler ?? "Unbekannter Fehler beim Buchen.";
            // Saving the error state may itself fail; that is only traced and reported.
            try
            {
                inventur.AbschlussFehler = fehlertext;
                inventur.AbschlussVersuchtAm = jetzt;
                await _repo.UpdateInventurAsync(inventur);
                // History states how many rows were posted and whether the repository rolled back
                // completely.
                await ProtokolliereAsync(
                    inventur.LagerortId,
                    null,
                    LagerplatzHistorieAktion.InventurAbschlussFehlgeschlagen,
                    $"Inventur {inventur.Anzeige}: Abschluss fehlgeschlagen – {fehlertext} " +
                    $"({ergebnis.Gebucht.Count} von {plan.Korrekturen.Count} Positionen gebucht" +
                    (ergebnis.WarAtomar ? ", vollständig zurückgerollt)" : ")"));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[Inventur] Fehlerzustand der Inventur {inventur.Id} konnte nicht " +
                    $"gespeichert werden: {ex.Message}");
                // The caller learns that the header does not show the failure.
                _begleitfehler.Add("Der Fehlerzustand konnte nicht am Inventurkopf gespeichert werden: " +
                                   ex.Message);
            }

            // The result carries the rows already posted, so a partial posting is visible.
            return new InventurAbschlussErgebnis(
                false,
                fehlertext,
                inventur,
                plan,
                ergebnis.Gebucht,
                _begleitfehler.ToList());
        }

        // The posting succeeded even when the valuation could not be stored; the caller gets a
        // side error.
        if (ergebnis.BewertungNichtGespeichert)
        {
            _begleitfehler.Add("Bewertung nicht festgeschrieben: Migration 247 fehlt oder die Spalte "
                               + "ek_netto_gebucht ist nicht schreibbar – Wertzahlen werden live gerechnet.");
        }

        // Die Historie kommt aus den tatsächlich gebuchten Zeilen.
        foreach (var geBucht in ergebnis.Gebucht)
            await ProtokolliereAsync(
                geBucht.LagerortId,
                geBucht.ProduktId,
                LagerplatzHistorieAktion.InventurDifferenzGebucht,
                $"Inventur {inventur.Anzeige}: Bestand {geBucht.BestandVorher} → {geBucht.BestandNachher} " +
                $"({(geBucht.Delta > 0 ? "+" : "")}{geBucht.Delta})",
                alteMenge: geBucht.BestandVorher,
                neueMenge: geBucht.BestandNachher,
                zusatzinfo: $"inventur_id={inventur.Id};position_id={geBucht.PositionId};" +
                            $"bewegung_id={geBucht.BewegungId}");

        // Hat die Buchung den Kopf bereits atomar abgeschlossen, wird er nur nachgelesen;
        // andernfalls wird der Abschluss hier am Kopf geschrieben.
        if (ergebnis.KopfAtomarAbgeschlossen)
        {
            // When the repository closed the header itself it is reread, and a status other than
            // Abgeschlossen stops the method.
            inventur = await LadeAsync(inventurId);
            if (inventur.Status != InventurStatus.Abgeschlossen)
                throw new InventurAblaufException(
                    "Der bestätigte Inventurabschluss konnte nicht nachgelesen werden.");
        }
        else
        {
            // Otherwise the header is closed here with closer data and time.
            inventur.Status = InventurStatus.Abgeschlossen;
            inventur.AbgeschlossenAm = jetzt;
            inventur.AbgeschlossenVon = _benutzerId();
            inventur.AbgeschlossenVonName = _benutzerName();
            // Prüfer nur ergänzen: ein schon gesetzter Prüfer wird nicht überschrieben.
            inventur.GeprueftVon ??= _benutzerId();
            // An empty or whitespace reviewer name is filled with the closer's name.
            if (string.IsNullOrWhiteSpace(inventur.GeprueftVonName))
                inventur.GeprueftVonName = _benutzerName();
            // A review time already set is kept.
            inventur.GeprueftAm ??= jetzt;
            // Clears an error left by an earlier failed attempt.
            inventur.AbschlussFehler = "";
            await _repo.UpdateInventurAsync(inventur);
        }
        // Cycle dates are written after closing; failures there only add a side error.
        await ZyklusFortschreibenAsync(inventur, jetzt);

        // Summary numbers come from the plan built before posting.
        var z = plan.Zusammenfassung;
        await ProtokolliereAsync(inventur.LagerortId, null,
            LagerplatzHistorieAktion.InventurAbgeschlossen,
            $"Inventur {inventur.Anzeige} abgeschlossen: {z.Gezaehlt}/{z.PositionenGesamt} gezählt, " +
            $"{z.MitDifferenz} Abweichungen ({z.Mehrbestaende} Mehr / {z.Fehlbestaende} Fehl), " +
            $"{ergebnis.Gebucht.Count} Differenzbuchung(en)");

        // Successful result with posted rows and any side errors.
        return new InventurAbschlussErgebnis(true, null, inventur, plan, ergebnis.Gebucht,
            _begleitfehler.ToList());
    }

    /// <summary>
    /// Bricht eine Inventur ab, ohne den Bestand zu verändern – nur solange noch nichts gebucht wurde,
    /// denn sonst wären die Buchungen ohne Rücknahmespur verwaist.
    /// </summary>
    public async Task<LagerplatzInventur> StornierenAsync(int inventurId, string? grund = null)
    {
        // Cancelling needs Admin plus the Stornieren right.
        VerlangeRolle(LagerRolle.Admin, InventurRecht.Stornieren, "Inventur stornieren");

        var inventur = await LadeAsync(inventurId);
        // The state machine decides whether cancelling is allowed.
        var uebergang = InventurStatusMaschine.Pruefe(inventur.Status, InventurSchritt.Stornieren);
        if (!uebergang.Erlaubt)
            throw new InventurAblaufException(uebergang.Grund);

        var positionen = await _repo.GetInventurPositionenAsync(inventurId) ?? new List<InventurPosition>();
        // Any posted row blocks cancelling, because its stock change would remain without a
        // reverse entry.
        var gebucht = positionen.Count(p => p.BestandKorrigiert);
        if (gebucht > 0)
            throw new InventurAblaufException(
                $"Diese Inventur hat bereits {gebucht} Differenz(en) gebucht und kann nicht " +
                "storniert werden. Bestandskorrekturen müssen als eigener Vorgang zurückgenommen werden.");

        // Status is set directly to Storniert; closer fields record who cancelled and when.
        inventur.Status = InventurStatus.Storniert;
        inventur.AbgeschlossenAm = _jetztUtc();
        inventur.AbgeschlossenVon = _benutzerId();
        inventur.AbgeschlossenVonName = _benutzerName();
        await _repo.UpdateInventurAsync(inventur);
        // The reason is appended to history when it has text.
        await ProtokolliereAsync(inventur.LagerortId, null,
            LagerplatzHistorieAktion.InventurStorniert,
            "Inventur " + inventur.Anzeige + " storniert – Bestände unverändert" +
            (string.IsNullOrWhiteSpace(grund) ? "" : " – " + grund));
        return inventur;
    }

    #endregion

    #region Inventurplan & Vorbereitung

    /// <summary>Welche Lagerplätze sind anhand ihres Rhythmus schon zu zählen?</summary>
    public async Task<System.Collections.Generic.IReadOnlyList<InventurFaelligkeit>>
        FaelligeLagerplaetzeAsync(DateTime? heute = null)
    {
        // Lists places due by their cycle for the current company.
        var firmaId = _firmaId();
        var orte = await _repo.GetLagerorteAsync(firmaId);
        // Places with a running inventory are collected so the plan can leave them out.
        var laufend = (await _repo.GetOffeneInventurenAsync() ?? new List<LagerplatzInventur>())
            .Where(i => !InventurStatusMaschine.IstEndzustand(i.Status))
            .Select(i => i.LagerortId).ToHashSet();

        // The check date defaults to the service clock.
        return LagerplatzInventurPlan.Faellige(orte, heute ?? _jetztUtc(), id => laufend.Contains(id));
    }

    /// <summary>
    /// Setzt Letzte und Nächste Inventur eines Lagerplatzes nach einem Abschluss fort.
    /// „Letzte Inventur" ist das Datum des Abschlusses.
    /// </summary>
    private async Task ZyklusFortschreibenAsync(LagerplatzInventur inventur, DateTime jetzt)
    {
        // Everything here is caught, because the inventory is already closed when this runs.
        try
        {
            var orte = await _repo.GetLagerorteAsync(inventur.FirmaId);
            var platz = orte?.FirstOrDefault(l => l.Id == inventur.LagerortId);
            // A place no longer found is skipped without a side error.
            if (platz == null) return;

            // Last date is the close time; the next date derives from it and the place's interval.
            platz.LetzteInventur = jetzt;
            platz.NaechsteInventur =
                LagerplatzInventurPlan.NaechsterTermin(jetzt, platz.InventurIntervallTage);
            await _repo.UpdateLagerort(platz);
        }
        catch (Exception ex)
        {
            // Die Inventur ist gebucht, gescheitert ist nur der Zähltermin – der Begleitfehler
            // verschweigt nicht, dass der Lagerplatz in der Fälligkeitsliste stehen bleibt.
            System.Diagnostics.Trace.WriteLine(
                $"[Inventur] Zähltermin des Lagerplatzes {inventur.LagerortId} " +
                $"konnte nicht fortgeschrieben werden: {ex.Message}");
            // Reported as a side error so the close result shows the place stays due.
            _begleitfehler.Add(
                $"Zähltermin des Lagerplatzes {inventur.LagerortId}: {ex.Message}");
        }
    }

    /// <summary>Vorbereitungsprüfung zum Start (siehe <see cref="InventurVorbereitung"/>).</summary>
    public async Task<InventurVorbereitungErgebnis> VorbereitungPruefenAsync(int lagerortId)
    {
        // Stock of the place for the current company; negative rows are excluded, zero rows kept.
        var bestaende = await _repo.GetLagerbestaendeByLagerortAsync(_firmaId(), lagerortId)
                        ?? new List<Lagerbestand>();
        var zeilenRoh = bestaende.Where(b => b != null && b.BestandMenge >= 0).ToList();

        // Die Artikel werden hier einmal vorab auf Vaterartikel geprüft: die reine Prüfung liest
        // das Ergebnis synchron.
        var vaterartikel = new Dictionary<int, bool>();
        // Each product is checked once for child articles so the preparation check can read the
        // result synchronously.
        foreach (var produktId in zeilenRoh.Select(b => b.ProduktId).Distinct())
            vaterartikel[produktId] = await _repo.HatKindArtikelAsync(produktId);

        var produkte = new Dictionary<int, Produkt>();
        // True only after a successful product load; a failure leaves it false so rows are not
        // reported as checked.
        bool stammdaten = false;
        if (_produktLader != null)
        {
            try
            {
                // Loader failures are traced and preparation continues without master data.
                var liste = await _produktLader();
                // For duplicate ids the first product wins.
                foreach (var p in liste ?? Array.Empty<Produkt>())
                    if (p?.ProduktID is int id && !produkte.ContainsKey(id)) produkte[id] = p;
                stammdaten = true;
            }
            catch (Exception ex)
            {
                // Sage nicht, der Artikel sei „gut" – ungeprüft ist ungeprüft.
                System.Diagnostics.Trace.WriteLine("[Inventur] Vorbereitung ohne Stammdaten: " + ex.Message);
            }
        }

        // Each stock row becomes one preparation row; missing master data gives null fields and
        // false for service.
        return InventurVorbereitung.Pruefe(zeilenRoh.Select(b =>
        {
            // Products not in the loaded list keep p null.
            produkte.TryGetValue(b.ProduktId, out var p);
            return new InventurVorbereitungZeile(
                b.ProduktId, p?.ArtikelNr, p?.Bezeichnung, p?.EAN, p?.Barcode, p?.Einheit,
                p?.IstDienstleistung ?? false,
                vaterartikel.TryGetValue(b.ProduktId, out var ja) && ja,
                b.ReserviertMenge, b.BestelltMenge ?? 0);
        }), stammdaten);
    }

    /// <summary>Prüft, ob eine Lagerbuchung am Lagerort jetzt erlaubt ist (siehe <see cref="InventurSperre"/>).</summary>
    public async Task<InventurSperrErgebnis> PruefeSperreAsync(int lagerortId, LagerVorgang vorgang)
    {
        // The lock rule decides from the place, operation and all open inventories.
        var offene = await _repo.GetOffeneInventurenAsync();
        return InventurSperre.Pruefe(lagerortId, vorgang, offene);
    }

    /// <summary>Wie <see cref="PruefeSperreAsync"/>, wirft aber bei einer Sperre eine Ausnahme.</summary>
    public async Task EnsureNichtGesperrtAsync(int lagerortId, LagerVorgang vorgang)
    {
        // Throws with the lock message so posting code can guard itself in one call.
        var sperre = await PruefeSperreAsync(lagerortId, vorgang);
        if (sperre.IstGesperrt)
            throw new InventurAblaufException(sperre.Meldung);
    }

    #endregion

    #region Interna

    /// <summary>
    /// Every header load goes through here, which adds the company check.
    /// </summary>
    private async Task<LagerplatzInventur> LadeAsync(int inventurId)
    {
        var inventur = await _repo.GetInventurAsync(inventurId)
                       ?? throw new InventurAblaufException("Inventur nicht gefunden.");
        var firmaId = _firmaId();
        // A header of another company is a rights error, not a missing record.
        if (inventur.FirmaId != firmaId)
            throw new InventurBerechtigungException("Diese Inventur gehört zu einer anderen Firma.");
        return inventur;
    }

    /// <summary>
    /// Verbirgt Sollmengen in der Historie, solange sie nach Blindzählung und Status nicht
    /// sichtbar sein dürfen.
    /// </summary>
    private static bool SollInHistorieVerbergen(LagerplatzInventur inventur)
        => !InventurSollSicht.DarfSollSehen(inventur.Blindzaehlung, inventur.Status, rechtSollSehen: false);

    /// <summary>
    /// Ensures a position belongs to the header by id and company.
    /// </summary>
    private static void EnsureGleicheInventur(LagerplatzInventur inventur, InventurPosition position)
    {
        if (position.InventurId != inventur.Id || position.FirmaId != inventur.FirmaId)
            throw new InventurBerechtigungException("Die Position gehört nicht zu dieser Inventur.");
    }

    /// <summary>
    /// Führt die Zählkopfzahlen nach – ließ sich der Zustand der Inventur nicht verändern,
    /// weil jemand anderes zugleich geschrieben hat, wird nicht blind übernommen, sondern
    /// der echte Zustand gemeldet.
    /// </summary>
    private async Task KopfzahlenNachfuehrenOderMeldenAsync(
        LagerplatzInventur inventur, InventurStatus neuerStatus)
    {
        // Normal case: counters and status written together.
        if (await KopfzahlenNachfuehrenAsync(inventur, neuerStatus))
            return;

        // On failure the header is reread to name its real state in the message.
        var aktuell = await _repo.GetInventurAsync(inventur.Id);
        var zustand = aktuell == null
            ? "gelöscht"
            : InventurTexte.StatusLabel(aktuell.Status);
        // The position is already saved; only the header effect is lost, which the message says.
        throw new InventurAblaufException(
            $"Die Inventur {inventur.Anzeige} hat den Zustand gewechselt ({zustand}), " +
            "während gezählt wurde. Die Zählung ist gespeichert, wirkt sich aber nicht mehr " +
            "auf diesen Vorgang aus. Bitte die Inventur neu laden.");
    }

    /// <summary>Führt die Zählkopfzahlen nach (Gesamt/Gezählt/Abweichung/Status) – aus den Positionen.</summary>
    private async Task<bool> KopfzahlenNachfuehrenAsync(LagerplatzInventur inventur, InventurStatus neuerStatus)
    {
        // Counters are always recomputed from all positions, not incremented.
        var positionen = await _repo.GetInventurPositionenAsync(inventur.Id) ?? new List<InventurPosition>();
        var zusammenfassung = InventurZusammenfassung.Aus(positionen);
        var alterStatus = inventur.Status;
        // The locally held status is passed as the expected old status; a false result is what the
        // caller treats as a concurrent status change.
        var ergebnis = await _repo.UpdateInventurKopfzahlenAsync(inventur.Id, alterStatus, neuerStatus,
            zusammenfassung.PositionenGesamt,
            zusammenfassung.Gezaehlt,
            zusammenfassung.MitDifferenz);
        // The local header is updated only after the stored update succeeded.
        if (ergebnis)
        {
            inventur.PositionenGesamt = zusammenfassung.PositionenGesamt;
            inventur.PositionenGezaehlt = zusammenfassung.Gezaehlt;
            inventur.PositionenMitAbweichung = zusammenfassung.MitDifferenz;
            inventur.Status = neuerStatus;
        }
        return ergebnis;
    }

    /// <summary>Protokolliert einen Vorgang in der Lagerplatz-Historie.</summary>
    private async Task ProtokolliereAsync(
        int lagerortId,
        int? produktId,
        LagerplatzHistorieAktion aktion,
        string kommentar,
        int? alteMenge = null,
        int? neueMenge = null,
        string zusatzinfo = "")
    {
        // History writes never abort the calling step.
        try
        {
            // Company, user and time come from the delegates at write time, not from the header.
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
                Zusatzinfo = zusatzinfo ?? "",
            });
        }
        catch (Exception ex)
        {
            // Ein fehlender Historieneintrag bricht den Vorgang nicht ab; er wird als Begleitfehler gemeldet.
            System.Diagnostics.Trace.WriteLine(
                $"[Inventur] Historieneintrag ({aktion}) konnte nicht geschrieben werden: {ex.Message}");
            // Failed entries are reported with their action name.
            _begleitfehler.Add($"Historieneintrag „{aktion}“: {ex.Message}");
        }
    }

    #endregion
}
