/*
 * Persists eBay import data for the firm of the shared DatabaseSupabase session: imported
 * products, imported orders and a per-day limiter row that counts imports. Most methods await
 * EnsureSessionValidAsync and then filter on the session firm's Id. Orders are upserted by their
 * eBay OrderId within that firm. The limiter methods work as a pair: the Can checks compare
 * today's counts with a maximum given by the caller before an import, and IncreaseImportCountAsync
 * records the import afterwards. All limiter reads go through Tageszeile, so lookup, insert and
 * count all use the same UTC day row.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Responses;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
	public class EbayImportRepository : IEbayImportRepository
	{
        private readonly DatabaseSupabase databaseSupabase;

        public EbayImportRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;

        }
        /// <summary>
        /// Builds the query for a firm's limiter row of one day; ordering by id ascending with
        /// limit 1 means that if several rows exist for the same day, the oldest one is the one
        /// read and updated.
        /// </summary>
        internal static Supabase.Postgrest.Interfaces.IPostgrestTable<eBayLimiter> Tageszeile(Supabase.Postgrest.Interfaces.IPostgrestTable<eBayLimiter> tabelle, int firmaId, DateTime tag)
            => tabelle.Where(x => x.FirmaID == firmaId && x.Datum == tag).Order("id", Supabase.Postgrest.Constants.Ordering.Ascending).Limit(1);

        /// <summary>
        /// Returns that row, or null when the firm has no row for the day yet.
        /// </summary>
        private async Task<eBayLimiter> LiesTageszeileAsync(int firmaId, DateTime tag)
            => (await Tageszeile(databaseSupabase.Client.From<eBayLimiter>(), firmaId, tag).Get())
                   .Models.FirstOrDefault();

        public async  Task<ObservableCollection<eBayProdukt>> GetEbayImportProdukteAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

			var result = await databaseSupabase.Client.From<eBayProdukt>().Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id).Get();
            return new ObservableCollection<eBayProdukt>(result.Models);
		}
        /// <summary>
        /// Firm and user are taken from the session, replacing whatever the caller set.
        /// </summary>
        public async Task<eBayProdukt> AddEbayImportProduktAsync(eBayProdukt produkt) 
        {
            await databaseSupabase.EnsureSessionValidAsync();

            produkt.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            produkt.FirmaID = databaseSupabase.FirmenModel.Id;
            var result = await databaseSupabase.Client.From<eBayProdukt>().Insert(produkt);
            return result.Model;
        }
        

		public async Task<ObservableCollection<eBayOrder>> GetEbayImportOrdersAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var result = await databaseSupabase.Client.From<eBayOrder>().Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id).Get();
            // Orders without an Order payload are dropped and the rest are sorted newest first by
            // CreationDate, e.g. an order created at 14:00 lists before one created at 09:00 on
            // the same day.
            return new ObservableCollection<eBayOrder>(result.Models.Where(x => x.Order != null).OrderByDescending(x => Convert.ToDateTime(x.Order.CreationDate)));
		}

		public async Task<eBayOrder> AddEbayImportOrderAsync(eBayOrder order)
		{
            await databaseSupabase.EnsureSessionValidAsync();
            order.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            order.FirmaID = databaseSupabase.FirmenModel.Id;

            // Looks up an order with the same eBay OrderId in the session firm, so importing the
            // same order twice updates it rather than duplicating it.
            ModeledResponse<eBayOrder> existingImportedOrder = await databaseSupabase.Client.From<eBayOrder>()
                    .Filter("OrderId", Supabase.Postgrest.Constants.Operator.Equals, order.OrderId)
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Get();

            if (existingImportedOrder.Models.Count > 0)
            {
                eBayOrder importedModel = existingImportedOrder.Models.First();
                // Copying the stored ID lets UpdateEbayImportOrderAsync target the existing row.
                order.ID = importedModel.ID;
                return await UpdateEbayImportOrderAsync(order);
            }
            else
            {
                var result = await databaseSupabase.Client.From<eBayOrder>().Insert(order);
                return result.Model;
            };
		}

        public async Task DeleteEbayImportOrderAsync(int id)
        {
            // This check runs before the session check, so no database call is made for an order
            // that was never saved.
            if (id <= 0) // if Id = 0 then nothing needs to be deleted - the order was created but not saved
                return;

            await databaseSupabase.EnsureSessionValidAsync();

            // Apply related filter for identifying the row(s)
            await databaseSupabase.Client
                .From<eBayOrder>()
                .Where(x => x.ID == id && x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Delete();
            return;
        }

        /// <summary>
        /// The row is found by existingModel.ID alone, so the ID must already be set, as
        /// AddEbayImportOrderAsync does before delegating here.
        /// </summary>
        public async Task<eBayOrder> UpdateEbayImportOrderAsync(eBayOrder existingModel)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Apply related filter for identifying the row(s)
            var result = await databaseSupabase.Client
                .From<eBayOrder>()
                .Where(x => x.ID == existingModel.ID)
                .Update(existingModel);

            return result.Model;
        }

        public async Task<eBayOrder> GetLastInsertedEbayOrderAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The order with the highest id and a non-null OrderId in the firm counts as the last
            // inserted one; the result is null when there is none.
            return (await databaseSupabase.Client.From<eBayOrder>().Where(x => x.OrderId != null).Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id).Order("id", Supabase.Postgrest.Constants.Ordering.Descending).Limit(1).Get()).Model;
        }

        public async Task<eBayOrder> CheckIfOrderExists(string orderId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Returns the first match or null, so callers can test for existence against null.
            var result = await databaseSupabase.Client.From<eBayOrder>().Where(x => x.OrderId == orderId && x.FirmaID == databaseSupabase.FirmenModel.Id).Limit(1).Get();
            if (result.Models.Count > 0)
                return result.Model;
            return null;
        }

		public async Task<eBayProdukt> GetLastEbayImportProduktAsync()
		{
            await databaseSupabase.EnsureSessionValidAsync();
            // Picks the product with the latest ImportDatum, or null when the firm has none.
            var result = await databaseSupabase.Client.From<eBayProdukt>().Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id).Order("ImportDatum", Supabase.Postgrest.Constants.Ordering.Descending).Limit(1).Get();
            if (result.Models.Count > 0)
                return result.Models.FirstOrDefault();
            return null;
        }
        public async Task<bool> CanImportProdukteAsync(int maxPerDayProdukte)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // The day key is the UTC date, so counts start over at UTC midnight rather than at
            // local midnight.
            DateTime today = DateTime.UtcNow.Date;
            eBayLimiter existing = null;
            // Any read error is swallowed and treated like a missing row, so the import is
            // allowed.
            try { existing = await LiesTageszeileAsync(databaseSupabase.FirmenModel.Id, today); } catch {}
            if (existing == null)
                return true;
            // The comparison is strict: with maxPerDayProdukte 100, a count of 99 allows one more
            // import and a count of 100 blocks it.
            return existing.AnzahlImportProdukte < maxPerDayProdukte;
        }

        public async Task<bool> CanImportBestellungenAsync(int maxPerDayBestellungen)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            DateTime today = DateTime.UtcNow.Date;
            eBayLimiter existing = null;
            try { existing = await LiesTageszeileAsync(databaseSupabase.FirmenModel.Id, today); } catch { }
            if (existing == null)
                return true;
            // Orders follow the same rule: a count equal to the maximum blocks further imports.
            return existing.AnzahlImportBestellungen < maxPerDayBestellungen;
        }
        
        /// <summary>
        /// Call this after an import has happened; it reads today's row without a session refresh
        /// and either creates the row or raises its counters.
        /// </summary>
        public async Task IncreaseImportCountAsync(int IncreaseProdukt, int IncreaseBestellung)
        {
            DateTime today = DateTime.UtcNow.Date;
            eBayLimiter existing = await LiesTageszeileAsync(databaseSupabase.FirmenModel.Id, today);
            if (existing == null)
            {
                // The first row of the day stores the passed amounts as they are, e.g.
                // IncreaseProdukt 5 gives AnzahlImportProdukte 5.
                eBayLimiter newRow = new eBayLimiter
                {
                    User_Id = Guid.Parse(databaseSupabase.Session.User.Id),
                    FirmaID = databaseSupabase.FirmenModel.Id,
                    Datum = today,
                    AnzahlImportProdukte = IncreaseProdukt,
                    AnzahlImportBestellungen = IncreaseBestellung
                };
                await databaseSupabase.Client.From<eBayLimiter>().Insert(newRow);
            }
            else
            {
                // On an existing row each counter grows by exactly one whenever its argument is
                // positive, e.g. IncreaseProdukt 5 turns a count of 3 into 4, while zero or a
                // negative value leaves it unchanged.
                if (IncreaseProdukt > 0)
                    existing.AnzahlImportProdukte += 1;
                if (IncreaseBestellung > 0)
                    existing.AnzahlImportBestellungen += 1;

                // The update is not wrapped in try, so a failure here reaches the caller, unlike
                // the swallowed reads in the Can checks.
                await databaseSupabase.Client.From<eBayLimiter>().Update(existing);
            }
        }
        public async Task<int> GetCountImportedBestellungen()
        {
            // existing Sicherheits-Schritt
            await databaseSupabase.EnsureSessionValidAsync();

            // Returns 0 when no firm model is loaded, before any query uses its Id.
            if (databaseSupabase.FirmenModel?.Id == null)
                return 0;

            DateTime today = DateTime.UtcNow.Date;
            try
            {
                var existing = await LiesTageszeileAsync(databaseSupabase.FirmenModel.Id, today);
                // A missing day row counts as 0 orders imported today.
                return existing?.AnzahlImportBestellungen ?? 0;
            }
            catch
            {
                // on error → no rows yet → 0
                return 0;
            }
        }
        public async Task<int> GetCountImportedProdukte()
        {
            // existing Sicherheits-Schritt
            await databaseSupabase.EnsureSessionValidAsync();

            if (databaseSupabase.FirmenModel?.Id == null)
                return 0;

            DateTime today = DateTime.UtcNow.Date;
            try
            {
                var existing = await LiesTageszeileAsync(databaseSupabase.FirmenModel.Id, today);
                // Reads the product counter of the same day row; a missing row counts as 0.
                return existing?.AnzahlImportProdukte ?? 0;
            }
            catch
            {
                // on error → no rows yet → 0
                return 0;
            }
        }
    }
}
