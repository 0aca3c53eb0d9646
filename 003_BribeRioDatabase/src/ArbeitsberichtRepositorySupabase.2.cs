/*
 * Stores and loads work reports (Arbeitsbericht) through the Supabase client, always restricted to
 * the company currently active in DatabaseSupabase. Read methods fetch a single header row and
 * then LoadAggregateAsync adds its positions, QS details and notes to form an
 * ArbeitsberichtAggregate. Creating and submitting a report go through server-side RPC functions;
 * ParseSingle reads the returned header, and the full aggregate is then reloaded by id. Header
 * changes in SaveDraftAsync, MarkErledigtAsync, ReopenAsync and UpdatePdfStatusAsync filter on the
 * loaded RowVersion and throw DBConcurrencyException when no row matched. An active company must
 * be selected before any data method is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BribeRio.SharedModels.Arbeitsberichte;
using Supabase.Postgrest;

namespace BribeRio.Database
{
    /// <inheritdoc />
    public sealed class ArbeitsberichtRepositorySupabase : IArbeitsberichtRepository
    {
        /// <summary>
        /// Supplies both the Postgrest client and the active company model; every method reads
        /// through it.
        /// </summary>
        private readonly DatabaseSupabase _db;

        /// <summary>Initialisiert das Repository mit der bestehenden Supabase-Datenbank.</summary>
        public ArbeitsberichtRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Evaluated again on each access, so it throws InvalidOperationException whenever no
        /// company is selected or its id is zero or negative. Methods that await several calls copy
        /// it into a local so that all their queries use one value.
        /// </summary>
        private int FirmaId
        {
            get
            {
                var id = _db.FirmenModel?.Id ?? 0;
                if (id <= 0) throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt.");
                return id;
            }
        }

        /// <inheritdoc />
        public async Task<ArbeitsberichtAggregate?> GetByIdAsync(int id)
        {
            // Ids of zero or below cannot exist, so the method returns null without a query.
            if (id <= 0) return null;
            var result = await _db.Client.From<Arbeitsbericht>()
                .Where(x => x.FirmaId == FirmaId)
                .Where(x => x.Id == id)
                .Get();
            // Only an exact single match builds an aggregate. No match, or several matches,
            // returns null rather than throwing.
            return result.Models.Count == 1 ? await LoadAggregateAsync(result.Models[0]) : null;
        }

        /// <inheritdoc />
        public async Task<ArbeitsberichtAggregate?> GetByQrTokenAsync(string? qrToken)
        {
            // Null or blank tokens return null. Otherwise the token is trimmed before the equality
            // filter, so " abc " is looked up as "abc".
            if (string.IsNullOrWhiteSpace(qrToken)) return null;
            var result = await _db.Client.From<Arbeitsbericht>()
                .Where(x => x.FirmaId == FirmaId)
                .Where(x => x.BerichtQrToken == qrToken.Trim())
                .Get();
            return result.Models.Count == 1 ? await LoadAggregateAsync(result.Models[0]) : null;
        }

        /// <inheritdoc />
        public async Task<ArbeitsberichtAggregate?> GetByNummerAsync(string? nummer)
        {
            if (string.IsNullOrWhiteSpace(nummer)) return null;
            var result = await _db.Client.From<Arbeitsbericht>()
                .Where(x => x.FirmaId == FirmaId)
                .Where(x => x.Nummer == nummer.Trim().ToUpperInvariant())
                .Get();
            return result.Models.Count == 1 ? await LoadAggregateAsync(result.Models[0]) : null;
        }

        /// <inheritdoc />
        public async Task<ArbeitsberichtAggregate?> GetByLaufkarteIdAsync(int reparaturLaufkarteId)
        {
            // A non-positive Laufkarte id returns null; like the other lookups, several reports on
            // one Laufkarte also yield null.
            if (reparaturLaufkarteId <= 0) return null;
            var result = await _db.Client.From<Arbeitsbericht>()
                .Where(x => x.FirmaId == FirmaId)
                .Where(x => x.ReparaturLaufkarteId == reparaturLaufkarteId)
                .Get();
            return result.Models.Count == 1 ? await LoadAggregateAsync(result.Models[0]) : null;
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<Arbeitsbericht>> SearchAsync(ArbeitsberichtFilter filter)
        {
            // A null filter behaves like a default filter, which also decides whether finished
            // reports are included.
            filter ??= new ArbeitsberichtFilter();
            // Only the company restriction runs on the server. All of the company's reports are
            // fetched and then narrowed in memory below.
            var result = await _db.Client.From<Arbeitsbericht>()
                .Where(x => x.FirmaId == FirmaId)
                .Order(x => x.GeaendertAmUtc, Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();

            IEnumerable<Arbeitsbericht> query = result.Models;
            if (filter.Status is not null) query = query.Where(x => x.Status == filter.Status.Value);
            if (filter.MitarbeiterId is not null) query = query.Where(x => x.MitarbeiterId == filter.MitarbeiterId.Value);
            // VonUtc is inclusive and BisUtc exclusive. With Von 1 March 00:00 and Bis 2 March
            // 00:00, a report created on 2 March 00:00 is left out.
            if (filter.VonUtc is not null) query = query.Where(x => x.ErstelltAmUtc >= filter.VonUtc.Value);
            if (filter.BisUtc is not null) query = query.Where(x => x.ErstelltAmUtc < filter.BisUtc.Value);
            // Unless the filter asks for them, reports in status Erledigt are removed.
            if (!filter.ErledigteEinschliessen) query = query.Where(x => x.Status != ArbeitsberichtStatus.Erledigt);
            if (!string.IsNullOrWhiteSpace(filter.Suchtext))
            {
                var suche = filter.Suchtext.Trim();
                // Loads every position of the company so that a match in ArtikelNr, Benennung or
                // Anlage counts for its parent report. The matching report ids are collected in a
                // set.
                var positionen = await _db.Client.From<ArbeitsberichtPosition>().Where(x => x.FirmaId == FirmaId).Get();
                var positionTreffer = positionen.Models.Where(x =>
                    x.ArtikelNr.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                    x.Benennung.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                    x.Anlage.Contains(suche, StringComparison.OrdinalIgnoreCase)).Select(x => x.ArbeitsberichtId).ToHashSet();
                // A report is kept if any header text field or any of its positions contains the
                // search text, ignoring case.
                query = query.Where(x =>
                    x.Nummer.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                    x.Titel.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                    x.Beschreibung.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                    x.MitarbeiterNameSnapshot.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                    x.DurchgefuehrteArbeiten.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                    x.Mangelbericht.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                    positionTreffer.Contains(x.Id));
            }
            // This final sort replaces the server order. Reports waiting for the office
            // (Eingereicht or NichtFertigUeberIntern) get key 0 and come first, then the rest;
            // within each group the most recently changed comes first.
            return query.OrderBy(x => x.Status is ArbeitsberichtStatus.Eingereicht or ArbeitsberichtStatus.NichtFertigUeberIntern ? 0 : 1)
                .ThenByDescending(x => x.GeaendertAmUtc).ToList();
        }

        /// <summary>
        /// Makes three further queries, each restricted to the company and the header id. Positions
        /// come back ordered by PositionsNr and notes by creation time, both ascending.
        /// </summary>
        private async Task<ArbeitsberichtAggregate> LoadAggregateAsync(Arbeitsbericht kopf)
        {
            var firma = FirmaId;
            var positionen = await _db.Client.From<ArbeitsberichtPosition>()
                .Where(x => x.FirmaId == firma)
                .Where(x => x.ArbeitsberichtId == kopf.Id)
                .Order(x => x.PositionsNr, Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            var qs = await _db.Client.From<ArbeitsberichtQsDetails>()
                .Where(x => x.FirmaId == firma)
                .Where(x => x.ArbeitsberichtId == kopf.Id)
                .Get();
            var notizen = await _db.Client.From<ArbeitsberichtNotiz>()
                .Where(x => x.FirmaId == firma)
                .Where(x => x.ArbeitsberichtId == kopf.Id)
                .Order(x => x.ErstelltAmUtc, Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();
            // If no QS row exists, or more than one is found, an unsaved QS object bound to this
            // report is used. Its Id stays at the default, which SaveDraftAsync takes as a sign to
            // look up or insert.
            return new ArbeitsberichtAggregate
            {
                Kopf = kopf,
                Positionen = positionen.Models,
                QsDetails = qs.Models.Count == 1 ? qs.Models[0] : new ArbeitsberichtQsDetails { FirmaId = firma, ArbeitsberichtId = kopf.Id },
                Notizen = notizen.Models
            };
        }

        /// <inheritdoc />
        public Task<ArbeitsberichtAggregate> EnsureInitialAsync(ArbeitsberichtAnlage anlage)
            => EnsureAsync("arbeitsbericht_ensure_initial", anlage, null);

        /// <inheritdoc />
        public Task<ArbeitsberichtAggregate> EnsureForLaufkarteAsync(ArbeitsberichtAnlage anlage, int reparaturLaufkarteId)
            => EnsureAsync("arbeitsbericht_ensure_for_laufkarte", anlage, reparaturLaufkarteId);

        /// <summary>
        /// Shared by both Ensure variants. The RPC name decides whether the report is created for
        /// the repair alone or for a specific Laufkarte.
        /// </summary>
        private async Task<ArbeitsberichtAggregate> EnsureAsync(string rpc, ArbeitsberichtAnlage anlage, int? laufkarteId)
        {
            ArgumentNullException.ThrowIfNull(anlage);
            var firma = FirmaId;
            // A FirmaId of 0 on the Anlage counts as unset and is accepted. Any other value must
            // equal the active company, and a ReparaturId is required.
            if (anlage.ReparaturId <= 0 || (anlage.FirmaId != 0 && anlage.FirmaId != firma))
                throw new InvalidOperationException("Die Arbeitsbericht-Anlage gehört nicht zur aktiven Firma.");
            if (string.IsNullOrWhiteSpace(anlage.BerichtQrToken)) throw new InvalidOperationException("Für den Arbeitsbericht fehlt der QR-Token.");

            // Position snapshots are sent as anonymous objects with snake_case property names for
            // the RPC. Each one is stamped with the active company, whatever it carried before.
            var parameters = new Dictionary<string, object>
            {
                ["p_firma_id"] = firma,
                ["p_reparatur_id"] = anlage.ReparaturId,
                ["p_bericht_qr_token"] = anlage.BerichtQrToken.Trim(),
                ["p_positionen"] = anlage.PositionenSnapshot.Select(p => new
                {
                    firma_id = firma, positions_nr = p.PositionsNr, produkt_id = p.ProduktId, artikel_nr = p.ArtikelNr,
                    benennung = p.Benennung, menge = p.Menge, einheit = p.Einheit, hauptlager = p.Hauptlager,
                    hauptlagerplatz = p.Hauptlagerplatz, anlage = p.Anlage, charge = p.Charge,
                    tracking = p.Tracking, urspruenglicher_artikel = p.UrspruenglicherArtikel
                }).ToArray()
            };
            // The Laufkarte parameter is only added when an id is given, so the initial variant
            // sends no such key.
            if (laufkarteId is not null) parameters["p_reparatur_laufkarte_id"] = laufkarteId.Value;

            // The RPC answer is parsed as a one-element array of headers. Only its Id is used
            // before the full aggregate is reloaded.
            var result = await _db.Client.Rpc(rpc, parameters);
            var kopf = ParseSingle(result?.Content);
            var existing = await GetByIdAsync(kopf.Id) ?? throw new InvalidOperationException("Der angelegte Arbeitsbericht konnte nicht geladen werden.");
            var changed = false;
            // Title, description and employee are filled from the Anlage only where the stored
            // report has them empty. Values already present on an existing report are never
            // overwritten.
            if (string.IsNullOrWhiteSpace(existing.Kopf.Titel) && !string.IsNullOrWhiteSpace(anlage.Titel)) { existing.Kopf.Titel = anlage.Titel.Trim(); changed = true; }
            if (string.IsNullOrWhiteSpace(existing.Kopf.Beschreibung) && !string.IsNullOrWhiteSpace(anlage.Beschreibung)) { existing.Kopf.Beschreibung = anlage.Beschreibung.Trim(); changed = true; }
            // The employee name snapshot is set together with the id, so a report never gets an
            // employee id without a name field (at worst an empty string).
            if (existing.Kopf.MitarbeiterId is null && anlage.MitarbeiterId is not null) { existing.Kopf.MitarbeiterId = anlage.MitarbeiterId; existing.Kopf.MitarbeiterNameSnapshot = anlage.MitarbeiterNameSnapshot?.Trim() ?? string.Empty; changed = true; }
            if (changed)
            {
                existing.Kopf.GeaendertAmUtc = DateTime.UtcNow;
                // Unlike the other header updates, this one has no RowVersion filter and does not
                // check the number of updated rows.
                await _db.Client.From<Arbeitsbericht>().Where(x => x.FirmaId == firma).Where(x => x.Id == existing.Kopf.Id).Update(existing.Kopf);
                // Reloads to pick up values set by the database; if the reload finds nothing, the
                // in-memory aggregate is returned.
                existing = await GetByIdAsync(kopf.Id) ?? existing;
            }
            return existing;
        }

        /// <inheritdoc />
        public async Task SaveDraftAsync(ArbeitsberichtAggregate aggregate)
        {
            ArgumentNullException.ThrowIfNull(aggregate);
            var firma = FirmaId;
            var kopf = aggregate.Kopf ?? throw new ArgumentException("Der Berichtskopf fehlt.", nameof(aggregate));
            if (kopf.Id <= 0 || (kopf.FirmaId != 0 && kopf.FirmaId != firma))
                throw new InvalidOperationException("Der Arbeitsbericht gehört nicht zur aktiven Firma.");
            // Reports already submitted or finished are rejected before anything is written.
            if (kopf.Status is ArbeitsberichtStatus.Eingereicht or ArbeitsberichtStatus.Erledigt)
                throw new InvalidOperationException("Ein eingereichter oder erledigter Arbeitsbericht kann nicht als Entwurf geändert werden.");
            // The version is captured before the header is changed, because it filters the update
            // and detects a concurrent edit.
            var expectedVersion = kopf.RowVersion;
            kopf.FirmaId = firma;
            // The first save of an Entwurf moves it to InBearbeitung; other states are kept.
            if (kopf.Status == ArbeitsberichtStatus.Entwurf) kopf.Status = ArbeitsberichtStatus.InBearbeitung;
            kopf.GeaendertAmUtc = DateTime.UtcNow;
            var updated = await _db.Client.From<Arbeitsbericht>()
                .Where(x => x.FirmaId == firma)
                .Where(x => x.Id == kopf.Id)
                .Where(x => x.RowVersion == expectedVersion)
                .Update(kopf);
            // When the version no longer matches, no row is updated and the method throws before
            // positions, QS or notes are touched.
            if (updated.Models.Count != 1) throw new System.Data.DBConcurrencyException("Der Arbeitsbericht wurde zwischenzeitlich geändert.");

            // Positions are replaced wholesale: all stored rows are deleted, then each given
            // position is inserted with Id 0 so the database assigns new ids. An empty list leaves
            // the report without positions.
            await _db.Client.From<ArbeitsberichtPosition>().Where(x => x.FirmaId == firma).Where(x => x.ArbeitsberichtId == kopf.Id).Delete();
            foreach (var position in aggregate.Positionen)
            {
                position.Id = 0;
                position.FirmaId = firma;
                position.ArbeitsberichtId = kopf.Id;
                await _db.Client.From<ArbeitsberichtPosition>().Insert(position);
            }

            // The QS row is upserted. A positive Id updates directly, otherwise an existing row
            // for the report is looked up and its Id adopted, and only when none is found is a new
            // row inserted.
            var qs = aggregate.QsDetails ?? new ArbeitsberichtQsDetails();
            qs.FirmaId = firma;
            qs.ArbeitsberichtId = kopf.Id;
            if (qs.Id > 0)
                await _db.Client.From<ArbeitsberichtQsDetails>().Where(x => x.FirmaId == firma).Where(x => x.ArbeitsberichtId == kopf.Id).Update(qs);
            else
            {
                var existingQs = await _db.Client.From<ArbeitsberichtQsDetails>().Where(x => x.FirmaId == firma).Where(x => x.ArbeitsberichtId == kopf.Id).Get();
                if (existingQs.Models.Count == 1)
                {
                    qs.Id = existingQs.Models[0].Id;
                    await _db.Client.From<ArbeitsberichtQsDetails>().Where(x => x.FirmaId == firma).Where(x => x.ArbeitsberichtId == kopf.Id).Update(qs);
                }
                else await _db.Client.From<ArbeitsberichtQsDetails>().Insert(qs);
            }

            // Notes are replaced the same way as positions. Notes with blank text are dropped, and
            // a missing creation time is set to now.
            await _db.Client.From<ArbeitsberichtNotiz>().Where(x => x.FirmaId == firma).Where(x => x.ArbeitsberichtId == kopf.Id).Delete();
            foreach (var notiz in aggregate.Notizen.Where(x => !string.IsNullOrWhiteSpace(x.Text)))
            {
                notiz.Id = 0;
                notiz.FirmaId = firma;
                notiz.ArbeitsberichtId = kopf.Id;
                if (notiz.ErstelltAmUtc == default) notiz.ErstelltAmUtc = DateTime.UtcNow;
                await _db.Client.From<ArbeitsberichtNotiz>().Insert(notiz);
            }
        }

        /// <inheritdoc />
        public async Task<ArbeitsberichtAggregate> SubmitAsync(int arbeitsberichtId, ArbeitsberichtSubmit submit)
        {
            // The stored header and the submit data are checked by
            // ArbeitsberichtRegeln.ValidiereSubmit before the RPC is called.
            var vorhanden = await GetByIdAsync(arbeitsberichtId) ?? throw new InvalidOperationException("Arbeitsbericht wurde nicht gefunden.");
            ArbeitsberichtRegeln.ValidiereSubmit(vorhanden.Kopf, submit);
            const string rpc = "arbeitsbericht_submit";
            // The result is sent as its integer value, and optional texts are trimmed or sent as
            // empty strings. The state change itself is done by the server function.
            var parameters = new Dictionary<string, object?>
            {
                ["p_firma_id"] = FirmaId,
                ["p_arbeitsbericht_id"] = arbeitsberichtId,
                ["p_payload"] = new
                {
                    ergebnis = (int)submit.Ergebnis,
                    durchgefuehrte_arbeiten = submit.DurchgefuehrteArbeiten.Trim(),
                    kundendienst_loesung = submit.KundendienstLoesung?.Trim() ?? string.Empty,
                    mangelbericht = submit.Mangelbericht?.Trim() ?? string.Empty,
                    mitarbeiter_id = submit.MitarbeiterId,
                    mitarbeiter_name = submit.MitarbeiterName?.Trim() ?? string.Empty
                }
            };
            var result = await _db.Client.Rpc(rpc, parameters);
            var kopf = ParseSingle(result?.Content);
            // The submitted report is reloaded by the id the RPC returned, so callers see the
            // stored state.
            return await GetByIdAsync(kopf.Id) ?? throw new InvalidOperationException("Der eingereichte Arbeitsbericht konnte nicht geladen werden.");
        }

        /// <inheritdoc />
        public async Task MarkErledigtAsync(int arbeitsberichtId, int? rechnungDokumentId, int bueroBearbeiterId, string? bueroBearbeiterName)
        {
            var aggregate = await GetByIdAsync(arbeitsberichtId) ?? throw new InvalidOperationException("Arbeitsbericht wurde nicht gefunden.");
            // Only Eingereicht or NichtFertigUeberIntern reports can be finished; Entwurf,
            // InBearbeitung and Erledigt are rejected.
            if (aggregate.Kopf.Status is not (ArbeitsberichtStatus.Eingereicht or ArbeitsberichtStatus.NichtFertigUeberIntern))
                throw new InvalidOperationException("Nur ein eingereichter Arbeitsbericht kann abgeschlossen werden.");
            aggregate.Kopf.Status = ArbeitsberichtStatus.Erledigt;
            aggregate.Kopf.RechnungDokumentId = rechnungDokumentId;
            // A non-positive office user id is stored as null rather than as 0.
            aggregate.Kopf.BueroBearbeiterId = bueroBearbeiterId <= 0 ? null : bueroBearbeiterId;
            aggregate.Kopf.BueroBearbeiterNameSnapshot = bueroBearbeiterName?.Trim() ?? string.Empty;
            aggregate.Kopf.BueroAbgeschlossenAmUtc = DateTime.UtcNow;
            aggregate.Kopf.GeaendertAmUtc = DateTime.UtcNow;
            // Filters on the RowVersion read by GetByIdAsync above, so a change made since that
            // read makes the update match nothing.
            var updated = await _db.Client.From<Arbeitsbericht>()
                .Where(x => x.FirmaId == FirmaId).Where(x => x.Id == arbeitsberichtId)
                .Where(x => x.RowVersion == aggregate.Kopf.RowVersion)
                .Update(aggregate.Kopf);
            if (updated.Models.Count != 1) throw new System.Data.DBConcurrencyException("Der Arbeitsbericht wurde zwischenzeitlich geändert.");
        }

        /// <inheritdoc />
        public async Task ReopenAsync(int arbeitsberichtId, int bueroBearbeiterId, string? bueroBearbeiterName, string grund)
        {
            // The reason is checked before any database access and is later stored as a note.
            if (string.IsNullOrWhiteSpace(grund)) throw new ArgumentException("Für die Rückgabe an den Mitarbeiter ist ein Grund erforderlich.", nameof(grund));
            var aggregate = await GetByIdAsync(arbeitsberichtId) ?? throw new InvalidOperationException("Arbeitsbericht wurde nicht gefunden.");
            // Only Eingereicht or Erledigt reports can be returned to the employee.
            if (aggregate.Kopf.Status is not (ArbeitsberichtStatus.Eingereicht or ArbeitsberichtStatus.Erledigt))
                throw new InvalidOperationException("Der Arbeitsbericht kann in diesem Zustand nicht zurückgegeben werden.");
            // Returning clears every office closing field and the invoice link, so a later
            // MarkErledigtAsync starts from a clean state.
            aggregate.Kopf.Status = ArbeitsberichtStatus.NichtFertigUeberIntern;
            aggregate.Kopf.Ergebnis = ArbeitsberichtErgebnis.NichtFertigIntern;
            aggregate.Kopf.BueroBearbeiterId = null;
            aggregate.Kopf.BueroBearbeiterNameSnapshot = string.Empty;
            aggregate.Kopf.BueroAbgeschlossenAmUtc = null;
            aggregate.Kopf.RechnungDokumentId = null;
            aggregate.Kopf.GeaendertAmUtc = DateTime.UtcNow;
            var updated = await _db.Client.From<Arbeitsbericht>()
                .Where(x => x.FirmaId == FirmaId).Where(x => x.Id == arbeitsberichtId)
                .Where(x => x.RowVersion == aggregate.Kopf.RowVersion)
                .Update(aggregate.Kopf);
            if (updated.Models.Count != 1) throw new System.Data.DBConcurrencyException("Der Arbeitsbericht wurde zwischenzeitlich geändert.");
            // The Rueckgabe note is written only after the header update succeeded. Its author id
            // follows the same rule as the office user id: a non-positive value becomes null.
            await _db.Client.From<ArbeitsberichtNotiz>().Insert(new ArbeitsberichtNotiz
            {
                FirmaId = FirmaId, ArbeitsberichtId = arbeitsberichtId, ErstellerId = bueroBearbeiterId <= 0 ? null : bueroBearbeiterId,
                ErstellerNameSnapshot = bueroBearbeiterName?.Trim() ?? string.Empty,
                Bereich = ArbeitsberichtBereich.Rueckgabe, Text = grund.Trim(), ErstelltAmUtc = DateTime.UtcNow
            });
        }

        /// <inheritdoc />
        public async Task UpdatePdfStatusAsync(int arbeitsberichtId, ArbeitsberichtPdfStatus status, string? pfad, string? fehler, DateTime? erstelltAmUtc)
        {
            // No status check is made, so the PDF fields can be updated in any state. Null path or
            // error text are stored as empty strings.
            var aggregate = await GetByIdAsync(arbeitsberichtId) ?? throw new InvalidOperationException("Arbeitsbericht wurde nicht gefunden.");
            aggregate.Kopf.PdfStatus = status;
            aggregate.Kopf.PdfPfad = pfad?.Trim() ?? string.Empty;
            aggregate.Kopf.PdfFehler = fehler?.Trim() ?? string.Empty;
            aggregate.Kopf.PdfErstelltAmUtc = erstelltAmUtc;
            aggregate.Kopf.GeaendertAmUtc = DateTime.UtcNow;
            var updated = await _db.Client.From<Arbeitsbericht>()
                .Where(x => x.FirmaId == FirmaId).Where(x => x.Id == arbeitsberichtId).Where(x => x.RowVersion == aggregate.Kopf.RowVersion)
                .Update(aggregate.Kopf);
            if (updated.Models.Count != 1) throw new System.Data.DBConcurrencyException("Der Arbeitsbericht wurde zwischenzeitlich geändert.");
        }

        /// <summary>
        /// A null answer is read as an empty array. Anything other than exactly one header throws,
        /// so the RPC callers always get one row.
        /// </summary>
        private static Arbeitsbericht ParseSingle(string? content)
        {
            var models = JsonConvert.DeserializeObject<List<Arbeitsbericht>>(content ?? "[]") ?? new List<Arbeitsbericht>();
            if (models.Count != 1) throw new InvalidOperationException("Die Arbeitsbericht-Operation lieferte keinen eindeutigen Datensatz zurück.");
            return models[0];
        }
    }
}
