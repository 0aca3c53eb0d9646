/*
 * Keeps a per-account sync lock as one row per firma_id and konto_id, where the owner string and
 * the gueltig_bis expiry decide who may sync. VersucheSperrenAsync tries three steps in order:
 * renew its own valid row, take over an expired row, or insert a first row. Only if that insert
 * fails does it read back and report the current holder. VerlaengereAsync moves the expiry
 * forward, and GibFreiAsync releases the lock by moving the expiry into the past. Every call first
 * checks the session and then scopes to the firm from GetFirmaIdOrThrow.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Responses;
using System;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    public class EmailSyncLockRepository : IEmailSyncLockRepository
    {
        private readonly DatabaseSupabase databaseSupabase;

        public EmailSyncLockRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>
        /// Returns Erhalten = true as soon as any step changes or creates the row. The new expiry
        /// is computed once from UTC now and reused by every step: a five-minute dauer gives an
        /// expiry five minutes ahead.
        /// </summary>
        public async Task<EmailSyncSperrErgebnis> VersucheSperrenAsync(int kontoId, string owner, TimeSpan dauer)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.GetFirmaIdOrThrow();
            var now = DateTime.UtcNow;
            var neu = now.Add(dauer);
            // A null owner becomes the empty string, so the owner filter and the stored value
            // compare the same way.
            owner ??= "";

            // Pfad A: eigene, noch gültige Zeile vorhanden -> verlängern
            var owned = await databaseSupabase.Client.From<EmailSyncLockModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Filter("konto_id", Constants.Operator.Equals, kontoId)
                .Filter("owner", Constants.Operator.Equals, owner)
                .Filter("gueltig_bis", Constants.Operator.GreaterThan, now.ToString("o"))
                .Set(x => x.Owner, owner)
                .Set(x => x.GueltigBis, neu)
                .Update();

            // A non-empty Models list means the filtered update matched the caller's own unexpired
            // row, so the lock is renewed.
            if (owned is not null && owned.Models?.Count > 0)
                return new EmailSyncSperrErgebnis { Erhalten = true };

            // Pfad B: abgelaufene Zeile übernehmen (atomarer Check in Set-Where)
            var took = await databaseSupabase.Client.From<EmailSyncLockModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Filter("konto_id", Constants.Operator.Equals, kontoId)
                .Filter("gueltig_bis", Constants.Operator.LessThanOrEqual, now.ToString("o"))
                .Set(x => x.Owner, owner)
                .Set(x => x.GueltigBis, neu)
                .Update();

            // An empty result here means either that another owner still holds the row or that no
            // row exists yet; the insert below tells these apart.
            if (took is not null && took.Models?.Count > 0)
                return new EmailSyncSperrErgebnis { Erhalten = true };

            // Pfad C: noch keine Zeile -> ersten Insert versuchen
            try
            {
                // The insert creates a row only when none exists for this firm and account. Any
                // exception from it, not only a key collision, leads into the catch.
                await databaseSupabase.Client.From<EmailSyncLockModel>().Insert(new EmailSyncLockModel
                {
                    FirmaId = firmaId,
                    KontoId = kontoId,
                    Owner = owner,
                    GueltigBis = neu
                });
                return new EmailSyncSperrErgebnis { Erhalten = true };
            }
            catch
            {
                // Kollision (PK firma_id+konto_id) -> anderer war schneller
                var resp = await databaseSupabase.Client.From<EmailSyncLockModel>()
                    .Filter("firma_id", Constants.Operator.Equals, firmaId)
                    .Filter("konto_id", Constants.Operator.Equals, kontoId)
                    .Get();
                // GehaltenVon is empty when the read-back finds no row.
                return new EmailSyncSperrErgebnis
                {
                    Erhalten = false,
                    GehaltenVon = resp?.Models?.Count > 0 ? resp.Models[0].Owner : ""
                };
            }
        }

        /// <summary>
        /// Updates the caller's row even if it has already expired, and returns nothing, so a
        /// caller cannot tell whether any row matched.
        /// </summary>
        public async Task VerlaengereAsync(int kontoId, string owner, TimeSpan dauer)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.GetFirmaIdOrThrow();
            var neu = DateTime.UtcNow.Add(dauer);
            await databaseSupabase.Client.From<EmailSyncLockModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Filter("konto_id", Constants.Operator.Equals, kontoId)
                .Filter("owner", Constants.Operator.Equals, owner ?? "")
                .Set(x => x.GueltigBis, neu)
                .Update();
        }

        public async Task GibFreiAsync(int kontoId, string owner)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.GetFirmaIdOrThrow();
            // One second before now makes the row fail the greater-than-now test of the renewal
            // step and pass the less-or-equal test of the takeover step. The row is kept but
            // counts as free.
            var gestern = DateTime.UtcNow.AddSeconds(-1);
            await databaseSupabase.Client.From<EmailSyncLockModel>()
                .Filter("firma_id", Constants.Operator.Equals, firmaId)
                .Filter("konto_id", Constants.Operator.Equals, kontoId)
                .Filter("owner", Constants.Operator.Equals, owner ?? "")
                .Set(x => x.GueltigBis, gestern)
                .Update();
        }
    }
}
