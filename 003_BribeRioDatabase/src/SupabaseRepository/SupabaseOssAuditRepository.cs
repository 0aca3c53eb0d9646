/*
 * Records and reads audit entries for the current company through the Supabase client, and offers
 * no way to change or remove a stored entry. Both read methods filter by the company id from the
 * shared DatabaseSupabase state, sort newest first by zeitpunkt and pass their row limit through
 * Begrenze. AddAsync checks the entry with OssAuditImmutabilityGuard before the session check,
 * then stamps company and user before inserting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.SharedModels.Tax;
using BribeRio.Database.SqlRepository;

namespace BribeRio.Database.SupabaseRepository
{
    public sealed class SupabaseOssAuditRepository : IOssAuditRepository
    {
        private readonly DatabaseSupabase _db;

        public SupabaseOssAuditRepository(DatabaseSupabase db)
            => _db = db ?? throw new ArgumentNullException(nameof(db));

        private int FirmaId => _db.FirmenModel?.Id ?? 0;
        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        /// <inheritdoc />
        public async Task<IReadOnlyList<OssAuditEintrag>> GetAsync(
            DateTime vonUtc, DateTime bisUtc, int maxAnzahl = 500)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            // Both bounds are inclusive and are sent as round-trip ISO 8601 strings, so a range
            // from one instant to the same instant returns only entries at exactly that time.
            var r = await _db.Client.From<OssAuditEintrag>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("zeitpunkt", Supabase.Postgrest.Constants.Operator.GreaterThanOrEqual, vonUtc.ToString("o"))
                .Filter("zeitpunkt", Supabase.Postgrest.Constants.Operator.LessThanOrEqual, bisUtc.ToString("o"))
                .Order("zeitpunkt", Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(Begrenze(maxAnzahl))
                .Get();
            return r.Models ?? new List<OssAuditEintrag>();
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<OssAuditEintrag>> GetFuerEntitaetAsync(
            string entitaetsTyp, string? entitaetsId, int maxAnzahl = 200)
        {
            await _db.EnsureSessionValidAsync();
            int firmaId = FirmaId;
            // A null type becomes an empty string, which then matches only entries whose type is
            // empty.
            string typ = entitaetsTyp ?? string.Empty;
            var q = _db.Client.From<OssAuditEintrag>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.EntitaetsTyp == typ);
            // A null or blank id leaves the id filter out, so entries for every id of that type
            // are returned.
            if (!string.IsNullOrWhiteSpace(entitaetsId))
                q = q.Filter("entitaets_id", Supabase.Postgrest.Constants.Operator.Equals, entitaetsId!);
            var r = await q.Order("zeitpunkt", Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(Begrenze(maxAnzahl)).Get();
            return r.Models ?? new List<OssAuditEintrag>();
        }

        /// <inheritdoc />
        public async Task<OssAuditEintrag> AddAsync(OssAuditEintrag eintrag)
        {
            if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));
            // Ein Eintrag darf nur eingefuegt, nie geaendert werden.
            OssAuditImmutabilityGuard.EnsureInsertOnly(eintrag);
            await _db.EnsureSessionValidAsync();

            // The company id is always overwritten; the user is filled in only when Benutzer is
            // blank.
            eintrag.FirmaId = FirmaId;
            if (string.IsNullOrWhiteSpace(eintrag.Benutzer)) eintrag.Benutzer = UserId.ToString();

            // Es gibt absichtlich weder Update noch Delete.
            var ins = await _db.Client.From<OssAuditEintrag>().Insert(eintrag);
            // Falls back to the caller's object when the insert returns no row.
            return ins.Models?.FirstOrDefault() ?? eintrag;
        }

        /// <summary>
        /// Clamps the row limit to 1..5000: 0 or a negative value gives 1, 10000 gives 5000, and
        /// 500 stays 500.
        /// </summary>
        private static int Begrenze(int gewuenscht)
            => gewuenscht < 1 ? 1 : gewuenscht > 5000 ? 5000 : gewuenscht;
    }
}
