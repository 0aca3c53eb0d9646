/*
 * Records which POP3 messages were fetched, per company and account, keyed by UIDL.
 * ReserviereAsync inserts a row with Angelegt false and reports whether this caller got the UIDL
 * first. SetzeAngelegtAsync later flips that same row to true, and SetzeVomServerGeloeschtAsync
 * stamps rows whose messages were deleted on the server. Every operation first checks the session
 * and filters by the current company ID. Each one also runs through TabelleAsync.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;

namespace BribeRio.Database
{
    /// <summary>Vormerkung einer vom POP3-Server abgeholten Nachricht pro Konto (UIDL)</summary>
    public class EmailPop3AbholungRepository : IEmailPop3AbholungRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public EmailPop3AbholungRepository(DatabaseSupabase databaseSupabase) { this.databaseSupabase = databaseSupabase; }

        /// <summary>
        /// Errors that EmailPop3NichtVerfuegbarException.IstFehlend recognises are rethrown wrapped
        /// in that exception. The filter skips exceptions that are already of that type, so they
        /// are never wrapped twice. All other errors pass unchanged.
        /// </summary>
        private static async Task<T> TabelleAsync<T>(Func<Task<T>> aufruf)
        {
            try { return await aufruf(); }
            catch (Exception ex) when (ex is not EmailPop3NichtVerfuegbarException && EmailPop3NichtVerfuegbarException.IstFehlend(ex))
            { throw new EmailPop3NichtVerfuegbarException(ex); }
        }

        public Task<IReadOnlyList<EmailPop3AbholungModel>> GetAllAsync(int kontoId) => TabelleAsync(async () =>
        {
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();
            List<EmailPop3AbholungModel> liste = new List<EmailPop3AbholungModel>();
            // Pages are inclusive row ranges of 1000 in uid order: 0–999, then 1000–1999 and so
            // on. A null response counts as an empty page.
            const int seitenGroesse = 1000;
            for (int start = 0; ; start += seitenGroesse)
            {
                List<EmailPop3AbholungModel> seite = (await databaseSupabase.Client.From<EmailPop3AbholungModel>()
                    .Filter("firma_id", Constants.Operator.Equals, firmaId)
                    .Filter("konto_id", Constants.Operator.Equals, kontoId)
                    .Order("uid", Constants.Ordering.Ascending)
                    .Range(start, start + seitenGroesse - 1)
                    .Get().ConfigureAwait(false))?.Models ?? new List<EmailPop3AbholungModel>();
                liste.AddRange(seite);
                // A page shorter than 1000 ends the loop. An exact multiple of 1000 rows costs one
                // more request that returns an empty page.
                if (seite.Count < seitenGroesse) break;
            }
            return (IReadOnlyList<EmailPop3AbholungModel>)liste;
        });

        /// <summary>
        /// Returns true when the insert succeeds and false when the UIDL already exists for this
        /// company and account. A caller can use false to skip a message that was already claimed.
        /// </summary>
        public Task<bool> ReserviereAsync(int kontoId, string uidl, long uid) => TabelleAsync(async () =>
        {
            await databaseSupabase.EnsureSessionValidAsync();
            EmailPop3AbholungModel abholung = new EmailPop3AbholungModel
            {
                FirmaId = databaseSupabase.GetFirmaIdOrThrow(),
                KontoId = kontoId,
                Uidl = uidl ?? "",
                Uid = uid,
                AbgeholtAm = DateTime.UtcNow,
                Angelegt = false
            };
            try
            {
                await databaseSupabase.Client.From<EmailPop3AbholungModel>().Insert(abholung).ConfigureAwait(false);
                return true;
            }
            catch (Exception fehler) when (fehler is not EmailPop3NichtVerfuegbarException && BribeRio.SharedModels.Lager.Inventur.Kampagne.InventurKampagnenNichtVerfuegbarException.Fehlertext(fehler).Contains("23505", StringComparison.Ordinal))
            {
                // PostgreSQL 23505: UIDL bereits dieser Firma/diesem Konto zugeordnet.
                return false;
            }
        });

        public Task SetzeAngelegtAsync(int kontoId, string uidl) => TabelleAsync(async () =>
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client.From<EmailPop3AbholungModel>()
                .Filter("firma_id", Constants.Operator.Equals, databaseSupabase.GetFirmaIdOrThrow())
                .Filter("konto_id", Constants.Operator.Equals, kontoId)
                .Filter("uidl", Constants.Operator.Equals, uidl ?? "")
                .Set(x => x.Angelegt, true)
                .Update().ConfigureAwait(false);
            // The value true only fills the generic result TabelleAsync requires.
            return true;
        });

        public Task SetzeVomServerGeloeschtAsync(int kontoId, IReadOnlyCollection<string> uidls, DateTime wann) => TabelleAsync(async () =>
        {
            // A null or empty set returns at once, without a session check or any request.
            if (uidls == null || uidls.Count == 0) return true;
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();
            // Duplicate UIDLs are removed by ordinal comparison. One update request is then sent
            // per distinct UIDL, all with the same timestamp.
            foreach (string uidl in uidls.Distinct(StringComparer.Ordinal))
            {
                await databaseSupabase.Client.From<EmailPop3AbholungModel>()
                    .Filter("firma_id", Constants.Operator.Equals, firmaId)
                    .Filter("konto_id", Constants.Operator.Equals, kontoId)
                    .Filter("uidl", Constants.Operator.Equals, uidl)
                    .Set(x => x.VomServerGeloeschtAm, wann)
                    .Update().ConfigureAwait(false);
            }
            return true;
        });
    }
}
