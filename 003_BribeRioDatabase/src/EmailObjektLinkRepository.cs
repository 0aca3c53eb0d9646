/*
 * Keeps links between received emails and other records, each identified by a type string and an
 * id, scoped to the firm in DatabaseSupabase.FirmenModel. AddLinkAsync validates its input, looks
 * for an identical link, and inserts only when none exists. RemoveLinkAsync reads the matching
 * links and then deletes them. Two query methods list links for one email or for one object,
 * newest first. Every method validates the session and then reads the firm id, so FirmenModel has
 * to be set before any call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.Database;
using BribeRio.SharedModels;


namespace BribeRio.Database
{
    public class EmailObjektLinkRepository : IEmailObjektLinkRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public EmailObjektLinkRepository(DatabaseSupabase databaseSupabase)
        {
            // A null DatabaseSupabase fails at construction rather than at the first query.
            this.databaseSupabase = databaseSupabase ?? throw new ArgumentNullException(nameof(databaseSupabase));
        }

        public async Task AddLinkAsync(int emailReceivedId,
                                       string objektTyp,
                                       int objektId,
                                       string linkType = "manuell",
                                       string metaJson = null)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Validation runs after the session check. Ids of zero or below are rejected, a blank
            // objektTyp throws ArgumentNullException, and a blank linkType falls back to
            // "manuell".
            if (emailReceivedId <= 0) throw new ArgumentOutOfRangeException(nameof(emailReceivedId));
            if (string.IsNullOrWhiteSpace(objektTyp)) throw new ArgumentNullException(nameof(objektTyp));
            if (objektId <= 0) throw new ArgumentOutOfRangeException(nameof(objektId));
            if (string.IsNullOrWhiteSpace(linkType)) linkType = "manuell";

            // The firm comes from the current firm model, not from a parameter. Every query
            // filters on it, so links of other firms are neither seen nor changed.
            var firmaId = databaseSupabase.FirmenModel.Id;

            // Duplikat-Check (firma_id + email_received_id + objekt_typ + objekt_id)
            var existing = await databaseSupabase.Client
                .From<EmailObjektLink>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.EmailReceivedId == emailReceivedId)
                .Where(x => x.ObjektTyp == objektTyp)
                .Where(x => x.ObjektId == objektId)
                .Limit(1)
                .Get();

            // When a matching link exists, the call returns without changing that link's linkType
            // or metaJson.
            if (existing.Models != null && existing.Models.Count > 0)
                return; // idempotent

            var model = new EmailObjektLink
            {
                FirmaId = firmaId,
                EmailReceivedId = emailReceivedId,
                ObjektTyp = objektTyp,
                ObjektId = objektId,
                LinkType = linkType,
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = null,
                MetaJson = metaJson
            };

            await databaseSupabase.Client.From<EmailObjektLink>().Insert(model);
        }

        public async Task<int> RemoveLinkAsync(int emailReceivedId,
                                              string objektTyp,
                                              int objektId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            // The query is built once and used for both the read and the delete, so both apply the
            // same four filters.
            var q = databaseSupabase.Client.From<EmailObjektLink>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.EmailReceivedId == emailReceivedId)
                .Where(x => x.ObjektTyp == objektTyp)
                .Where(x => x.ObjektId == objektId);

            var models = await q.Get();
            // A null Models list counts as 0.
            var count = models.Models?.Count ?? 0;

            // The delete is sent only when the read found rows. The returned value is the number
            // of rows the read saw; for example, two matching rows return 2.
            if (count > 0)
                await q.Delete();

            return count;
        }

        public async Task<List<EmailObjektLink>> GetForEmailAsync(int emailReceivedId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            // Sorted by created_at descending, so the newest link comes first.
            var res = await databaseSupabase.Client.From<EmailObjektLink>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.EmailReceivedId == emailReceivedId)
                .Order("created_at", Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();

            // A null Models list yields an empty list, so callers never receive null.
            return res.Models?.ToList() ?? new List<EmailObjektLink>();
        }

        public async Task<List<EmailObjektLink>> GetForObjektAsync(string objektTyp, int objektId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            // Matches on both object type and object id within the firm, newest first; a null
            // result likewise becomes an empty list.
            var res = await databaseSupabase.Client.From<EmailObjektLink>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.ObjektTyp == objektTyp)
                .Where(x => x.ObjektId == objektId)
                .Order("created_at", Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();

            return res.Models?.ToList() ?? new List<EmailObjektLink>();
        }
    }
}
