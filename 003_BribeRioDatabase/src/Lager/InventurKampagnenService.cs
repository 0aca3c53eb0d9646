/*
 * Runs a yearly inventory campaign over a set of storage places. It creates a campaign with its
 * scope, releases places by starting one counting session per place through InventurService and
 * binding each session exclusively to the campaign, and adopts existing single sessions. It also
 * maintains the team, shelf assignments and responsible user, and cancels, closes or reopens the
 * campaign. Most changing methods follow one order: VerlangeRolle checks role and optional right,
 * LadeKampagneAsync loads the campaign, PruefeSchritt asks the campaign status machine whether the
 * step is allowed, then the repository writes and a log entry is attempted. Read paths collect
 * places, assignments, session heads and open positions and hand them to
 * InventurKampagnenKennzahlen.Berechne. Company, user, role, clock and the optional loaders are
 * delegates, so each call reads them fresh.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager.Inventur;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.Database.Lager;

/// <summary>
/// Inventur-Kampagne (Jahres-Inventur) – Anlegen, Umfang, Freigabe der Lagerplätze, Übernahme von Einzelinventuren,
/// Team, Protokoll und Abschluss.
/// </summary>
public sealed class InventurKampagnenService : IInventurKampagnenService
{
    /// <summary>
    /// Central data access: every read and write of campaigns, places, assignments, team, log and
    /// positions goes through this repository.
    /// </summary>
    private readonly ILagerRepository _repo;
    /// <summary>
    /// Used only to start a session for a place, or to find the running one after a failure, during
    /// release.
    /// </summary>
    private readonly InventurService _inventur;
    /// <summary>
    /// Read on every use rather than captured once, so the service follows whichever company is
    /// current when a method runs.
    /// </summary>
    private readonly Func<int> _firmaId;
    /// <summary>
    /// The signed-in user's id. Guid.Empty is treated as "no user": it yields an empty team list
    /// without a user loader and a null BenutzerId in log entries.
    /// </summary>
    private readonly Func<Guid> _benutzerId;
    private readonly Func<string?> _benutzerName;
    /// <summary>
    /// Returns the current role. VerlangeRolle compares it against a minimum by enum order before
    /// any protected action.
    /// </summary>
    private readonly Func<LagerRolle> _rolle;
    /// <summary>
    /// All timestamps (creation, assignment, log, live view) come from this clock, so tests can
    /// supply a fixed time.
    /// </summary>
    private readonly Func<DateTime> _jetztUtc;
    /// <summary>
    /// Optional. When null, AktiveBenutzerLadenAsync falls back to the signed-in user alone.
    /// </summary>
    private readonly Func<Task<IReadOnlyList<BenutzerFirma>>>? _benutzerLader;
    /// <summary>
    /// Optional. When null, WertzahlenLadenAsync returns the not-available view without touching
    /// the repository.
    /// </summary>
    private readonly Func<IEnumerable<int>, Task<IReadOnlyDictionary<int, ProduktPreisNetto>>>? _preisLader;
    /// <summary>
    /// Optional. When null, LiveLadenAsync returns the not-available view.
    /// </summary>
    private readonly Func<Task<IReadOnlyList<ZaehlbogenStand>>>? _standLader;
    /// <summary>
    /// Optional. When null, AnZaehlgeraeteSendenAsync returns the not-available result, but only
    /// after its role and step checks have passed.
    /// </summary>
    private readonly Func<IReadOnlyList<InventurCloudBogen>, IProgress<int>?, Task<InventurCloudSendeErgebnis>>? _cloudSender;
    /// <summary>
    /// Optional fine-grained right check. When null, only the role check in VerlangeRolle applies.
    /// </summary>
    private readonly Func<InventurRecht, bool>? _recht;

    /// <summary>
    /// Six dependencies are required and throw ArgumentNullException when null. The clock defaults
    /// to DateTime.UtcNow; the other five optional delegates stay null, and the methods that use
    /// them then report the feature as not available.
    /// </summary>
    public InventurKampagnenService(ILagerRepository repo, InventurService inventur,
        Func<int> firmaIdProvider, Func<Guid> benutzerIdProvider, Func<string?> benutzerNameProvider,
        Func<LagerRolle> rolleProvider, Func<DateTime>? jetztUtcProvider = null,
        Func<Task<IReadOnlyList<BenutzerFirma>>>? benutzerLader = null,
        Func<IEnumerable<int>, Task<IReadOnlyDictionary<int, ProduktPreisNetto>>>? preisLader = null,
        Func<Task<IReadOnlyList<ZaehlbogenStand>>>? standLader = null,
        Func<IReadOnlyList<InventurCloudBogen>, IProgress<int>?, Task<InventurCloudSendeErgebnis>>? cloudSender = null,
        Func<InventurRecht, bool>? rechtGeber = null)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _inventur = inventur ?? throw new ArgumentNullException(nameof(inventur));
        _firmaId = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        _benutzerId = benutzerIdProvider ?? throw new ArgumentNullException(nameof(benutzerIdProvider));
        _benutzerName = benutzerNameProvider ?? throw new ArgumentNullException(nameof(benutzerNameProvider));
        _rolle = rolleProvider ?? throw new ArgumentNullException(nameof(rolleProvider));
        // The default clock is UTC, matching the field's meaning; local time would shift log and
        // assignment timestamps.
        _jetztUtc = jetztUtcProvider ?? (() => DateTime.UtcNow);
        _benutzerLader = benutzerLader;
        _preisLader = preisLader;
        _standLader = standLader;
        _cloudSender = cloudSender;
        _recht = rechtGeber;
    }

    // ---------------------------------------------------------------- Laden

    public async Task<InventurJahresAnsicht> JahrLadenAsync(int jahr)
    {
        // Builds the year view from the sessions whose key date falls in the year, the list of
        // years that have sessions and, when the campaign tables can be read, one key-figure state
        // per campaign of that year.
        var firmaId = _firmaId();
        // The range runs from January 1 of jahr to January 1 of the following year; how the
        // repository treats the upper bound is its own rule.
        var von = new DateTime(jahr, 1, 1);
        var sitzungenDesJahres = await _repo.GetInventurenNachStichtagAsync(von, von.AddYears(1)) ?? [];
        var jahreMitSitzungen = await _repo.GetInventurJahreAsync() ?? [];

        var verfuegbar = true;
        List<InventurKampagne> kampagnen;
        // Loading campaigns is the probe for the campaign tables. If it throws
        // InventurKampagnenNichtVerfuegbarException, the view still shows the year's sessions,
        // with no campaigns and verfuegbar set to false, instead of failing.
        try
        {
            kampagnen = await _repo.GetInventurKampagnenAsync() ?? [];
        }
        catch (InventurKampagnenNichtVerfuegbarException)
        {
            kampagnen = [];
            verfuegbar = false;
        }

        // Campaigns are filtered in memory by their Jahr field, not by the session date range.
        var desJahres = kampagnen.Where(k => k.Jahr == jahr).ToList();
        var staende = new List<InventurKampagnenStand>();
        var alleZuordnungen = new List<InventurKampagneSitzung>();

        if (verfuegbar)
        {
            // Assignments are fetched for every session of the year, whichever campaign they
            // belong to. This lets the overview mark sessions that are bound to any campaign.
            alleZuordnungen.AddRange(await _repo.GetInventurKampagneSitzungenFuerInventurenAsync(
                sitzungenDesJahres.Select(s => s.Id)) ?? []);

            // Figures are computed only when the year has campaigns; otherwise staende stays empty
            // and only the session-based overview is built.
            if (desJahres.Count > 0)
            {
                var ids = desJahres.Select(k => k.Id).ToList();
                var umfang = await _repo.GetInventurKampagnePlaetzeAsync(ids) ?? [];
                var zuordnungen = await _repo.GetInventurKampagneSitzungenAsync(ids) ?? [];
                // These campaign assignments may repeat ones already added by session id. The
                // GroupBy on Id before Baue keeps the first of each, so every assignment counts
                // once.
                alleZuordnungen.AddRange(zuordnungen);
                // Session heads of the year serve as known heads; only assigned sessions outside
                // the year's date range are loaded one by one.
                var koepfe = await KoepfeAsync(zuordnungen, sitzungenDesJahres);
                // Positions are loaded only for assigned sessions that are not in an end state.
                var positionen = await OffenePositionenAsync(zuordnungen, koepfe);
                // Expected position count per place id. A null result becomes an empty dictionary
                // so Berechne never sees null.
                var erwartet = await _repo.GetInventurPositionenJeLagerortAsync(firmaId) ?? new Dictionary<int, int>();
                var lagerorte = await _repo.GetLagerorteAsync(firmaId) ?? [];
                staende = desJahres
                    .Select(k => InventurKampagnenKennzahlen.Berechne(k, umfang, zuordnungen, koepfe, lagerorte, erwartet, positionen))
                    .ToList();
            }
        }

        var frage = InventurJahresUebersicht.Baue(jahr, staende, sitzungenDesJahres, alleZuordnungen
            .GroupBy(z => z.Id).Select(g => g.First()));

        // Years with sessions and years with campaigns are merged, and the current UTC year from
        // the injected clock is passed as well. With no data at all, only that year is available
        // as input.
        var jahre = InventurJahresUebersicht.Jahre(jahreMitSitzungen.Concat(kampagnen.Select(k => k.Jahr)),
            _jetztUtc().Year);
        return new InventurJahresAnsicht(jahr, jahre, frage, verfuegbar);
    }

    /// <summary>
    /// Computes the key figures of one campaign the same way JahrLadenAsync does, but for a single
    /// id. It throws InventurAblaufException when the campaign does not exist.
    /// </summary>
    public async Task<InventurKampagnenStand> KampagneLadenAsync(int kampagneId)
    {
        var firmaId = _firmaId();
        var kampagne = await LadeKampagneAsync(kampagneId);
        var umfang = await _repo.GetInventurKampagnePlaetzeAsync(new[] { kampagneId }) ?? [];
        var zuordnungen = await _repo.GetInventurKampagneSitzungenAsync(new[] { kampagneId }) ?? [];

        // The campaign's year selects the session range used as known heads, so sessions from that
        // year need no extra lookup.
        var von = new DateTime(kampagne.Jahr, 1, 1);
        var sitzungenDesJahres = await _repo.GetInventurenNachStichtagAsync(von, von.AddYears(1)) ?? [];
        var koepfe = await KoepfeAsync(zuordnungen, sitzungenDesJahres);
        var positionen = await OffenePositionenAsync(zuordnungen, koepfe);
        var erwartet = await _repo.GetInventurPositionenJeLagerortAsync(firmaId) ?? new Dictionary<int, int>();
        var lagerorte = await _repo.GetLagerorteAsync(firmaId) ?? [];

        return InventurKampagnenKennzahlen.Berechne(kampagne, umfang, zuordnungen, koepfe, lagerorte, erwartet, positionen);
    }

    // ------------------------------------------------------------- Auswahl

    public async Task<InventurUmfangAuswahl> UmfangAuswahlLadenAsync()
    {
        // Lists the places that can be put into scope, together with the expected position count
        // per place.
        var firmaId = _firmaId();
        IEnumerable<LagerOrt>? alle = await _repo.GetLagerorteAsync(firmaId);
        // Null entries and archived places are dropped, matching the archived check that
        // PruefeLagerplaetzeAsync applies when a campaign is created or extended.
        var orte = (alle ?? Array.Empty<LagerOrt>()).Where(o => o != null && o.LagerplatzStatusEnum != LagerplatzStatus.Archiviert).ToList();
        var erwartet = await _repo.GetInventurPositionenJeLagerortAsync(firmaId) ?? new Dictionary<int, int>();
        return new InventurUmfangAuswahl(orte, erwartet);
    }

    // ----------------------------------------------------------- Anlegen usw.

    public async Task<InventurKampagne> AnlegenAsync(InventurKampagnenAnlage anlage)
    {
        // Validation, permission and scope checks all run before the first insert, so a rejected
        // call writes nothing.
        if (anlage == null) throw new ArgumentNullException(nameof(anlage));
        // Requires at least Teamleiter and, when a right check is configured, the Starten right.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Starten, "Inventur-Kampagne anlegen");

        // A null name counts as empty. Leading and trailing spaces are removed before the length
        // rules: blank is refused and more than 200 characters is refused.
        var bezeichnung = (anlage.Bezeichnung ?? "").Trim();
        if (bezeichnung.Length == 0) throw new InventurAblaufException("Bitte eine Bezeichnung für die Inventur angeben.");
        if (bezeichnung.Length > 200) throw new InventurAblaufException("Die Bezeichnung darf höchstens 200 Zeichen lang sein.");

        // Duplicate ids collapse, e.g. 5,5,7 becomes 5,7, so the scope and the logged count hold
        // each place once.
        var ids = (anlage.LagerortIds ?? Array.Empty<int>()).Distinct().ToList();
        if (ids.Count == 0) throw new InventurAblaufException("Bitte mindestens einen Lagerplatz in den Umfang aufnehmen.");
        // Every id must exist for the company and must not be archived; otherwise the whole
        // creation is refused.
        await PruefeLagerplaetzeAsync(ids);

        // Resolves the responsible user. See VerantwortlichBestimmenAsync for the cases where none
        // is given, where the user is not active, or where the user list cannot be loaded.
        var verantwortlich = await VerantwortlichBestimmenAsync(anlage.VerantwortlichVon);
        var jetzt = _jetztUtc();
        // The key date keeps only its date part. A new campaign always starts in Vorbereitung and
        // moves to Laufend only once sessions are bound to it.
        var kampagne = await _repo.InsertInventurKampagneAsync(new InventurKampagne
        {
            FirmaId = _firmaId(),
            Bezeichnung = bezeichnung,
            InventurTyp = anlage.Typ,
            Stichtag = anlage.Stichtag.Date,
            Status = InventurKampagneStatus.Vorbereitung,
            Blindzaehlung = anlage.Blindzaehlung,
            VerantwortlichVon = verantwortlich.BenutzerId,
            VerantwortlichVonName = verantwortlich.Name,
            AngelegtAm = jetzt,
            AngelegtVon = _benutzerId(),
            AngelegtVonName = _benutzerName(),
            Bemerkung = (anlage.Bemerkung ?? "").Trim(),
        });

        // The campaign row is already stored at this point. Any failure while storing its places
        // is wrapped in InventurUmfangNichtGespeichertException, which carries the new campaign id
        // and the original exception.
        try
        {
            await _repo.InsertInventurKampagnePlaetzeAsync(ids.Select(id => new InventurKampagnePlatz
            {
                FirmaId = kampagne.FirmaId,
                KampagneId = kampagne.Id,
                LagerortId = id,
                AufgenommenAm = jetzt,
            }));
        }
        catch (Exception ex)
        {
            // Die Inventur ist angelegt, der Umfang aber nicht: deutlich melden, mit dem Hinweis, wie er nachzutragen ist.
            throw new InventurUmfangNichtGespeichertException(kampagne.Id,
                $"Die Inventur „{bezeichnung}“ ist angelegt, ihr Umfang aber nicht vollständig gespeichert ({ex.Message}). " +
                "Erneut „Anlegen“ trägt den Umfang nach — es entsteht keine zweite Inventur.", ex);
        }

        // The creation log records the transition into Vorbereitung and the number of distinct
        // places in the scope.
        var anlegenEintrag = NeuerEintrag(kampagne, InventurKampagneProtokollAktion.Angelegt, null, InventurKampagneStatus.Vorbereitung);
        anlegenEintrag.Anzahl = ids.Count;
        // If the log write fails for any reason other than a missing log table, this throws even
        // though campaign and scope are stored. The exception carries the campaign id.
        WirfWennNichtGespeichert(await ProtokollierenAsync(anlegenEintrag, "Anlegen"), kampagne.Id);
        return kampagne;
    }

    public async Task UmfangHinzufuegenAsync(int kampagneId, IEnumerable<int> lagerortIds)
    {
        // Adding to the scope needs the same role and right as creating a campaign. The status
        // machine must allow UmfangAendern.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Starten, "Umfang der Inventur-Kampagne ändern");
        var kampagne = await LadeKampagneAsync(kampagneId);
        PruefeSchritt(kampagne, InventurKampagneSchritt.UmfangAendern);

        // An empty or null list returns without writing, but only after the role, load and step
        // checks have run.
        var ids = (lagerortIds ?? Enumerable.Empty<int>()).Distinct().ToList();
        if (ids.Count == 0) return;
        // New ids are checked for existence and archive state. This method writes no log entry.
        await PruefeLagerplaetzeAsync(ids);

        var jetzt = _jetztUtc();
        await _repo.InsertInventurKampagnePlaetzeAsync(ids.Select(id => new InventurKampagnePlatz
        {
            FirmaId = kampagne.FirmaId,
            KampagneId = kampagneId,
            LagerortId = id,
            AufgenommenAm = jetzt,
        }));
    }

    public async Task UmfangEntfernenAsync(int kampagneId, IEnumerable<int> lagerortIds)
    {
        // The campaign is loaded and checked for the UmfangAendern step before the ids are
        // examined.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Starten, "Umfang der Inventur-Kampagne ändern");
        PruefeSchritt(await LadeKampagneAsync(kampagneId), InventurKampagneSchritt.UmfangAendern);
        var ids = (lagerortIds ?? Enumerable.Empty<int>()).Distinct().ToList();
        if (ids.Count == 0) return;

        var zuordnungen = await _repo.GetInventurKampagneSitzungenAsync(new[] { kampagneId }) ?? [];
        // A place with any assignment is kept in the scope, whatever that session's status, even a
        // cancelled one.
        var mitSitzung = ids.Where(id => zuordnungen.Any(z => z.LagerortId == id)).ToList();
        if (mitSitzung.Count > 0)
        {
            var orte = await LagerorteAsync();
            // The error lists display names, falling back to "Lagerplatz #id" for unknown ids, and
            // also carries the list of names.
            var namen = mitSitzung.Select(id => Name(orte, id)).ToList();
            throw new InventurAblaufException("Diese Lagerplätze haben bereits eine Sitzung und bleiben im Umfang: " + string.Join(", ", namen),
                namen);
        }

        await _repo.DeleteInventurKampagnePlaetzeAsync(kampagneId, ids);
    }

    public async Task<InventurKampagne> StornierenAsync(int kampagneId, string? grund)
    {
        // Cancelling needs Admin and the Stornieren right, a stricter requirement than the
        // Teamleiter-level actions.
        VerlangeRolle(LagerRolle.Admin, InventurRecht.Stornieren, "Inventur-Kampagne stornieren");
        var kampagne = await LadeKampagneAsync(kampagneId);
        PruefeSchritt(kampagne, InventurKampagneSchritt.Stornieren);

        var zuordnungen = await _repo.GetInventurKampagneSitzungenAsync(new[] { kampagneId }) ?? [];
        // Only a campaign without any session assignment can be cancelled. Once sessions exist,
        // they must be cancelled one by one instead.
        if (zuordnungen.Count > 0)
            throw new InventurAblaufException("Die Kampagne hat bereits Sitzungen und kann nicht storniert werden. " +
                "Stornieren Sie stattdessen die einzelnen Sitzungen.");

        // Without a reason the remark argument stays null. With one, "Storniert: " plus the
        // trimmed reason is appended on a new line to the existing remark.
        var bemerkung = string.IsNullOrWhiteSpace(grund)
            ? null
            : BemerkungErgaenzen(kampagne.Bemerkung, "Storniert: " + grund!.Trim());
        // The status read above is passed as the expected current status. A false result is
        // reported as a concurrent change with a reload hint.
        if (!await _repo.UpdateInventurKampagneStatusAsync(kampagneId, kampagne.Status,
                InventurKampagneStatus.Storniert, _jetztUtc(), _benutzerId(), _benutzerName(), bemerkung))
            throw new InventurAblaufException("Die Kampagne wurde inzwischen verändert. Bitte neu laden.");

        var eintrag = NeuerEintrag(kampagne, InventurKampagneProtokollAktion.Storniert, kampagne.Status,
            InventurKampagneStatus.Storniert);
        // The logged reason is cut to 1000 characters, while the remark receives the full trimmed
        // text.
        eintrag.Begruendung = string.IsNullOrWhiteSpace(grund)
            ? null
            : InventurTeamBenutzer.Gekuerzt(grund!.Trim(), 1000);
        WirfWennNichtGespeichert(await ProtokollierenAsync(eintrag, "Stornieren"), kampagne.Id);
        // Reloads the campaign so the caller gets the stored status and remark.
        return await LadeKampagneAsync(kampagneId);
    }

    /// <summary>
    /// Computes the release plan without role or step checks and without writing. It uses the same
    /// PlaneAsync call as FreigebenAsync, with erneutZaehlen false.
    /// </summary>
    public async Task<InventurFreigabePlan> FreigabeVorschauAsync(int kampagneId, IEnumerable<int> lagerortIds)
        => await PlaneAsync(await LadeKampagneAsync(kampagneId), lagerortIds);

    public async Task<InventurFreigabeErgebnis> FreigebenAsync(int kampagneId, IEnumerable<int> lagerortIds,
        IProgress<int>? fortschritt = null)
    {
        // Checks role, loads the campaign, checks the Freigeben step and then plans. The plan is
        // rebuilt here rather than reused from a preview, so it reflects the current data.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Starten, "Lagerplätze der Inventur-Kampagne freigeben");
        var kampagne = await LadeKampagneAsync(kampagneId);
        PruefeSchritt(kampagne, InventurKampagneSchritt.Freigeben);
        var plan = await PlaneAsync(kampagne, lagerortIds);

        // Per-place failures are collected in fehler and returned, not thrown. A partial release
        // still keeps its created sessions.
        var (angelegt, fehler) = await FreigabeAusfuehrenAsync(kampagne, plan, fortschritt);

        // Die Kampagne beginnt erst, wenn es tatsächlich Sitzungen gibt — nicht schon beim Planen.
        var statusGesetzt = false;
        // The campaign moves from Vorbereitung to Laufend only when at least one session was
        // actually bound. statusGesetzt records whether the repository accepted the transition.
        if (angelegt.Count > 0 && kampagne.Status == InventurKampagneStatus.Vorbereitung)
            statusGesetzt = await _repo.UpdateInventurKampagneStatusAsync(kampagne.Id,
                InventurKampagneStatus.Vorbereitung, InventurKampagneStatus.Laufend, null, null, null, null);

        // The log entry shows a status transition only if this call performed one. A failed log
        // write is added as an error with LagerortId 0 instead of throwing, so the created
        // sessions are still returned.
        if (angelegt.Count > 0)
        {
            var eintrag = NeuerEintrag(kampagne, InventurKampagneProtokollAktion.Freigegeben,
                statusGesetzt ? InventurKampagneStatus.Vorbereitung : null,
                statusGesetzt ? InventurKampagneStatus.Laufend : null);
            eintrag.Anzahl = angelegt.Count;
            var warnung = await ProtokollierenAsync(eintrag, "Freigeben");
            if (warnung != null) fehler.Add(new InventurFreigabeFehler(0, warnung));
        }

        return new InventurFreigabeErgebnis(angelegt, plan, fehler);
    }

    /// <summary>Legt je Eintrag die eigene Sitzung an und ordnet sie exklusiv der Kampagne zu.</summary>
    private async Task<(List<LagerplatzInventur> Angelegt, List<InventurFreigabeFehler> Fehler)> FreigabeAusfuehrenAsync(
        InventurKampagne kampagne, InventurFreigabePlan plan, IProgress<int>? fortschritt)
    {
        // angelegt holds only sessions that were newly created and bound to this campaign.
        // Everything else ends up in fehler.
        var angelegt = new List<LagerplatzInventur>();
        var fehler = new List<InventurFreigabeFehler>();
        var erledigt = 0;
        // Places are processed one after another in plan order; each place gets its own try block,
        // so one failure does not stop the rest.
        foreach (var eintrag in plan.Anzulegen)
        {
            LagerplatzInventur? sitzung = null;
            try
            {
                // Starts a session with the campaign's type, key date, name and blind-count
                // setting for the planned place.
                var ergebnis = await _inventur.AnlegenUndStartenAsync(
                    eintrag.LagerortId, kampagne.InventurTyp, kampagne.Stichtag, kampagne.Bezeichnung,
                    kampagne.Blindzaehlung, true);
                sitzung = ergebnis.Inventur;

                // If the place already had a running session, it is reported with that session and
                // not bound to this campaign.
                if (ergebnis.WarBereitsVorhanden)
                {
                    // Inzwischen anderweitig eröffnet: nicht dieser Kampagne zuschlagen.
                    fehler.Add(new InventurFreigabeFehler(eintrag.LagerortId,
                        "Für diesen Lagerplatz läuft inzwischen " + sitzung.Anzeige + "; sie wurde nicht übernommen.", sitzung));
                }
                else
                {
                    // The exclusive insert returns a null first element when the session is
                    // already assigned elsewhere. The existing assignment, if given, provides the
                    // other campaign's id for the message.
                    var (erfolg, bestehendeZuordnung) = await _repo.InsertInventurKampagneSitzungExklusivAsync(
                        new InventurKampagneSitzung
                        {
                            FirmaId = kampagne.FirmaId,
                            KampagneId = kampagne.Id,
                            InventurId = sitzung.Id,
                            LagerortId = eintrag.LagerortId,
                            Art = InventurKampagneSitzungArt.Freigabe,
                            ZugeordnetAm = _jetztUtc(),
                        });
                    if (erfolg != null)
                        angelegt.Add(sitzung);
                    else
                        fehler.Add(new InventurFreigabeFehler(eintrag.LagerortId,
                            $"{sitzung.Anzeige} gehört bereits zu einer anderen Kampagne (#{bestehendeZuordnung?.KampagneId}).", sitzung));
                }
            }
            catch (InventurBerechtigungException) { throw; }
            catch (InventurKampagnenNichtVerfuegbarException) { throw; }
            catch (Exception ex)
            {
                // Permission errors and a missing campaign table end the whole loop; every other
                // exception is recorded for its place. If the session was not obtained yet, the
                // place's running session is looked up so the error can still refer to it. A
                // failed lookup is only written to Trace.
                if (sitzung == null)
                {
                    try { sitzung = await _inventur.LaufendeInventurAsync(eintrag.LagerortId); }
                    catch (Exception leseFehler) { System.Diagnostics.Trace.WriteLine($"[Inventur] Sitzung von Platz {eintrag.LagerortId} nach Fehler nicht ermittelbar: {leseFehler.Message}"); }
                }
                fehler.Add(new InventurFreigabeFehler(eintrag.LagerortId, ex.Message, sitzung));
            }
            // Progress counts processed entries, successful or failed, as 1, 2, …, n for n planned
            // places.
            fortschritt?.Report(++erledigt);
        }
        return (angelegt, fehler);
    }

    public async Task EinzelinventurUebernehmenAsync(int kampagneId, int inventurId)
    {
        // Adopts an existing single session into the campaign. It needs the same role and the same
        // Freigeben step as a release.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Starten, "Einzelinventur in die Kampagne übernehmen");
        var kampagne = await LadeKampagneAsync(kampagneId);
        PruefeSchritt(kampagne, InventurKampagneSchritt.Freigeben);

        var sitzung = await _repo.GetInventurAsync(inventurId)
                      ?? throw new InventurAblaufException("Die Inventur wurde nicht gefunden.");
        // A missing session and a cancelled session are both refused before any scope check.
        if (sitzung.Status == InventurStatus.Storniert)
            throw new InventurAblaufException(sitzung.Anzeige + " ist storniert und kann nicht übernommen werden.");

        // The session's place must already be in the campaign's scope; adopting does not extend
        // the scope.
        var umfang = await _repo.GetInventurKampagnePlaetzeAsync(new[] { kampagneId }) ?? [];
        if (!umfang.Any(p => p.LagerortId == sitzung.LagerortId))
            throw new InventurAblaufException("Der Lagerplatz von " + sitzung.Anzeige + " gehört nicht zum Umfang der Kampagne.");

        var alleZuordnungen = await _repo.GetInventurKampagneSitzungenAsync(new[] { kampagneId }) ?? [];
        // Looks at other sessions of the same place in this campaign, leaving the adopted session
        // itself out.
        var zuordnungen = alleZuordnungen.Where(z => z.LagerortId == sitzung.LagerortId && z.InventurId != sitzung.Id).ToList();
        // With no known heads passed, every such session head is loaded one by one from the
        // repository.
        var koepfe = await KoepfeAsync(zuordnungen, Array.Empty<LagerplatzInventur>());
        // Any earlier session that is not cancelled blocks the adoption. For example, a place
        // whose only earlier session was cancelled can take a new one.
        if (koepfe.Any(k => k.Status != InventurStatus.Storniert))
            throw new InventurAblaufException("Für diesen Lagerplatz hat die Kampagne schon eine Sitzung.");

        // The exclusive insert guards against the session already being bound. A null result is
        // explained as belonging to this campaign or to another one, depending on the campaign id
        // of the existing assignment.
        var (erfolg, bestehendeZuordnung) = await _repo.InsertInventurKampagneSitzungExklusivAsync(
            new InventurKampagneSitzung
            {
                FirmaId = kampagne.FirmaId,
                KampagneId = kampagneId,
                InventurId = sitzung.Id,
                LagerortId = sitzung.LagerortId,
                Art = InventurKampagneSitzungArt.Uebernommen,
                ZugeordnetAm = _jetztUtc(),
            });
        if (erfolg == null)
            throw new InventurAblaufException(
                bestehendeZuordnung?.KampagneId == kampagneId
                    ? sitzung.Anzeige + " gehört bereits zu dieser Kampagne."
                    : sitzung.Anzeige + " gehört bereits zu einer anderen Kampagne.");

        // As in FreigebenAsync, the first bound session moves a campaign from Vorbereitung to
        // Laufend.
        var statusGesetzt = false;
        if (kampagne.Status == InventurKampagneStatus.Vorbereitung)
            statusGesetzt = await _repo.UpdateInventurKampagneStatusAsync(kampagneId, InventurKampagneStatus.Vorbereitung,
                InventurKampagneStatus.Laufend, null, null, null, null);

        // Logged as a release of one place, with the session's display text as detail. Unlike
        // FreigebenAsync, a failed log write throws here.
        var eintrag = NeuerEintrag(kampagne, InventurKampagneProtokollAktion.Freigegeben,
            statusGesetzt ? InventurKampagneStatus.Vorbereitung : null,
            statusGesetzt ? InventurKampagneStatus.Laufend : null);
        eintrag.Anzahl = 1;
        eintrag.Detail = sitzung.Anzeige;
        WirfWennNichtGespeichert(await ProtokollierenAsync(eintrag, "Einzelinventur übernehmen"), kampagne.Id);
    }

    public async Task<InventurKampagne> AbschliessenAsync(int kampagneId)
    {
        // Closing needs Admin and the Abschliessen right, and the status machine must allow the
        // Abschliessen step.
        VerlangeRolle(LagerRolle.Admin, InventurRecht.Abschliessen, "Inventur-Kampagne abschließen");
        var kampagne = await LadeKampagneAsync(kampagneId);
        PruefeSchritt(kampagne, InventurKampagneSchritt.Abschliessen);

        // Recomputes the full figures. Closing is refused unless VollstaendigGeprueft is true, and
        // each obstacle is turned into a readable line by HindernisText.
        var stand = await KampagneLadenAsync(kampagneId);
        if (!stand.Kennzahlen.VollstaendigGeprueft)
        {
            var hinweise = stand.AbschlussHindernisse.Select(HindernisText).ToList();
            throw new InventurAblaufException($"Die Kampagne kann noch nicht abgeschlossen werden: {hinweise.Count} Lagerplatz/-plätze sind nicht abgeschlossen.", hinweise);
        }

        // Laufend is passed as the expected current status. A false result means the campaign
        // changed in the meantime.
        if (!await _repo.UpdateInventurKampagneStatusAsync(kampagneId, InventurKampagneStatus.Laufend,
                InventurKampagneStatus.Abgeschlossen, _jetztUtc(), _benutzerId(), _benutzerName(), null))
            throw new InventurAblaufException("Die Kampagne wurde inzwischen verändert. Bitte neu laden.");

        // The log records Laufend to Abgeschlossen. A failed log write throws after the status
        // change is already stored.
        WirfWennNichtGespeichert(await ProtokollierenAsync(
            NeuerEintrag(kampagne, InventurKampagneProtokollAktion.Abgeschlossen,
                InventurKampagneStatus.Laufend, InventurKampagneStatus.Abgeschlossen), "Abschließen"), kampagne.Id);
        // Reloads so the returned object carries the stored closing data.
        return await LadeKampagneAsync(kampagneId);
    }

    private async Task<InventurFreigabePlan> PlaneAsync(InventurKampagne kampagne, IEnumerable<int> lagerortIds,
        bool erneutZaehlen = false)
    {
        // Collects the scope, this campaign's assignments and all open sessions of the company,
        // with the assignments of those open sessions to any campaign.
        var umfang = await _repo.GetInventurKampagnePlaetzeAsync(new[] { kampagne.Id }) ?? [];
        var eigene = await _repo.GetInventurKampagneSitzungenAsync(new[] { kampagne.Id }) ?? [];
        var offene = await _repo.GetOffeneInventurenAsync() ?? [];
        var zuordnungenOffener = await _repo.GetInventurKampagneSitzungenFuerInventurenAsync(offene.Select(o => o.Id)) ?? [];
        // Heads cover this campaign's assigned sessions plus every open session. Assigned ones not
        // among the open sessions are loaded individually.
        var koepfe = await KoepfeAsync(eigene, offene);
        var orte = await _repo.GetLagerorteAsync(_firmaId()) ?? [];
        // The planner receives the requested ids, scope, both assignment lists combined, heads and
        // places. erneutZaehlen is true only when called from ErneutZaehlenAsync.
        return InventurKampagneFreigabePlaner.Plane(kampagne.Id, lagerortIds, umfang,
            eigene.Concat(zuordnungenOffener), koepfe, orte, erneutZaehlen);
    }

    private static string HindernisText(InventurKampagnenPlatzStand platz)
    {
        // The display name falls back to "Lagerplatz #id" when the place is not loaded.
        var name = platz.Lagerort?.DisplayName ?? $"Lagerplatz #{platz.LagerortId}";
        var s = platz.AktuelleSitzung;
        // Three cases: no current session means "not released yet"; a cancelled one asks for a new
        // release; any other status is named by its label.
        if (s == null) return name + ": noch nicht freigegeben";
        if (s.Status == InventurStatus.Storniert) return name + ": " + s.Anzeige + " storniert — neu freigeben";
        return $"{name}: {s.Anzeige} steht auf „{InventurTexte.StatusLabel(s.Status)}“";
    }

    // -------------------------------------------------------------------- Team

    /// <summary>
    /// Die aktiven Benutzer der Firma; ohne Benutzerlader nur der angemeldete Benutzer.
    /// </summary>
    public async Task<IReadOnlyList<InventurTeamBenutzer>> AktiveBenutzerLadenAsync()
    {
        var angemeldet = _benutzerId();
        // Without a user loader, the list holds only the signed-in user. It is empty if the id is
        // Guid.Empty or the name is blank after trimming.
        if (_benutzerLader == null)
        {
            var name = (_benutzerName() ?? "").Trim();
            return angemeldet == Guid.Empty || name.Length == 0
                ? Array.Empty<InventurTeamBenutzer>()
                : new[] { new InventurTeamBenutzer(angemeldet, name, true) };
        }
        // A null result from the loader is treated as an empty list. Filtering to active users is
        // left to AktiveAus, which also gets the signed-in id.
        var benutzer = await _benutzerLader() ?? Array.Empty<BenutzerFirma>();
        return InventurTeamBenutzer.AktiveAus(benutzer, angemeldet);
    }

    public async Task<InventurZustaendigkeitenAnsicht> ZustaendigkeitenLadenAsync(InventurKampagnenStand stand)
    {
        if (stand == null) throw new ArgumentNullException(nameof(stand));
        // Reads the team and the shelf assignments of the campaign shown in the given state.
        var kampagneId = stand.Kampagne.Id;
        List<InventurKampagnePerson> team;
        List<InventurKampagnePlatzZuweisung> zuweisungen;
        // A missing team or assignment table yields a view flagged unavailable, with empty lists
        // and an empty responsibility state, rather than an exception.
        try
        {
            team = await _repo.GetInventurKampagnePersonenAsync(kampagneId) ?? [];
            zuweisungen = await _repo.GetInventurKampagneZuweisungenAsync(kampagneId) ?? [];
        }
        catch (InventurZustaendigkeitenNichtVerfuegbarException)
        {
            return new InventurZustaendigkeitenAnsicht(false, Array.Empty<InventurKampagnePerson>(),
                Array.Empty<InventurKampagnePlatzZuweisung>(), InventurZustaendigkeitenStand.Leer);
        }

        // Der Zeitpunkt der letzten Zählung je aktueller Sitzung der freigegebenen Lagerplätze.
        var sitzungIds = stand.Plaetze.Where(p => p.IstFreigegeben).Select(p => p.AktuelleSitzung!.Id).Distinct().ToList();
        // With no released place, the repository is not queried and an empty dictionary of last
        // count times is used.
        var letzteZaehlungen = sitzungIds.Count == 0
            ? new Dictionary<int, DateTime>()
            : await _repo.GetLetzteZaehlungJeInventurAsync(sitzungIds) ?? new Dictionary<int, DateTime>();

        // Berechne combines places, team, assignments and last count time per session into the
        // responsibility state.
        return new InventurZustaendigkeitenAnsicht(true, team, zuweisungen,
            InventurZustaendigkeiten.Berechne(stand.Plaetze, team, zuweisungen, letzteZaehlungen));
    }

    public async Task<InventurKampagnePerson> TeamBenutzerHinzufuegenAsync(int kampagneId, Guid benutzerId)
    {
        // Role, campaign and the ZustaendigkeitenAendern step are checked before the user id is
        // looked at.
        var kampagne = await ZustaendigkeitAendernAsync(kampagneId, "Team der Inventur-Kampagne pflegen");
        if (benutzerId == Guid.Empty) throw new InventurAblaufException("Bitte einen Benutzer wählen.");

        // Only a user in the active list can join. Without a user loader, that list holds only the
        // signed-in user.
        var aktive = await AktiveBenutzerLadenAsync();
        var benutzer = aktive.FirstOrDefault(b => b.BenutzerId == benutzerId)
                       ?? throw new InventurAblaufException("Ins Team kann nur ein aktiver Benutzer dieser Firma aufgenommen werden.");
        var team = await _repo.GetInventurKampagnePersonenAsync(kampagneId) ?? [];
        // The same account cannot join twice; the check is by BenutzerId, not by name.
        if (team.Any(p => p.BenutzerId == benutzerId))
            throw new InventurAblaufException("„" + benutzer.Name + "“ ist bereits im Team.");

        // The account name is cut to 40 characters, the same limit PruefeName applies to typed
        // names, before the name clash check.
        var name = InventurTeamBenutzer.Gekuerzt(benutzer.Name, 40);
        PruefeNameFrei(team, name, null);
        // The person is stored linked to the user account. A unique-index clash from a parallel
        // insert becomes a reload message.
        return await PersonAnlegenAsync(kampagne, name, benutzerId);
    }

    public async Task<InventurKampagnePerson> TeamNameHinzufuegenAsync(int kampagneId, string name)
    {
        var kampagne = await ZustaendigkeitAendernAsync(kampagneId, "Team der Inventur-Kampagne pflegen");
        // Adds a free-text person without an account, so BenutzerId is null. The name is trimmed
        // and must be 1 to 40 characters.
        var eingabe = PruefeName(name);
        var team = await _repo.GetInventurKampagnePersonenAsync(kampagneId) ?? [];
        PruefeNameFrei(team, eingabe, null);
        return await PersonAnlegenAsync(kampagne, eingabe, null);
    }

    public async Task TeamPersonUmbenennenAsync(int kampagneId, int personId, string name)
    {
        // Renaming only needs the team-maintenance checks; the person must still belong to this
        // campaign's team.
        await ZustaendigkeitAendernAsync(kampagneId, "Team der Inventur-Kampagne pflegen");
        var eingabe = PruefeName(name);
        var team = await _repo.GetInventurKampagnePersonenAsync(kampagneId) ?? [];
        if (!team.Any(p => p.Id == personId)) throw new InventurAblaufException("Die Person gehört nicht (mehr) zum Team. Bitte neu laden.");
        // The person's own id is excluded, so changing only the case of the same person's name,
        // e.g. "nord" to "Nord", does not count as a clash.
        PruefeNameFrei(team, eingabe, personId);
        bool ok;
        // A unique-index error from a parallel rename becomes a readable message; a false result
        // means the person or campaign changed meanwhile.
        try { ok = await _repo.UpdateInventurKampagnePersonNameAsync(kampagneId, personId, eingabe); }
        catch (Exception ex) when (IstNamenskonflikt(ex)) { throw new InventurAblaufException("Der Name „" + eingabe + "“ wurde gerade von jemand anderem vergeben. Bitte neu laden."); }
        if (!ok) throw new InventurAblaufException("Die Kampagne wurde inzwischen verändert. Bitte neu laden.");
    }

    public async Task TeamPersonEntfernenAsync(int kampagneId, int personId)
    {
        await ZustaendigkeitAendernAsync(kampagneId, "Team der Inventur-Kampagne pflegen");
        var team = await _repo.GetInventurKampagnePersonenAsync(kampagneId) ?? [];
        // The person must exist in the current team list; a stale id gets a reload hint.
        var person = team.FirstOrDefault(p => p.Id == personId)
                     ?? throw new InventurAblaufException("Die Person gehört nicht (mehr) zum Team. Bitte neu laden.");
        // Removal is refused while the person still holds shelf assignments. For example, 3
        // assigned places produce a message naming the count 3.
        var zugewiesen = (await _repo.GetInventurKampagneZuweisungenAsync(kampagneId) ?? [])
            .Count(z => z.PersonId == personId);
        if (zugewiesen > 0)
            throw new InventurAblaufException($"„{person.Name}“ ist noch {zugewiesen} Lagerplatz/-plätzen zugewiesen. Bitte diese Regale zuerst neu zuweisen.");

        if (!await _repo.DeleteInventurKampagnePersonAsync(kampagneId, personId))
            throw new InventurAblaufException("Die Kampagne wurde inzwischen verändert. Bitte neu laden.");
    }

    public async Task<int> RegaleZuweisenAsync(int kampagneId, IEnumerable<int> lagerortIds, int? personId)
    {
        // Returns the number of rows the repository reports as written. An empty or null id list
        // returns 0 after the permission and step checks.
        await ZustaendigkeitAendernAsync(kampagneId, "Regale der Inventur-Kampagne zuweisen");
        var ids = (lagerortIds ?? Enumerable.Empty<int>()).Distinct().ToList();
        // A null personId skips the team check and is passed to the repository as it is.
        if (ids.Count == 0) return 0;
        // Eine Person, die nicht zum Team gehört, darf keine Regale bekommen.
        if (personId.HasValue && !await PersonImTeamAsync(kampagneId, personId.Value))
            throw new InventurKampagnePersonNichtImTeamException(personId.Value);

        // The person check above and this write are separate steps, so the team can change between
        // them.
        var geschrieben = await _repo.UpdateInventurKampagneZuweisungAsync(kampagneId, ids, personId);

        // Wurde nichts geschrieben, weil die Person inzwischen aus dem Team entfernt wurde, wird das gemeldet.
        if (geschrieben == 0 && personId.HasValue && !await PersonImTeamAsync(kampagneId, personId.Value))
            throw new InventurKampagnePersonNichtImTeamException(personId.Value);
        return geschrieben;
    }

    /// <summary>
    /// Reloads the team each time, so the answer reflects the stored state at the moment of the
    /// call.
    /// </summary>
    private async Task<bool> PersonImTeamAsync(int kampagneId, int personId)
        => (await _repo.GetInventurKampagnePersonenAsync(kampagneId) ?? []).Any(p => p.Id == personId);

    public async Task<InventurKampagne> VerantwortlichSetzenAsync(int kampagneId, Guid benutzerId)
    {
        // Changing the responsible user uses the team-maintenance checks. Only an active account
        // can be chosen, and Guid.Empty is refused.
        var kampagne = await ZustaendigkeitAendernAsync(kampagneId, "Verantwortlichen der Inventur-Kampagne ändern");
        if (benutzerId == Guid.Empty) throw new InventurAblaufException("Verantwortlich kann nur ein Benutzer mit Konto sein.");
        var aktive = await AktiveBenutzerLadenAsync();
        var person = aktive.FirstOrDefault(b => b.BenutzerId == benutzerId)
                     ?? throw new InventurAblaufException("Verantwortlich kann nur ein aktiver Benutzer dieser Firma sein.");
        // The stored name is cut to 200 characters, the same limit used at creation.
        var name = InventurTeamBenutzer.Gekuerzt(person.Name, 200);

        // A false result from the repository is reported as a concurrent change with a reload
        // hint.
        if (!await _repo.UpdateInventurKampagneVerantwortlichAsync(kampagneId, benutzerId, name))
            throw new InventurAblaufException("Die Kampagne wurde inzwischen verändert. Bitte neu laden.");
        // A log entry is written only if the id changed or the trimmed old name differs exactly
        // from the new one. Setting the same user again writes no entry.
        if (kampagne.VerantwortlichVon != benutzerId || !string.Equals((kampagne.VerantwortlichVonName ?? "").Trim(), name, StringComparison.Ordinal))
        {
            var eintrag = NeuerEintrag(kampagne, InventurKampagneProtokollAktion.VerantwortlichGeaendert);
            eintrag.Vorher = InventurTeamBenutzer.Gekuerzt(kampagne.VerantwortlichVonName, 200);
            eintrag.Nachher = InventurTeamBenutzer.Gekuerzt(name, 200);
            WirfWennNichtGespeichert(await ProtokollierenAsync(eintrag, "Verantwortlichen ändern"), kampagne.Id);
        }
        return await LadeKampagneAsync(kampagneId);
    }

    private async Task<InventurKampagne> ZustaendigkeitAendernAsync(int kampagneId, string aktion)
    {
        // Shared gate for team, assignment and responsible changes: Teamleiter, the Starten right,
        // an existing campaign and the ZustaendigkeitenAendern step.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Starten, aktion);
        var kampagne = await LadeKampagneAsync(kampagneId);
        PruefeSchritt(kampagne, InventurKampagneSchritt.ZustaendigkeitenAendern);
        return kampagne;
    }

    private async Task<InventurTeamBenutzer> VerantwortlichBestimmenAsync(Guid? gewuenscht)
    {
        // Guid.Empty is refused outright. A null value means "no choice made", which falls back to
        // the signed-in user.
        if (gewuenscht == Guid.Empty)
            throw new InventurAblaufException("Verantwortlich kann nur ein Benutzer mit Konto sein.");

        IReadOnlyList<InventurTeamBenutzer> aktive;
        try
        {
            // If loading the users fails and nothing was chosen, the signed-in user is used
            // without lookup. With an explicit choice, the exception propagates.
            aktive = await AktiveBenutzerLadenAsync();
        }
        catch (Exception) when (gewuenscht == null)
        {
            return new InventurTeamBenutzer(_benutzerId(), _benutzerName(), true);
        }

        // Trace for gewuenscht = null: the signed-in id is searched; if found, that entry is used
        // with its name cut to 200; if not, the signed-in user is used anyway. An explicit id that
        // is not found throws.
        var id = gewuenscht ?? _benutzerId();
        var person = aktive.FirstOrDefault(b => b.BenutzerId == id);
        if (person != null) return person with { Name = InventurTeamBenutzer.Gekuerzt(person.Name, 200) };
        // Ohne Angabe: der eigene Benutzer.
        if (gewuenscht == null)
            return new InventurTeamBenutzer(_benutzerId(), _benutzerName(), true);
        throw new InventurAblaufException("Verantwortlich kann nur ein aktiver Benutzer dieser Firma sein.");
    }

    private static string PruefeName(string? eingabe)
    {
        // Null counts as empty. After trimming, 1 to 40 characters are accepted.
        var name = (eingabe ?? "").Trim();
        if (name.Length == 0) throw new InventurAblaufException("Bitte einen Namen angeben.");
        if (name.Length > 40)
            throw new InventurAblaufException("Der Name darf höchstens 40 Zeichen lang sein.");
        return name;
    }

    private static void PruefeNameFrei(IEnumerable<InventurKampagnePerson> team, string name, int? ausser)
    {
        // The comparison ignores case and trims stored names, so "Nord" clashes with " nord ".
        // ausser excludes one person id, which a rename uses for the person being renamed.
        if (team.Any(p => p.Id != ausser && string.Equals((p.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)))
            throw new InventurAblaufException("Der Name „" + name + "“ ist im Team schon vergeben.");
    }

    private async Task<InventurKampagnePerson> PersonAnlegenAsync(InventurKampagne kampagne, string name, Guid? benutzerId)
    {
        try
        {
            // The insert stamps the company and campaign from the loaded campaign and uses the
            // injected clock for the creation time.
            return await _repo.InsertInventurKampagnePersonAsync(new InventurKampagnePerson
            {
                FirmaId = kampagne.FirmaId,
                KampagneId = kampagne.Id,
                Name = name,
                BenutzerId = benutzerId,
                AngelegtAm = _jetztUtc(),
            });
        }
        catch (Exception ex) when (IstNamenskonflikt(ex))
        {
            // Only a clash on the team's unique index is translated. Any other failure propagates
            // unchanged.
            throw new InventurAblaufException("Diese Person wurde gerade von jemand anderem ins Team aufgenommen. Bitte neu laden.");
        }
    }

    /// <summary>Verletzung des eindeutigen Index der Team-Personen.</summary>
    private static bool IstNamenskonflikt(Exception ex) => ex is not InventurZustaendigkeitenNichtVerfuegbarException
        && InventurKampagnenNichtVerfuegbarException.Fehlertext(ex).Contains("ux_inventur_kampagne_personen", StringComparison.OrdinalIgnoreCase);

    // -------------------------------------------------------------- Protokoll

    public async Task<InventurKampagneProtokollAnsicht> ProtokollLadenAsync(int kampagneId)
    {
        try
        {
            // A null result is shown as an empty log that is still marked available.
            var eintraege = await _repo.GetInventurKampagneProtokollAsync(kampagneId) ?? [];
            return new InventurKampagneProtokollAnsicht(true, eintraege);
        }
        catch (InventurProtokollNichtVerfuegbarException)
        {
            // Ohne die Tabelle gibt es kein Protokoll — die Kampagne selbst bleibt trotzdem nutzbar.
            return new InventurKampagneProtokollAnsicht(false, Array.Empty<InventurKampagneProtokollEintrag>());
        }
    }

    // ----------------------------------------------------------- Wiederöffnen

    public async Task<InventurKampagne> WiederOeffnenAsync(int kampagneId, string? begruendung)
    {
        // Reopening needs Admin and the Abschliessen right. The reason is checked by
        // InventurWiederOeffnenRegel before the campaign is even loaded.
        VerlangeRolle(LagerRolle.Admin, InventurRecht.Abschliessen, "Inventur-Kampagne wieder öffnen");
        var grenze = InventurWiederOeffnenRegel.Pruefe(begruendung);
        if (grenze != null) throw new InventurAblaufException(grenze);
        var kampagne = await LadeKampagneAsync(kampagneId);
        PruefeSchritt(kampagne, InventurKampagneSchritt.WiederOeffnen);

        // The entry records Abgeschlossen to Laufend with the normalised reason. It is handed to
        // the repository together with the reopening instead of being written afterwards through
        // ProtokollierenAsync.
        var eintrag = NeuerEintrag(kampagne, InventurKampagneProtokollAktion.WiederGeoeffnet,
            InventurKampagneStatus.Abgeschlossen, InventurKampagneStatus.Laufend);
        eintrag.Begruendung = InventurWiederOeffnenRegel.Normiere(begruendung);
        // A false result is reported as a concurrent change; the reloaded campaign is returned on
        // success.
        if (!await _repo.UpdateInventurKampagneWiederOeffnenAsync(kampagneId, eintrag))
            throw new InventurAblaufException("Die Kampagne wurde inzwischen verändert. Bitte neu laden.");
        return await LadeKampagneAsync(kampagneId);
    }

    public async Task<InventurFreigabeErgebnis> ErneutZaehlenAsync(int kampagneId, IEnumerable<int> lagerortIds,
        IProgress<int>? fortschritt = null)
    {
        // Recounting uses the release checks and the same Freigeben step, but plans with
        // erneutZaehlen set.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Starten, "Lagerplätze der Inventur-Kampagne erneut zählen");
        var kampagne = await LadeKampagneAsync(kampagneId);
        PruefeSchritt(kampagne, InventurKampagneSchritt.Freigeben);
        var plan = await PlaneAsync(kampagne, lagerortIds, erneutZaehlen: true);

        // New sessions are created and bound exactly as in a first release. This method never
        // changes the campaign status.
        var (angelegt, fehler) = await FreigabeAusfuehrenAsync(kampagne, plan, fortschritt);

        // The log detail lists the names of the recounted places, cut to 1000 characters. A failed
        // log write becomes an error entry with LagerortId 0 instead of throwing.
        if (angelegt.Count > 0)
        {
            var orte = await LagerorteAsync();
            var eintrag = NeuerEintrag(kampagne, InventurKampagneProtokollAktion.ErneutFreigegeben);
            eintrag.Anzahl = angelegt.Count;
            eintrag.Detail = InventurTeamBenutzer.Gekuerzt(
                string.Join(", ", angelegt.Select(s => Name(orte, s.LagerortId))), 1000);
            var warnung = await ProtokollierenAsync(eintrag, "Erneut zählen");
            if (warnung != null) fehler.Add(new InventurFreigabeFehler(0, warnung));
        }
        return new InventurFreigabeErgebnis(angelegt, plan, fehler);
    }

    /// <summary>
    /// The short form loads the report basis without value figures.
    /// </summary>
    public Task<InventurKampagnenBerichtGrundlage> BerichtsgrundlageLadenAsync(int kampagneId)
        => BerichtsgrundlageLadenAsync(kampagneId, false);

    public async Task<InventurKampagnenBerichtGrundlage> BerichtsgrundlageLadenAsync(int kampagneId, bool mitWertzahlen)
    {
        // Collects everything a report needs: the campaign state, positions of every session of
        // every place (not only the current ones), the log and responsibilities.
        var stand = await KampagneLadenAsync(kampagneId);
        var sitzungIds = stand.Plaetze.SelectMany(p => p.Sitzungen).Select(s => s.Id).Distinct().ToList();
        var positionen = sitzungIds.Count == 0
            ? new List<InventurPosition>()
            : await _repo.GetInventurPositionenFuerInventurenAsync(sitzungIds) ?? [];
        var protokoll = await ProtokollLadenAsync(kampagneId);
        var zustaendigkeiten = await ZustaendigkeitenLadenAsync(stand);

        // Ein Fehler beim Laden der Wertzahlen wird mitgegeben, nicht geworfen.
        InventurWertzahlenAnsicht? wertzahlen = null;
        Exception? wertzahlenFehler = null;
        // A failure while loading value figures is returned beside the other data, so the report
        // can still be built without values.
        if (mitWertzahlen)
        {
            try { wertzahlen = await WertzahlenLadenAsync(stand); }
            catch (Exception ex) { wertzahlenFehler = ex; }
        }

        return new InventurKampagnenBerichtGrundlage(stand, positionen, protokoll, zustaendigkeiten,
            wertzahlen, wertzahlenFehler);
    }

    /// <summary>
    /// Wert- und Kostenzahlen der Kampagne. Ohne Preislader kommt die nicht verfügbare Ansicht zurück;
    /// fehlt die Bewertungstabelle, wird das in der Ansicht vermerkt.
    /// </summary>
    public async Task<InventurWertzahlenAnsicht> WertzahlenLadenAsync(InventurKampagnenStand stand)
    {
        // A null state throws. A missing price loader returns the not-available view before any
        // query.
        if (stand == null) throw new ArgumentNullException(nameof(stand));
        if (_preisLader == null) return InventurWertzahlenAnsicht.NichtVerfuegbar;

        // The keys of the relevant sessions are session ids; only their positions are valued.
        var massgeblich = InventurBewertung.MassgeblicheSitzungen(stand);
        var ids = massgeblich.Keys.ToList();
        var leer = new Dictionary<int, decimal>();
        // With no relevant session, the valuation runs on empty inputs and reports the
        // missing-table flag as false.
        if (ids.Count == 0)
        {
            var (leerKampagne, leerRegale, leerLaender) = InventurBewertung.FuerStand(stand,
                Array.Empty<InventurPosition>(), leer, new Dictionary<int, ProduktPreisNetto>());
            return new InventurWertzahlenAnsicht(true, false, leerKampagne, leerRegale, leerLaender);
        }

        var positionen = await _repo.GetInventurPositionenFuerInventurenAsync(ids) ?? [];
        var migrationFehlt = false;
        // Booked unit costs are keyed by position id. Only positive values count, so a booked cost
        // of 0 or null falls back to the master price.
        IReadOnlyDictionary<int, decimal> festgeschrieben = leer;
        try
        {
            // Die festgeschriebenen Stückkosten gehen vor dem Stamm.
            var bewertungen = await _repo.GetInventurPositionBewertungenAsync(ids) ?? [];
            festgeschrieben = bewertungen
                .Where(b => b.EkNettoGebucht is > 0m)
                .ToDictionary(b => b.Id, b => b.EkNettoGebucht!.Value);
        }
        catch (InventurBewertungNichtVerfuegbarException)
        {
            // If the valuation table is missing, every position uses master prices and the view is
            // flagged so this can be shown.
            migrationFehlt = true;
        }

        // Stammpreise nur für Produkte maßgeblicher Sitzungen mit Differenz und ohne festgeschriebene Stückkosten.
        var produkteMitAenderung = positionen
            .Where(p => massgeblich.ContainsKey(p.InventurId) && !festgeschrieben.ContainsKey(p.Id)
                        && InventurBewertung.Differenz(p) is { } d && d != 0)
            .Select(p => p.ProduktId)
            .Distinct()
            .ToList();
        IReadOnlyDictionary<int, ProduktPreisNetto> preise;
        // With no such product, the price loader is not called at all.
        if (produkteMitAenderung.Count == 0)
        {
            preise = new Dictionary<int, ProduktPreisNetto>();
        }
        else
        {
            preise = await _preisLader(produkteMitAenderung) ?? new Dictionary<int, ProduktPreisNetto>();
        }

        // FuerStand turns positions, booked costs and prices into totals for the campaign, the
        // shelves and the countries.
        var (kampagne, regale, laender) = InventurBewertung.FuerStand(stand, positionen, festgeschrieben, preise);
        return new InventurWertzahlenAnsicht(true, migrationFehlt, kampagne, regale, laender);
    }

    /// <summary>Nur-lesende Live-Anzeige: der jüngste Zählstand je Regal — nichts wird geschrieben.</summary>
    public async Task<InventurLiveAnsicht> LiveLadenAsync(InventurKampagnenStand stand)
    {
        // A null state throws; a missing sheet loader returns the not-available view.
        if (stand == null) throw new ArgumentNullException(nameof(stand));
        if (_standLader == null) return InventurLiveAnsicht.NichtVerfuegbar;
        // The clock value is read once and returned with the view as its reference time.
        var jetzt = _jetztUtc();
        var sitzungen = stand.Plaetze.Where(p => p.IstFreigegeben)
            .Select(p => p.AktuelleSitzung!.Id).Distinct().ToHashSet();
        // With no released place, the sheet loader is not called and an empty per-shelf map is
        // returned.
        if (sitzungen.Count == 0)
            return new InventurLiveAnsicht(true, new Dictionary<InventurRegalSchluessel, DateTime?>(), jetzt);

        var stande = await _standLader() ?? [];
        // For each session of a released place, the newest count time across all its sheets is
        // taken. Sheets without a time are ignored, and a session with none is absent from the
        // dictionary.
        var jeSitzung = stande.Where(b => sitzungen.Contains(b.InventurId) && b.ZuletztGezaehltUtc != null)
            .GroupBy(b => b.InventurId)
            .ToDictionary(g => g.Key, g => (DateTime?)g.Max(b => b.ZuletztGezaehltUtc!.Value));
        return new InventurLiveAnsicht(true, InventurLiveBereich.JeRegal(stand.Plaetze, jeSitzung), jetzt);
    }

    /// <summary>
    /// Sendet die Zählbögen der offenen Sitzungen der Kampagne an die Zählgeräte.
    /// <paramref name="lagerortIds"/> begrenzt die Wahl auf einzelne Plätze; <c>null</c> meint alle.
    /// </summary>
    public async Task<InventurCloudSendeErgebnis> AnZaehlgeraeteSendenAsync(int kampagneId,
        IEnumerable<int>? lagerortIds = null, IProgress<int>? fortschritt = null)
    {
        // Role, campaign state and the Freigeben step are checked before the sender is; without a
        // sender the not-available result comes back only after these checks.
        VerlangeRolle(LagerRolle.Teamleiter, InventurRecht.Starten, "Zählbögen an die Zählgeräte senden");
        var stand = await KampagneLadenAsync(kampagneId);
        var kampagne = stand.Kampagne;
        PruefeSchritt(kampagne, InventurKampagneSchritt.Freigeben);
        if (_cloudSender == null) return InventurCloudSendeErgebnis.NichtVerfuegbar;

        // A null list means every place. Otherwise only the given ids are kept, and unknown ids
        // simply match nothing.
        var gewuenscht = lagerortIds?.ToHashSet();
        var plaetze = stand.Plaetze
            .Where(p => p.AktuelleSitzung != null && !InventurStatusMaschine.IstEndzustand(p.AktuelleSitzung.Status))
            .Where(p => gewuenscht == null || gewuenscht.Contains(p.LagerortId))
            .OrderBy(p => p.LagerortId)
            .ToList();
        // Only places whose current session is not in an end state are sent, in ascending place id
        // order. If none remain, the empty result is returned without calling the sender.
        if (plaetze.Count == 0) return InventurCloudSendeErgebnis.Leer;

        var zustaendigkeiten = await ZustaendigkeitenLadenAsync(stand);
        // For each place, the last assignment that names a person wins. When responsibilities are
        // unavailable, no person is attached.
        var personJePlatz = zustaendigkeiten.Verfuegbar
            ? zustaendigkeiten.Zuweisungen.Where(z => z.PersonId != null).GroupBy(z => z.LagerortId)
                .ToDictionary(g => g.Key, g => g.Last().PersonId!.Value)
            : new Dictionary<int, int>();
        // A person id without an entry in the team gets no person hint on its sheet.
        var nameJePerson = zustaendigkeiten.Team.ToDictionary(p => p.Id, p => p.Name);

        // Positions for all sheets are fetched in one call and grouped by session; a session
        // without positions gets an empty list.
        var positionen = await _repo.GetInventurPositionenFuerInventurenAsync(
            plaetze.Select(p => p.AktuelleSitzung!.Id));
        var positionenJeSitzung = (positionen ?? new List<InventurPosition>())
            .GroupBy(p => p.InventurId).ToDictionary(g => g.Key, g => (IReadOnlyList<InventurPosition>)g.ToList());

        // The campaign name is cut to 120 characters and person names to 40 for the sheets.
        var bezeichnung = InventurTeamBenutzer.Gekuerzt(kampagne.Bezeichnung, 120);
        var bogen = plaetze.Select(p =>
            {
                var gesetzt = personJePlatz.TryGetValue(p.LagerortId, out var wer);
                // The person id and name are set only together and only when the assigned person
                // is still in the team.
                var hinweisAufPerson = gesetzt && nameJePerson.ContainsKey(wer);
                return new InventurCloudBogen(
                    p.AktuelleSitzung!, p.Lagerort, positionenJeSitzung.TryGetValue(p.AktuelleSitzung!.Id, out var pos) ? pos : Array.Empty<InventurPosition>(),
                    kampagne.Id, bezeichnung, kampagne.Stichtag,
                    InventurRegalCloudText.Anzeige(p.Regal, stand.MehrereGebaeude), InventurRegalCloudText.Sortierung(p.Regal),
                    hinweisAufPerson ? wer : (int?)null,
                    hinweisAufPerson ? InventurTeamBenutzer.Gekuerzt(nameJePerson[wer], 40) : null);
            })
            .ToList();

        // Sending and its progress reporting are left entirely to the injected sender.
        return await _cloudSender(bogen, fortschritt);
    }

    // ---------------------------------------------------------- Protokollhilfe

    private InventurKampagneProtokollEintrag NeuerEintrag(InventurKampagne kampagne,
        InventurKampagneProtokollAktion aktion, InventurKampagneStatus? von = null, InventurKampagneStatus? nach = null)
    {
        // Statuses are stored as their integer values, or null when not given. Guid.Empty becomes
        // a null user; the name is cut to 200 characters and the time comes from the clock.
        var benutzer = _benutzerId();
        return new InventurKampagneProtokollEintrag
        {
            FirmaId = kampagne.FirmaId,
            KampagneId = kampagne.Id,
            Aktion = aktion,
            VonStatus = von is InventurKampagneStatus v ? (int)v : null,
            NachStatus = nach is InventurKampagneStatus n ? (int)n : null,
            BenutzerId = benutzer == Guid.Empty ? null : benutzer,
            BenutzerName = InventurTeamBenutzer.Gekuerzt(_benutzerName(), 200),
            Zeitpunkt = _jetztUtc(),
        };
    }

    /// <summary>
    /// Returns null on success or when the log table is missing. Any other failure returns a
    /// warning text instead of throwing, and each caller decides whether to throw it or add it to
    /// its error list.
    /// </summary>
    private async Task<string?> ProtokollierenAsync(InventurKampagneProtokollEintrag eintrag, string aktion)
    {
        try
        {
            await _repo.InsertInventurKampagneProtokollAsync(eintrag);
            return null;
        }
        catch (InventurProtokollNichtVerfuegbarException)
        {
            return null; // ohne Protokolltabelle wird still weitergemacht
        }
        catch (Exception ex)
        {
            return $"„{aktion}“ wurde gespeichert, der Protokolleintrag aber nicht: {InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)} Bitte neu laden.";
        }
    }

    /// <summary>
    /// Wirft, wenn der Protokolleintrag einer bereits gespeicherten Aktion nicht geschrieben werden konnte.
    /// </summary>
    private static void WirfWennNichtGespeichert(string? warnung, int kampagneId)
    {
        // Turns a log warning into InventurProtokollNichtGespeichertException with the campaign
        // id. It is used where a log failure must stop the caller even though the action is
        // already stored.
        if (warnung != null) throw new InventurProtokollNichtGespeichertException(kampagneId, warnung);
    }

    // ---------------------------------------------------------------- Helfer

    private void VerlangeRolle(LagerRolle mindestens, InventurRecht recht, string aktion)
    {
        // The role is compared by enum order, so any role ordered at or above the minimum passes.
        var rolle = _rolle();
        if (rolle < mindestens)
            throw new InventurBerechtigungException($"„{aktion}“ erfordert mindestens die Rolle {Beschreibe(mindestens)}; vorhanden ist {Beschreibe(rolle)}.");
        // The optional right check runs only after the role check has passed. Either failure
        // throws InventurBerechtigungException with a readable text.
        if (_recht != null && !_recht(recht))
            throw new InventurBerechtigungException($"„{aktion}“ erfordert das Recht „{InventurRechtTexte.Label(recht)}“.");
    }

    /// <summary>
    /// Known roles get German labels; any other value is shown through ToString.
    /// </summary>
    private static string Beschreibe(LagerRolle rolle) => rolle switch
    {
        LagerRolle.Mitarbeiter => "Lager-Mitarbeiter",
        LagerRolle.Teamleiter => "Teamleiter",
        LagerRolle.Admin => "Administrator",
        _ => rolle.ToString(),
    };

    private static void PruefeSchritt(InventurKampagne kampagne, InventurKampagneSchritt schritt)
    {
        // The campaign status machine decides whether the step is allowed; its Grund becomes the
        // error message when it is not.
        var uebergang = InventurKampagneStatusMaschine.Pruefe(kampagne.Status, schritt);
        if (!uebergang.Erlaubt) throw new InventurAblaufException(uebergang.Grund!);
    }

    /// <summary>
    /// Every lookup by id goes through here, so a missing campaign always surfaces as the same
    /// InventurAblaufException.
    /// </summary>
    private async Task<InventurKampagne> LadeKampagneAsync(int kampagneId)
        => await _repo.GetInventurKampagneAsync(kampagneId)
           ?? throw new InventurAblaufException("Die Inventur-Kampagne wurde nicht gefunden.");

    private async Task<Dictionary<int, LagerOrt>> LagerorteAsync()
    {
        // Null entries are dropped, and duplicate ids keep their first entry, so the dictionary
        // build cannot fail on repeated ids.
        var alle = await _repo.GetLagerorteAsync(_firmaId());
        return (alle ?? []).Where(o => o != null).GroupBy(o => o.Id).ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>
    /// Unknown ids fall back to "Lagerplatz #id", e.g. 42 gives "Lagerplatz #42".
    /// </summary>
    private static string Name(IReadOnlyDictionary<int, LagerOrt> orte, int id)
        => orte.TryGetValue(id, out var o) ? o.DisplayName : "Lagerplatz #" + id;

    private async Task PruefeLagerplaetzeAsync(IReadOnlyCollection<int> ids)
    {
        // Unknown ids are reported first, as "#id"; archived places only after that, by display
        // name. Each error carries its list of entries.
        var orte = await LagerorteAsync();
        var unbekannt = ids.Where(id => !orte.ContainsKey(id)).Select(id => "#" + id).ToList();
        if (unbekannt.Count > 0)
            throw new InventurAblaufException("Diese Lagerplätze gibt es nicht: " + string.Join(", ", unbekannt), unbekannt);
        var archiviert = ids.Where(id => orte[id].LagerplatzStatusEnum == LagerplatzStatus.Archiviert).Select(id => orte[id].DisplayName).ToList();
        if (archiviert.Count > 0)
            throw new InventurAblaufException("Archivierte Lagerplätze können nicht inventiert werden: " + string.Join(", ", archiviert), archiviert);
    }

    /// <summary>
    /// Die Sitzungsköpfe der Zuordnungen — aus den bekannten Sitzungen, fehlende einzeln nachgeladen.
    /// </summary>
    private async Task<List<LagerplatzInventur>> KoepfeAsync(IEnumerable<InventurKampagneSitzung> zuordnungen,
        IEnumerable<LagerplatzInventur> bekannte)
    {
        // Known heads are indexed by id, keeping the first of any duplicates. Assigned ids missing
        // from them are loaded one call each, and ids the repository cannot find are skipped.
        var jeId = bekannte.Where(s => s != null).GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var id in zuordnungen.Select(z => z.InventurId).Distinct())
            if (!jeId.ContainsKey(id))
            {
                var sitzung = await _repo.GetInventurAsync(id);
                if (sitzung != null) jeId[id] = sitzung;
            }
        // The result holds every known head, including sessions without an assignment here, plus
        // the ones loaded above.
        return jeId.Values.ToList();
    }

    /// <summary>
    /// Alle Positionen der aktiven Sitzungen der Kampagne — in einem Aufruf, statt je Platz eine Abfrage zu machen.
    /// </summary>
    private async Task<List<InventurPosition>> OffenePositionenAsync(IEnumerable<InventurKampagneSitzung> zuordnungen,
        IReadOnlyCollection<LagerplatzInventur> koepfe)
    {
        // Assigned sessions without a head, and those in an end state, are skipped. Only open
        // sessions contribute positions.
        var jeId = koepfe.GroupBy(k => k.Id).ToDictionary(g => g.Key, g => g.First());
        var offene = zuordnungen.Select(z => z.InventurId).Distinct()
            .Where(id => jeId.TryGetValue(id, out var k) && !InventurStatusMaschine.IstEndzustand(k.Status)).ToList();
        // With nothing open, no query is made and an empty list is returned.
        if (offene.Count == 0) return new List<InventurPosition>();
        return await _repo.GetInventurPositionenFuerInventurenAsync(offene) ?? new List<InventurPosition>();
    }

    /// <summary>
    /// An empty or blank remark is replaced by the addition. Otherwise trailing whitespace is
    /// removed and the addition follows on a new line, e.g. "Alt " plus "Storniert: x" gives "Alt",
    /// a line break, then "Storniert: x".
    /// </summary>
    private static string? BemerkungErgaenzen(string? bisher, string zusatz)
        => string.IsNullOrWhiteSpace(bisher) ? zusatz : bisher.TrimEnd() + Environment.NewLine + zusatz;
}
