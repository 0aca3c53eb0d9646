/*
 * Reads and writes booking-assignment data (semantic mappings, rules, partner defaults, learning
 * entries, per-line assignments and model metadata) in Supabase tables through the Postgrest
 * client, scoped to the current firm. Each query method first awaits the session check in
 * EnsureAsync, then filters by the firm id taken from the shared DatabaseSupabase instance and
 * stamps that id onto anything it writes. Upserts find an existing row by a key (category,
 * normalized partner name, model type or Id), then either update that row by Id or insert and copy
 * the generated Id back into the passed object. Null result lists from the client are returned as
 * empty lists.
 */
using BribeRio.SharedModels.Kontierung;
using Supabase.Postgrest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public sealed class KontierungRepositorySupabase : IKontierungRepository
    {
        private readonly DatabaseSupabase _db;

        /// <summary>
        /// Falls back to 0 when no firm model is loaded, so reads then match only rows with firm id
        /// 0 and writes are stamped with 0.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        /// <summary>
        /// Falls back to Guid.Empty when there is no current user-firm link.
        /// </summary>
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        public KontierungRepositorySupabase(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Each query method awaits this before its first query, so the session is checked before
        /// the client is used.
        /// </summary>
        private async Task EnsureAsync()
        {
            await _db.EnsureSessionValidAsync();
        }

        public async Task<List<KontierungsSemantikMapping>> GetSemantikMappingsAsync(CancellationToken ct = default)
        {
            await EnsureAsync();
            // The "aktiv" filter compares the column to the string "true"; results come back
            // lowest SortOrder first.
            var response = await _db.Client.From<KontierungsSemantikMapping>()
                .Where(x => x.FirmaId == FirmaId)
                .Filter("aktiv", Constants.Operator.Equals, "true")
                .Order(x => x.SortOrder, Constants.Ordering.Ascending)
                .Get();
            return response.Models ?? new List<KontierungsSemantikMapping>();
        }

        public async Task<KontierungsSemantikMapping> UpsertSemantikMappingAsync(KontierungsSemantikMapping mapping, CancellationToken ct = default)
        {
            await EnsureAsync();
            // The firm id is overwritten from the session, so any value the caller set is ignored.
            mapping.FirmaId = FirmaId;

            // All of the firm's mappings are loaded, active or not, and matched in memory ignoring
            // case, so "Miete" and "MIETE" resolve to the same row instead of a second insert.
            var existingList = (await _db.Client.From<KontierungsSemantikMapping>()
                .Where(x => x.FirmaId == FirmaId)
                .Get()).Models;

            var existing = existingList?.FirstOrDefault(x =>
                string.Equals(x.SemantischeKategorie, mapping.SemantischeKategorie, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                // The matched row's Id is copied in, and the whole passed object is written over
                // that row.
                mapping.Id = existing.Id;
                await _db.Client.From<KontierungsSemantikMapping>()
                    .Where(x => x.Id == mapping.Id)
                    .Update(mapping);
                return mapping;
            }
            else
            {
                // Only the first returned row's Id is copied back; if the insert returns no rows,
                // the Id stays as the caller passed it.
                var inserted = (await _db.Client.From<KontierungsSemantikMapping>().Insert(mapping)).Models;
                var insertedFirst = inserted?.FirstOrDefault();
                if (insertedFirst != null)
                {
                    mapping.Id = insertedFirst.Id;
                }
                return mapping;
            }
        }

        public async Task<List<KontierungsRegel>> GetAktiveRegelnAsync(CancellationToken ct = default)
        {
            await EnsureAsync();
            // Highest Prioritaet comes first, so callers that take the first matching rule get the
            // strongest one.
            var response = await _db.Client.From<KontierungsRegel>()
                .Where(x => x.FirmaId == FirmaId)
                .Filter("aktiv", Constants.Operator.Equals, "true")
                .Order(x => x.Prioritaet, Constants.Ordering.Descending)
                .Get();
            return response.Models ?? new List<KontierungsRegel>();
        }

        public async Task<KontierungsRegel> AddRegelAsync(KontierungsRegel regel, CancellationToken ct = default)
        {
            await EnsureAsync();
            regel.FirmaId = FirmaId;
            // The user id is stamped only here; UpdateRegelAsync refreshes FirmaId and UpdatedAt
            // but leaves UserId as passed.
            regel.UserId = UserId;

            var result = (await _db.Client.From<KontierungsRegel>().Insert(regel)).Models;
            var inserted = result?.FirstOrDefault();
            if (inserted != null) regel.Id = inserted.Id;
            return regel;
        }

        public async Task UpdateRegelAsync(KontierungsRegel regel, CancellationToken ct = default)
        {
            await EnsureAsync();
            regel.FirmaId = FirmaId;
            // The update is matched by Id alone.
            regel.UpdatedAt = DateTime.UtcNow;
            await _db.Client.From<KontierungsRegel>()
                .Where(x => x.Id == regel.Id)
                .Update(regel);
        }

        public async Task<PartnerKontierungsDefault?> FindPartnerDefaultAsync(string partnerNormalized, string? ibanHash, CancellationToken ct = default)
        {
            // A blank or whitespace name returns null before any session check or query.
            if (string.IsNullOrWhiteSpace(partnerNormalized)) return null;
            await EnsureAsync();

            // Every default of the firm is loaded, and the name match and ranking run in memory.
            var response = await _db.Client.From<PartnerKontierungsDefault>()
                .Where(x => x.FirmaId == FirmaId)
                .Get();

            var alle = response.Models ?? new List<PartnerKontierungsDefault>();

            // Name matches ignore case; rows whose IbanHash equals the given one rank first, then
            // the most-used. Example: rows A (hash h1, 2 uses) and B (hash h2, 9 uses); with h1, A
            // wins, and with h3, both rank 1 and B wins on uses. A row whose name matches is
            // returned even when its IBAN hash differs.
            return alle
                .Where(x => string.Equals(x.PartnerNameNormalized, partnerNormalized, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.IbanHash != ibanHash ? 1 : 0)
                .ThenByDescending(x => x.Verwendungen)
                .FirstOrDefault();
        }

        public async Task<PartnerKontierungsDefault> UpsertPartnerDefaultAsync(PartnerKontierungsDefault def, CancellationToken ct = default)
        {
            await EnsureAsync();
            def.FirmaId = FirmaId;
            def.UserId = UserId;
            def.UpdatedAt = DateTime.UtcNow;

            // Because the lookup also accepts a name-only match, a default with a new IBAN hash
            // updates the existing row for that partner and writes the new hash over it.
            var existing = await FindPartnerDefaultAsync(def.PartnerNameNormalized, def.IbanHash, ct);
            if (existing != null)
            {
                def.Id = existing.Id;
                // The counter continues from the stored value, not the passed one: stored 4
                // becomes 5.
                def.Verwendungen = existing.Verwendungen + 1;
                await _db.Client.From<PartnerKontierungsDefault>()
                    .Where(x => x.Id == def.Id)
                    .Update(def);
                return def;
            }
            else
            {
                // A new partner default starts at one use.
                def.Verwendungen = 1;
                var inserted = (await _db.Client.From<PartnerKontierungsDefault>().Insert(def)).Models;
                var insertedFirst = inserted?.FirstOrDefault();
                if (insertedFirst != null) def.Id = insertedFirst.Id;
                return def;
            }
        }

        public async Task AddLernEintragAsync(BuchungsLernEintrag eintrag, CancellationToken ct = default)
        {
            await EnsureAsync();
            eintrag.FirmaId = FirmaId;
            eintrag.UserId = UserId;
            // The confirmation time is set to UTC now; FindHistorieAsync sorts newest first by
            // this field.
            eintrag.BestaetigtAm = DateTime.UtcNow;
            var inserted = (await _db.Client.From<BuchungsLernEintrag>().Insert(eintrag)).Models;
            var firstResult = inserted?.FirstOrDefault();
            if (firstResult != null) eintrag.Id = firstResult.Id;
        }

        public async Task<int> GetBestaetigtePositionenCountAsync(CancellationToken ct = default)
        {
            await EnsureAsync();
            var response = await _db.Client.From<BuchungsLernEintrag>()
                .Where(x => x.FirmaId == FirmaId)
                .Get();
            var items = response.Models ?? new List<BuchungsLernEintrag>();
            // All of the firm's learning entries are loaded, and only those tied to an entry line
            // are counted.
            return items.Count(x => x.EntryLineId != null);
        }

        public async Task<List<BuchungsLernEintrag>> FindHistorieAsync(
            string partnerNormalized,
            string positionTextHash,
            int max = 20,
            CancellationToken ct = default)
        {
            await EnsureAsync();

            // Partner and position-hash matches are filtered in the query, and the newest max * 3
            // of them are loaded (60 for max = 20).
            var abfrage = _db.Client.From<BuchungsLernEintrag>().Where(x => x.FirmaId == FirmaId);
            // With no position hash only the partner filter is used; otherwise the server returns
            // rows matching either the partner or the hash.
            abfrage = string.IsNullOrEmpty(positionTextHash)
                ? abfrage.Where(x => x.PartnerNameNormalized == partnerNormalized)
                : abfrage.Or(new List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
                {
                    new QueryFilter("partner_name_normalized", Constants.Operator.Equals, partnerNormalized),
                    new QueryFilter("position_text_hash", Constants.Operator.Equals, positionTextHash)
                });
            var response = await abfrage
                .Order(x => x.BestaetigtAm, Constants.Ordering.Descending)
                .Limit(max * 3)
                .Get();

            var alle = response.Models ?? new List<BuchungsLernEintrag>();

            // The in-memory filter repeats the server condition and keeps the newest-first order,
            // so for max = 5 up to 15 rows are loaded and the first 5 returned.
            return alle
                .Where(x => x.PartnerNameNormalized == partnerNormalized
                         || (!string.IsNullOrEmpty(positionTextHash) && x.PositionTextHash == positionTextHash))
                .Take(max)
                .ToList();
        }

        // ===== PRO POSITIONS-KONTIERUNG =====

        public async Task<List<LineKontierung>> GetLineKontierungenByBelegAsync(int belegId, CancellationToken ct = default)
        {
            // Both firm and document id must match.
            await EnsureAsync();
            var response = await _db.Client.From<LineKontierung>()
                .Where(x => x.FirmaId == FirmaId && x.BelegId == belegId)
                .Get();
            return response.Models ?? new List<LineKontierung>();
        }

        public async Task<LineKontierung> UpsertLineKontierungAsync(LineKontierung line, CancellationToken ct = default)
        {
            await EnsureAsync();
            line.FirmaId = FirmaId;
            line.UpdatedAt = DateTime.UtcNow;

            // An Id above 0 is treated as an existing row; 0 or less always takes the insert path.
            if (line.Id > 0)
            {
                var existing = (await _db.Client.From<LineKontierung>()
                    .Where(x => x.Id == line.Id)
                    .Get()).Models?.FirstOrDefault();
                // The stored creation time is copied back so the full-object update keeps it; if
                // no row is found the caller's value stays.
                if (existing != null) line.CreatedAt = existing.CreatedAt;

                await _db.Client.From<LineKontierung>()
                    .Where(x => x.Id == line.Id)
                    .Update(line);
                return line;
            }

            // On insert both CreatedAt and UpdatedAt are set from separate UtcNow calls, so they
            // can differ slightly.
            line.CreatedAt = DateTime.UtcNow;
            var inserted = (await _db.Client.From<LineKontierung>().Insert(line)).Models?.FirstOrDefault();
            if (inserted != null) line.Id = inserted.Id;
            return line;
        }

        public async Task DeleteLineKontierungAsync(int id, CancellationToken ct = default)
        {
            await EnsureAsync();
            // The firm filter keeps a delete from touching another firm's row with the same Id.
            await _db.Client.From<LineKontierung>()
                .Where(x => x.Id == id && x.FirmaId == FirmaId)
                .Delete();
        }

        public async Task SyncLineKontierungenByBelegAsync(int belegId, IReadOnlyList<LineKontierung> rows, CancellationToken ct = default)
        {
            // Bestand holen und Diff berechnen
            var existing = await GetLineKontierungenByBelegAsync(belegId, ct);
            // The plan is computed from the Ids as they stand before any upsert, so Ids assigned
            // by inserts in the loop below are not part of it.
            var plan = KontierungSyncPlanner.Plan(
                existing.Select(e => e.Id),
                rows.Select(r => r.Id));

            // Upsert: Id=0 → Insert, Id>0 → Update
            foreach (var row in rows)
            {
                // Each row is moved onto this document and then written one at a time; inserts
                // fill in the row's Id. Nothing groups these writes, so a failure part way keeps
                // the writes already made and skips the deletes.
                row.BelegId = belegId;
                await UpsertLineKontierungAsync(row, ct);
            }

            // Löschen: alle Bestandszeilen, deren Id im neuen Zustand fehlt
            foreach (var id in plan.ToDeleteIds)
            {
                await DeleteLineKontierungAsync(id, ct);
            }
        }

        // ===== MODELL-METADATEN =====

        public async Task<List<KontierungsModelInfo>> GetModelInfosAsync(CancellationToken ct = default)
        {
            await EnsureAsync();
            // Returns every model entry of the firm, with no order applied.
            var response = await _db.Client.From<KontierungsModelInfo>()
                .Where(x => x.FirmaId == FirmaId)
                .Get();
            return response.Models ?? new List<KontierungsModelInfo>();
        }

        public async Task<KontierungsModelInfo> UpsertModelInfoAsync(KontierungsModelInfo info, CancellationToken ct = default)
        {
            await EnsureAsync();
            info.FirmaId = FirmaId;

            // As with the semantic mappings, all of the firm's rows are loaded and ModellTyp is
            // matched ignoring case, so each model type maps to one row.
            var existingList = (await _db.Client.From<KontierungsModelInfo>()
                .Where(x => x.FirmaId == FirmaId)
                .Get()).Models;

            var existing = existingList?.FirstOrDefault(x =>
                string.Equals(x.ModellTyp, info.ModellTyp, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                info.Id = existing.Id;
                await _db.Client.From<KontierungsModelInfo>()
                    .Where(x => x.Id == info.Id)
                    .Update(info);
                return info;
            }
            else
            {
                var inserted = (await _db.Client.From<KontierungsModelInfo>().Insert(info)).Models;
                var insertedFirst = inserted?.FirstOrDefault();
                if (insertedFirst != null) info.Id = insertedFirst.Id;
                return info;
            }
        }
    }
}
