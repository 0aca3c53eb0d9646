/*
 * Loads and stores work reports through Supabase Postgrest, and every query, insert and RPC
 * carries the active firm's id read from the database context. Lookups find exactly one report
 * head and pass it to LoadAggregateAsync, which adds positions, QS details and notes to form an
 * aggregate. New reports are created by server RPCs through EnsureAsync, and ParseSingle reads the
 * single returned row. Draft saving, submitting, closing, reopening and PDF updates move the
 * head's Status between states, and most head updates match on RowVersion so that a stale copy
 * raises DBConcurrencyException.
 */
using System.Data;
using BribeRio.SharedModels.Arbeitsberichte;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Responses;

namespace BribeRio.Database;

/// <summary>
/// Supabase-Zugriff auf Arbeitsberichte, Originalpositionen, QS-Details,
/// Wiederöffnungs-Notizen und PDF-Status. Alle Berichtstabellen
/// verwenden den Mandantenfilter.
/// </summary>
public sealed class ArbeitsberichtRepositorySupabase : IArbeitsberichtRepository
{
    /// <summary>
    /// Shared context that supplies both the Postgrest client and the currently selected firm; the
    /// repository keeps no other state.
    /// </summary>
    private readonly DatabaseSupabase _db;

    public ArbeitsberichtRepositorySupabase(DatabaseSupabase db)
    {
        // A null context is rejected here, so later members can use _db without checks.
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Read again on every access, so a change of the selected firm in the context takes effect on
    /// the next call. A missing FirmenModel gives 0 and, like any id of 0 or less, throws instead
    /// of querying with an invalid firm.
    /// </summary>
    private int FirmaId
    {
        get
        {
            int id = _db.FirmenModel?.Id ?? 0;
            if (id <= 0) throw new InvalidOperationException(
                "Es ist keine aktive Firma ausgewählt.");
            return id;
        }
    }

    public async Task<ArbeitsberichtAggregate?> GetByIdAsync(int id)
    {
        // Ids of 0 or less cannot exist, so the method returns null without a round trip.
        if (id <= 0) return null;

        var response = await _db.Client
            .From<Arbeitsbericht>()
            .Where(x => x.FirmaId == FirmaId)
            .Where(x => x.Id == id)
            .Get();

        // Zero rows and more than one row both yield null; only a unique match is expanded into an
        // aggregate.
        return response.Models.Count == 1
            ? await LoadAggregateAsync(response.Models[0])
            : null;
    }

    public async Task<ArbeitsberichtAggregate?> GetByQrTokenAsync(string qrToken)
    {
        // A blank token yields null. Otherwise surrounding whitespace is trimmed before the
        // equality match.
        if (string.IsNullOrWhiteSpace(qrToken)) return null;

        var response = await _db.Client
            .From<Arbeitsbericht>()
            .Where(x => x.FirmaId == FirmaId)
            .Where(x => x.BerichtQrToken == qrToken.Trim())
            .Get();

        return response.Models.Count == 1
            ? await LoadAggregateAsync(response.Models[0])
            : null;
    }

    public async Task<ArbeitsberichtAggregate?> GetByNummerAsync(string nummer)
    {
        if (string.IsNullOrWhiteSpace(nummer)) return null;

        // The input is trimmed and upper-cased before the exact comparison, so " ab-12 " is looked
        // up as "AB-12".
        var response = await _db.Client
            .From<Arbeitsbericht>()
            .Where(x => x.FirmaId == FirmaId)
            .Where(x => x.Nummer == nummer.Trim().ToUpperInvariant())
            .Get();

        return response.Models.Count == 1
            ? await LoadAggregateAsync(response.Models[0])
            : null;
    }

    public async Task<ArbeitsberichtAggregate?>
        GetByLaufkarteIdAsync(int reparaturLaufkarteId)
    {
        // Only one report per repair run card is expected; if several match, the Count check below
        // returns null, just as it does when none match.
        if (reparaturLaufkarteId <= 0) return null;

        var response = await _db.Client
            .From<Arbeitsbericht>()
            .Where(x => x.FirmaId == FirmaId)
            .Where(x => x.ReparaturLaufkarteId == reparaturLaufkarteId)
            .Get();

        return response.Models.Count == 1
            ? await LoadAggregateAsync(response.Models[0])
            : null;
    }

    public async Task<IReadOnlyList<Arbeitsbericht>> SearchAsync(
        ArbeitsberichtFilter filter)
    {
        // A null filter becomes a default filter, so only the firm scope and the
        // ErledigteEinschliessen default apply.
        filter = filter ?? new ArbeitsberichtFilter();

        // All of the firm's report heads are loaded newest-changed first, and the remaining
        // criteria are applied in memory below.
        var response = await _db.Client
            .From<Arbeitsbericht>()
            .Where(x => x.FirmaId == FirmaId)
            .Order(x => x.GeaendertAmUtc, Ordering.Descending)
            .Get();

        IEnumerable<Arbeitsbericht> query = response.Models;

        if (filter.Status.HasValue)
            query = query.Where(x => x.Status == filter.Status.Value);
        if (filter.MitarbeiterId.HasValue)
            query = query.Where(x =>
                x.MitarbeiterId == filter.MitarbeiterId.Value);
        // The date range is half-open on ErstelltAmUtc: Von is inclusive and Bis is exclusive, so
        // Von 1st and Bis 2nd covers exactly the 1st.
        if (filter.VonUtc.HasValue)
            query = query.Where(x => x.ErstelltAmUtc >= filter.VonUtc.Value);
        if (filter.BisUtc.HasValue)
            query = query.Where(x => x.ErstelltAmUtc < filter.BisUtc.Value);
        // This runs after the Status filter, so a Status filter of Erledigt returns nothing unless
        // ErledigteEinschliessen is set.
        if (!filter.ErledigteEinschliessen)
            query = query.Where(x =>
                x.Status != ArbeitsberichtStatus.Erledigt);

        if (!string.IsNullOrWhiteSpace(filter.Suchtext))
        {
            // The search text is trimmed once and used for case-insensitive substring matching on
            // head fields and on position fields.
            string suche = filter.Suchtext.Trim();
            // Positions of the whole firm are fetched so that a report also matches when one of
            // its positions has the text in ArtikelNr, Benennung or Anlage. Their report ids are
            // collected into a set for the check below.
            var positionResponse = await _db.Client
                .From<ArbeitsberichtPosition>()
                .Where(x => x.FirmaId == FirmaId)
                .Get();
            var positionTreffer = positionResponse.Models
                .Where(x => x.ArtikelNr.Contains(
                        suche, StringComparison.OrdinalIgnoreCase) ||
                    x.Benennung.Contains(
                        suche, StringComparison.OrdinalIgnoreCase) ||
                    x.Anlage.Contains(
                        suche, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.ArbeitsberichtId)
                .ToHashSet();
            query = query.Where(x =>
                x.Nummer.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                x.Titel.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                x.Beschreibung.Contains(
                    suche, StringComparison.OrdinalIgnoreCase) ||
                x.MitarbeiterNameSnapshot.Contains(
                    suche, StringComparison.OrdinalIgnoreCase) ||
                x.DurchgefuehrteArbeiten.Contains(
                    suche, StringComparison.OrdinalIgnoreCase) ||
                x.Mangelbericht.Contains(
                    suche, StringComparison.OrdinalIgnoreCase) ||
                positionTreffer.Contains(x.Id));
        }

        // Reports waiting for the office (BereitFuerBuero or ZurueckErlaubt) get sort key 0 and
        // come first, and all others get 1. Within each group the newest change comes first; for
        // example, an Erledigt report changed today sorts after a BereitFuerBuero one changed last
        // week.
        return query
            .OrderBy(x => x.Status == ArbeitsberichtStatus.BereitFuerBuero ||
                x.Status == ArbeitsberichtStatus.ZurueckErlaubt ? 0 : 1)
            .ThenByDescending(x => x.GeaendertAmUtc)
            .ToList();
    }

    /// <summary>
    /// The initial report for a repair is created or fetched on the server by the RPC, and no run
    /// card id is sent.
    /// </summary>
    public Task<ArbeitsberichtAggregate> EnsureInitialAsync(
        ArbeitsberichtAnlage anlage) =>
        EnsureAsync("arbeitsbericht_ensure_initial", anlage, null);

    /// <summary>
    /// Same as the initial case, but the run card id is passed so that the server ties the report
    /// to that repair run card.
    /// </summary>
    public Task<ArbeitsberichtAggregate> EnsureForLaufkarteAsync(
        ArbeitsberichtAnlage anlage, int reparaturLaufkarteId) =>
        EnsureAsync("arbeitsbericht_ensure_for_laufkarte",
            anlage, reparaturLaufkarteId);

    /// <summary>
    /// Saves the full aggregate: the head with an optimistic version check, then replaces positions
    /// and notes, then updates or inserts the QS details.
    /// </summary>
    public async Task SaveDraftAsync(ArbeitsberichtAggregate aggregate)
    {
        ArgumentNullException.ThrowIfNull(aggregate);
        int firma = FirmaId;
        var kopf = aggregate.Kopf ?? throw new ArgumentException(
            "Der Berichtskopf fehlt.", nameof(aggregate));
        // A head with no id, or one stamped with another firm, is refused. A FirmaId of 0 is
        // accepted and stamped with the active firm below.
        if (kopf.Id <= 0 || (kopf.FirmaId != 0 && kopf.FirmaId != firma))
            throw new InvalidOperationException(
                "Der Arbeitsbericht gehört nicht zur aktiven Firma.");
        // Drafts can only be edited before submission or after a return; BereitFuerBuero and
        // Erledigt are closed to editing.
        if (kopf.Status is ArbeitsberichtStatus.BereitFuerBuero
            or ArbeitsberichtStatus.Erledigt)
            throw new InvalidOperationException(
                "Ein eingereichter oder erledigter Arbeitsbericht kann nicht " +
                "als Entwurf geändert werden.");

        // The version read by the caller is kept before the head is changed, so that the WHERE
        // below matches only the row the caller loaded.
        long expectedVersion = kopf.RowVersion;
        kopf.FirmaId = firma;
        // Saving a fresh draft the first time moves it from Entwurf to InBearbeitung; other
        // editable states are left as they are.
        if (kopf.Status == ArbeitsberichtStatus.Entwurf)
            kopf.Status = ArbeitsberichtStatus.InBearbeitung;
        kopf.GeaendertAmUtc = DateTime.UtcNow;

        var update = await _db.Client
            .From<Arbeitsbericht>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.Id == kopf.Id)
            .Where(x => x.RowVersion == expectedVersion)
            .Update(kopf);
        // If no row matched, the stored RowVersion differed from the one read earlier (or the row
        // is gone), and the save stops before children are touched.
        if (update.Models.Count != 1)
            throw new DBConcurrencyException(
                "Der Arbeitsbericht wurde zwischenzeitlich geändert.");

        // Positions are fully replaced: all existing rows for this report are deleted, then each
        // position in the aggregate is inserted again.
        await _db.Client.From<ArbeitsberichtPosition>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.ArbeitsberichtId == kopf.Id)
            .Delete();
        foreach (var position in aggregate.Positionen)
        {
            // The id is cleared because the earlier row was just deleted; firm and report ids are
            // forced so that a position cannot be written under another report.
            position.Id = 0;
            position.FirmaId = firma;
            position.ArbeitsberichtId = kopf.Id;
            await _db.Client.From<ArbeitsberichtPosition>().Insert(position);
        }

        // A missing QS object becomes an empty one, so every saved report ends up with a QS row.
        var qs = aggregate.QsDetails ?? new ArbeitsberichtQsDetails();
        qs.FirmaId = firma;
        qs.ArbeitsberichtId = kopf.Id;
        // A known id means the row exists and is updated by firm and report. Without an id, the
        // row is looked up first so that a second QS row is not inserted, for example when
        // LoadAggregateAsync supplied an unsaved placeholder.
        if (qs.Id > 0)
        {
            await _db.Client.From<ArbeitsberichtQsDetails>()
                .Where(x => x.FirmaId == firma)
                .Where(x => x.ArbeitsberichtId == kopf.Id)
                .Update(qs);
        }
        else
        {
            var existing = await _db.Client
                .From<ArbeitsberichtQsDetails>()
                .Where(x => x.FirmaId == firma)
                .Where(x => x.ArbeitsberichtId == kopf.Id)
                .Get();
            if (existing.Models.Count == 1)
            {
                qs.Id = existing.Models[0].Id;
                await _db.Client.From<ArbeitsberichtQsDetails>()
                    .Where(x => x.FirmaId == firma)
                    .Where(x => x.ArbeitsberichtId == kopf.Id)
                    .Update(qs);
            }
            else
            {
                await _db.Client.From<ArbeitsberichtQsDetails>().Insert(qs);
            }
        }

        // Notes are replaced the same way as positions. Blank notes are dropped, and a note
        // without a creation time gets the current UTC time.
        await _db.Client.From<ArbeitsberichtNotiz>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.ArbeitsberichtId == kopf.Id)
            .Delete();
        foreach (var notiz in aggregate.Notizen.Where(x =>
                     !string.IsNullOrWhiteSpace(x.Text)))
        {
            notiz.Id = 0;
            notiz.FirmaId = firma;
            notiz.ArbeitsberichtId = kopf.Id;
            if (notiz.ErstelltAmUtc == default)
                notiz.ErstelltAmUtc = DateTime.UtcNow;
            await _db.Client.From<ArbeitsberichtNotiz>().Insert(notiz);
        }
    }

    public async Task<ArbeitsberichtAggregate> SubmitAsync(
        int arbeitsberichtId, ArbeitsberichtSubmit submit)
    {
        // The current aggregate is loaded so that ArbeitsberichtRegeln.ValidiereSubmit can check
        // the head against the submission before the server is called.
        var existing = await GetByIdAsync(arbeitsberichtId) ??
            throw new InvalidOperationException(
                "Arbeitsbericht wurde nicht gefunden.");
        ArbeitsberichtRegeln.ValidiereSubmit(existing.Kopf, submit);

        // The state change itself runs in the server RPC. Ergebnis is sent as its integer value
        // and the text fields are trimmed, with null optional fields sent as empty strings.
        var response = await _db.Client.Rpc(
            "arbeitsbericht_submit",
            new Dictionary<string, object?>
            {
                ["p_firma_id"] = FirmaId,
                ["p_arbeitsbericht_id"] = arbeitsberichtId,
                ["p_payload"] = new
                {
                    ergebnis = (int)submit.Ergebnis,
                    // Pflicht ist der tatsächlich durchgeführte Arbeitsumfang.
                    // Die ergänzenden Mitarbeiter- und Büro-/Mangelfelder sind
                    // optional; vorhandene Werte werden getrimmt übernommen.
                    DurchgefuehrteArbeiten =
                        submit.DurchgefuehrteArbeiten.Trim(),
                    kundendienstloesung =
                        submit.KundendienstLoesung?.Trim() ?? string.Empty,
                    mangelbericht =
                        submit.Mangelbericht?.Trim() ?? string.Empty,
                    mitarbeiterId = submit.MitarbeiterId,
                    mitarbeiterName =
                        submit.MitarbeiterName?.Trim() ?? string.Empty
                }
            });

        // The RPC must return exactly one head row, and its id is then used to reload the complete
        // aggregate in its submitted state.
        var kopf = ParseSingle(response?.Content);
        return await GetByIdAsync(kopf.Id) ??
            throw new InvalidOperationException(
                "Der eingereichte Arbeitsbericht konnte nicht geladen werden.");
    }

    public async Task MarkErledigtAsync(
        int arbeitsberichtId, int? rechnungDokumentId,
        int bueroBearbeiterId, string bueroBearbeiterName)
    {
        var aggregate = await GetByIdAsync(arbeitsberichtId) ??
            throw new InvalidOperationException(
                "Arbeitsbericht wurde nicht gefunden.");
        // Closing is allowed from BereitFuerBuero and from ZurueckErlaubt; any other status is
        // refused.
        if (aggregate.Kopf.Status is not ArbeitsberichtStatus.BereitFuerBuero
            and not ArbeitsberichtStatus.ZurueckErlaubt)
            throw new InvalidOperationException(
                "Nur ein eingereichter Arbeitsbericht kann abgeschlossen werden.");

        aggregate.Kopf.Status = ArbeitsberichtStatus.Erledigt;
        aggregate.Kopf.RechnungDokumentId = rechnungDokumentId;
        // A clerk id of 0 or less is stored as null, and a null name as an empty string.
        aggregate.Kopf.BueroBearbeiterId = bueroBearbeiterId > 0
            ? bueroBearbeiterId : null;
        aggregate.Kopf.BueroBearbeiterNameSnapshot =
            bueroBearbeiterName?.Trim() ?? string.Empty;
        aggregate.Kopf.BueroAbgeschlossenAmUtc = DateTime.UtcNow;
        aggregate.Kopf.GeaendertAmUtc = DateTime.UtcNow;

        // The update matches only while the stored RowVersion still equals the one just loaded by
        // GetByIdAsync; otherwise no row changes and a concurrency error is thrown.
        var update = await _db.Client.From<Arbeitsbericht>()
            .Where(x => x.FirmaId == FirmaId)
            .Where(x => x.Id == arbeitsberichtId)
            .Where(x => x.RowVersion == aggregate.Kopf.RowVersion)
            .Update(aggregate.Kopf);
        if (update.Models.Count != 1)
            throw new DBConcurrencyException(
                "Der Arbeitsbericht wurde zwischenzeitlich geändert.");
    }

    public async Task ReopenAsync(int arbeitsberichtId,
        int bueroBearbeiterId, string bueroBearbeiterName, string grund)
    {
        // A return without a reason is refused before any loading, because the reason is stored as
        // a note below.
        if (string.IsNullOrWhiteSpace(grund))
            throw new ArgumentException(
                "Für die Rückgabe an den Mitarbeiter ist ein Grund " +
                "erforderlich.", nameof(grund));

        var aggregate = await GetByIdAsync(arbeitsberichtId) ??
            throw new InvalidOperationException(
                "Arbeitsbericht wurde nicht gefunden.");
        // Only submitted or completed reports can be returned. Returning clears all office
        // completion fields and resets Ergebnis to Offen.
        if (aggregate.Kopf.Status is not
            (ArbeitsberichtStatus.BereitFuerBuero or ArbeitsberichtStatus.Erledigt))
            throw new InvalidOperationException(
                "Der Arbeitsbericht kann in diesem Zustand nicht " +
                "zurückgegeben werden.");

        // The report goes back to ZurueckErlaubt, which SaveDraftAsync accepts as editable and
        // which SearchAsync sorts to the top.
        aggregate.Kopf.Status = ArbeitsberichtStatus.ZurueckErlaubt;
        aggregate.Kopf.Ergebnis = ArbeitsberichtErgebnis.Offen;
        aggregate.Kopf.BueroBearbeiterId = null;
        aggregate.Kopf.BueroBearbeiterNameSnapshot = string.Empty;
        aggregate.Kopf.BueroAbgeschlossenAmUtc = null;
        aggregate.Kopf.RechnungDokumentId = null;
        aggregate.Kopf.GeaendertAmUtc = DateTime.UtcNow;
        var update = await _db.Client.From<Arbeitsbericht>()
            .Where(x => x.FirmaId == FirmaId)
            .Where(x => x.Id == arbeitsberichtId)
            .Where(x => x.RowVersion == aggregate.Kopf.RowVersion)
            .Update(aggregate.Kopf);
        if (update.Models.Count != 1)
            throw new DBConcurrencyException(
                "Der Arbeitsbericht wurde zwischenzeitlich geändert.");

        // The reason is recorded as an Abschluss note only after the head update succeeded, so a
        // concurrency failure leaves no stray note behind.
        await _db.Client.From<ArbeitsberichtNotiz>().Insert(new ArbeitsberichtNotiz
        {
            FirmaId = FirmaId,
            ArbeitsberichtId = arbeitsberichtId,
            Bereich = ArbeitsberichtBereich.Abschluss,
            Text = grund.Trim(),
            ErstellerId = bueroBearbeiterId > 0 ? bueroBearbeiterId : null,
            ErstellerNameSnapshot = bueroBearbeiterName?.Trim() ?? string.Empty,
            ErstelltAmUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Records the outcome of PDF generation on the report head without changing its workflow
    /// status.
    /// </summary>
    public async Task UpdatePdfStatusAsync(int arbeitsberichtId,
        ArbeitsberichtPdfStatus status, string? pfad, string? fehler,
        DateTime? erstelltAmUtc)
    {
        var aggregate = await GetByIdAsync(arbeitsberichtId) ??
            throw new InvalidOperationException(
                "Arbeitsbericht wurde nicht gefunden.");
        // Null path or error text are stored as empty strings. erstelltAmUtc is stored as given,
        // including null.
        aggregate.Kopf.PdfStatus = status;
        aggregate.Kopf.PdfPfad = pfad?.Trim() ?? string.Empty;
        aggregate.Kopf.PdfFehler = fehler?.Trim() ?? string.Empty;
        aggregate.Kopf.PdfErstelltAmUtc = erstelltAmUtc;
        aggregate.Kopf.GeaendertAmUtc = DateTime.UtcNow;

        // As in the other head updates, a concurrent change to the row makes the match fail and
        // throws DBConcurrencyException.
        var update = await _db.Client.From<Arbeitsbericht>()
            .Where(x => x.FirmaId == FirmaId)
            .Where(x => x.Id == arbeitsberichtId)
            .Where(x => x.RowVersion == aggregate.Kopf.RowVersion)
            .Update(aggregate.Kopf);
        if (update.Models.Count != 1)
            throw new DBConcurrencyException(
                "Der Arbeitsbericht wurde zwischenzeitlich geändert.");
    }

    /// <summary>
    /// Shared by both Ensure methods. The RPC creates or returns the report for the repair, and the
    /// head is then enriched with fields from the Anlage that the server row lacks.
    /// </summary>
    private async Task<ArbeitsberichtAggregate> EnsureAsync(string rpc,
        ArbeitsberichtAnlage anlage, int? laufkarteId)
    {
        ArgumentNullException.ThrowIfNull(anlage);
        int firma = FirmaId;
        // The repair id must be positive, and the Anlage must belong to the active firm or carry
        // no firm (0).
        if (anlage.ReparaturId <= 0 ||
            (anlage.FirmaId != 0 && anlage.FirmaId != firma))
            throw new InvalidOperationException(
                "Die Arbeitsbericht-Anlage gehört nicht zur aktiven Firma.");
        // The QR token is required because it is sent to the RPC and later used by
        // GetByQrTokenAsync.
        if (string.IsNullOrWhiteSpace(anlage.BerichtQrToken))
            throw new InvalidOperationException(
                "Für den Arbeitsbericht fehlt der QR-Token.");

        // Parameter and position keys are snake_case because they are sent as named RPC arguments
        // and JSON fields. Each position carries the active firm id.
        var payload = new Dictionary<string, object?>
        {
            ["p_firma_id"] = firma,
            ["p_reparatur_id"] = anlage.ReparaturId,
            ["p_bericht_qr_token"] = anlage.BerichtQrToken.Trim(),
            ["p_positionen"] = anlage.PositionenSnapshot.Select(p => new
            {
                firma_id = firma,
                positions_nr = p.PositionsNr,
                produkt_id = p.ProduktId,
                artikel_nr = p.ArtikelNr,
                benennung = p.Benennung,
                menge = p.Menge,
                einheit = p.Einheit,
                hauptlager = p.Hauptlager,
                hauptlagerplatz = p.Hauptlagerplatz,
                anlage = p.Anlage,
                charge = p.Charge,
                tracking = p.Tracking,
                urspruenglicher_artikel = p.UrspruenglicherArtikel
            }).ToArray()
        };
        // The run card parameter is added only when it is given, so the initial RPC receives no
        // such key.
        if (laufkarteId.HasValue)
            payload["p_reparatur_laufkarte_id"] = laufkarteId.Value;

        var response = await _db.Client.Rpc(rpc, payload);
        // The RPC must return exactly one head, which is then reloaded with all of its children.
        var kopf = ParseSingle(response?.Content);
        var existing = await GetByIdAsync(kopf.Id) ??
            throw new InvalidOperationException(
                "Der angelegte Arbeitsbericht konnte nicht geladen werden.");

        // Values are filled in only where the stored head is empty, so a report that already
        // exists keeps its title, description and employee.
        bool geaendert = false;
        if (string.IsNullOrWhiteSpace(existing.Kopf.Titel) &&
            !string.IsNullOrWhiteSpace(anlage.Titel))
        {
            existing.Kopf.Titel = anlage.Titel.Trim();
            geaendert = true;
        }
        if (string.IsNullOrWhiteSpace(existing.Kopf.Beschreibung) &&
            !string.IsNullOrWhiteSpace(anlage.Beschreibung))
        {
            existing.Kopf.Beschreibung = anlage.Beschreibung.Trim();
            geaendert = true;
        }
        if (!existing.Kopf.MitarbeiterId.HasValue &&
            anlage.MitarbeiterId.HasValue)
        {
            existing.Kopf.MitarbeiterId = anlage.MitarbeiterId;
            existing.Kopf.MitarbeiterNameSnapshot =
                anlage.MitarbeiterNameSnapshot?.Trim() ?? string.Empty;
            geaendert = true;
        }
        if (geaendert)
        {
            existing.Kopf.GeaendertAmUtc = DateTime.UtcNow;
            // This update matches by firm and id only, with no RowVersion condition, and it runs
            // only if a field was filled.
            await _db.Client.From<Arbeitsbericht>()
                .Where(x => x.FirmaId == firma)
                .Where(x => x.Id == existing.Kopf.Id)
                .Update(existing.Kopf);
            // The aggregate is reloaded to pick up values set by the database; if the reload finds
            // nothing, the in-memory copy is returned.
            existing = await GetByIdAsync(kopf.Id) ?? existing;
        }
        return existing;
    }

    /// <summary>
    /// Builds the aggregate from three firm-scoped queries: positions sorted by PositionsNr and
    /// notes sorted by creation time, both ascending.
    /// </summary>
    private async Task<ArbeitsberichtAggregate> LoadAggregateAsync(
        Arbeitsbericht kopf)
    {
        int firma = FirmaId;
        var positionen = await _db.Client
            .From<ArbeitsberichtPosition>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.ArbeitsberichtId == kopf.Id)
            .Order(x => x.PositionsNr, Ordering.Ascending)
            .Get();
        var qs = await _db.Client.From<ArbeitsberichtQsDetails>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.ArbeitsberichtId == kopf.Id)
            .Get();
        var notizen = await _db.Client.From<ArbeitsberichtNotiz>()
            .Where(x => x.FirmaId == firma)
            .Where(x => x.ArbeitsberichtId == kopf.Id)
            .Order(x => x.ErstelltAmUtc, Ordering.Ascending)
            .Get();

        // When there is not exactly one QS row, an unsaved placeholder tied to this firm and
        // report is returned. It has no id, so SaveDraftAsync looks it up or inserts it.
        return new ArbeitsberichtAggregate
        {
            Kopf = kopf,
            Positionen = positionen.Models,
            QsDetails = qs.Models.Count == 1
                ? qs.Models[0]
                : new ArbeitsberichtQsDetails
                {
                    FirmaId = firma,
                    ArbeitsberichtId = kopf.Id
                },
            Notizen = notizen.Models
        };
    }

    private static Arbeitsbericht ParseSingle(string? content)
    {
        // Null content is treated as "[]", and a null result from deserialization becomes an empty
        // list, so both end in the exception below.
        var rows = Newtonsoft.Json.JsonConvert
            .DeserializeObject<List<Arbeitsbericht>>(content ?? "[]")
            ?? new List<Arbeitsbericht>();
        // Zero or several rows are both errors, because the callers then reload the report by this
        // single id.
        if (rows.Count != 1)
            throw new InvalidOperationException(
                "Die Arbeitsbericht-Operation lieferte keinen eindeutigen " +
                "Datensatz zurück.");
        return rows[0];
    }
}
