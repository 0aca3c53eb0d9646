/*
 * Reads and appends audit entries in Supabase, scoped to the company of the current session. The
 * two read methods filter by a time window or by an entity, sort by zeitpunkt newest first, and
 * cap the row count through Begrenze. If the client returns a null list, they return an empty list
 * instead. AddAsync runs the immutability guard first, then refreshes the session, stamps the
 * company and, if needed, the user, and inserts the entry. The class offers reads and inserts
 * only, with no update or delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SupabaseRepository
{
    /// <summary>
    /// OSS-/US-Nexus-Audit nach Supabase.
    /// </summary>
    public sealed class SupabaseOssAuditRepository : IOssAuditRepository
    {
        private readonly DatabaseSupabase _db;

        public SupabaseOssAuditRepository(DatabaseSupabase db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Is 0 when no company model is loaded. UserId likewise falls back to Guid.Empty.
        /// </summary>
        private int FirmaId => _db.FirmenModel?.Id ?? 0;

        private Guid UserId => _db.CurrentBenutzerFirma?.User_Id ?? Guid.Empty;

        public async Task<IReadOnlyList<OssAuditEintrag>> GetAsync(DateTime vonUtc, DateTime bisUtc, int maxAnzahl = 500)
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;
            return (await _db.Client.From<OssAuditEintrag>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("zeitpunkt", Supabase.Postgrest.Constants.Operator.GreaterThanOrEqual, vonUtc.ToString("o"))
                .Filter("zeitpunkt", Supabase.Postgrest.Constants.Operator.LessThanOrEqual, bisUtc.ToString("o"))
                .Order("zeitpunkt", Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(Begrenze(maxAnzahl))
                .Get()).Models ?? new List<OssAuditEintrag>();
        }

        public async Task<IReadOnlyList<OssAuditEintrag>> GetFuerEntitaetAsync(string entitaetsTyp, string entitaetsId, int maxAnzahl = 200)
        {
            await _db.EnsureSessionValidAsync();
            var firmaId = FirmaId;
            // A null type is turned into an empty string, so the filter then matches only entries
            // whose type is the empty string.
            var typ = entitaetsTyp ?? string.Empty;
            var anfrage = _db.Client.From<OssAuditEintrag>()
                .Where(x => x.FirmaId == firmaId && x.EntitaetsTyp == typ);
            // A blank entity id drops this condition and returns all entries of that type.
            if (!string.IsNullOrWhiteSpace(entitaetsId))
            {
                anfrage = anfrage.Filter("entitaets_id", Supabase.Postgrest.Constants.Operator.Equals, entitaetsId);
            }

            return (await anfrage
                .Order("zeitpunkt", Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(Begrenze(maxAnzahl))
                .Get()).Models ?? new List<OssAuditEintrag>();
        }

        public async Task<OssAuditEintrag> AddAsync(OssAuditEintrag eintrag)
        {
            if (eintrag == null)
            {
                throw new ArgumentNullException(nameof(eintrag));
            }

            // The guard runs before any session work or field stamping.
            OssAuditImmutabilityGuard.EnsureInsertOnly(eintrag);
            await _db.EnsureSessionValidAsync();
            // The company is always taken from the session, overriding whatever the caller set.
            eintrag.FirmaId = FirmaId;
            // A user name the caller supplies is kept. Only a blank one is filled with the session
            // user's id.
            if (string.IsNullOrWhiteSpace(eintrag.Benutzer))
            {
                eintrag.Benutzer = UserId.ToString();
            }

            var ergebnis = await _db.Client.From<OssAuditEintrag>().Insert(eintrag);
            // Returns the stored row as echoed by the server, or the input object if no row comes
            // back.
            return ergebnis.Models?.FirstOrDefault() ?? eintrag;
        }

        /// <summary>
        /// Clamps the row limit to the range 1 to 5000: 0 becomes 1, 9000 becomes 5000, and 300
        /// stays 300.
        /// </summary>
        private static int Begrenze(int gewuenscht)
            => gewuenscht < 1 ? 1 : (gewuenscht > 5000 ? 5000 : gewuenscht);
    }
}
