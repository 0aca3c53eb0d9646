using BribeRio.SharedModels;
using System.Collections.ObjectModel;
using Supabase.Postgrest;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database
{
    // Klasse für das Repository (Datenbankzugriff)
    public class EbayImportRepository : IEbayImportRepository
    {
        // Datenbank von Supabase
        private readonly DatabaseSupabase databaseSupabase;

        public EbayImportRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        // Die Tageszeile einer Firma: eingeschraenkt auf FirmaID und Kalendertag, die aelteste Zeile zuerst.
        internal static IPostgrestTable<eBayLimiter> Tageszeile(IPostgrestTable<eBayLimiter> tabelle, int firmaId, DateTime tag)
            => tabelle.Where(x => x.FirmaID == firmaId && x.Datum == tag)
                .Order("id", Ordering.Ascending).Limit(1);

        /// <summary>
        /// Returns null when the company has no row for that day. If there are several rows, the
        /// one with the lowest id is the one counted.
        /// </summary>
        private async Task<eBayLimiter?> LiesTageszeileAsync(int firmaId, DateTime tag)
        {
            var ergebnis = await Tageszeile(databaseSupabase.Client.From<eBayLimiter>(), firmaId, tag).Get();
            return ergebnis.Models.FirstOrDefault();
        }

        // Methode zum Abrufen aller Importierten Produkt-Items
        public async Task<ObservableCollection<eBayProdukt>> GetEbayImportProdukteAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

            var ebayImportProdukte = new ObservableCollection<eBayProdukt>();

            var response = await databaseSupabase.Client
                .From<eBayProdukt>()
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel!.Id)
                .Get();

            return new ObservableCollection<eBayProdukt>(response.Models);
        }

        // Methode zum Hinzufügen eines neuen Produkt-Items
        public async Task<eBayProdukt> AddEbayImportProduktAsync(eBayProdukt produkt)
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

            produkt.User_Id = Guid.Parse(databaseSupabase.Session!.User!.Id!);
            produkt.FirmaID = databaseSupabase.FirmenModel!.Id;

            var response = await databaseSupabase.Client
                .From<eBayProdukt>()
                .Insert(produkt);

            return response.Model!;
        }

        // Methode zum Abrufen aller Importierten Order-Items
        public async Task<ObservableCollection<eBayOrder>> GetEbayImportOrdersAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

            var ebayImportProdukte = new ObservableCollection<eBayOrder>();

            // Only this company's rows are loaded. Filtering and sorting then run locally on the
            // loaded list.
            var response = await databaseSupabase.Client.From<eBayOrder>().Where(x => x.FirmaID == databaseSupabase.FirmenModel!.Id).Get();

            // Filtere gültige Orders und sortiere nach Datum
            var filteredOrders = response.Models
                .Where(x => x.Order != null)
                .OrderByDescending(x => Convert.ToDateTime(x.Order!.CreationDate));

            return new ObservableCollection<eBayOrder>(filteredOrders);
        }


        // Methode zum Hinzufügen einer neuen Importierten Order
        public async Task<eBayOrder> AddEbayImportOrderAsync(eBayOrder order)
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

            // User and company are set before the duplicate check, so both the update path and the
            // insert path write them.
            order.User_Id = Guid.Parse(databaseSupabase.Session!.User!.Id!);
            order.FirmaID = databaseSupabase.FirmenModel!.Id;

            //Check ob Order ID schon in Liste ist

            var AlreadyExistCheck = await databaseSupabase.Client.From<eBayOrder>()
                .Filter("OrderId", Operator.Equals, order.OrderId).Where(x => x.FirmaID == databaseSupabase.FirmenModel!.Id).Get();

            // An OrderId that already exists for this company is updated instead of inserted
            // again. Only the first match is used.
            if (AlreadyExistCheck.Models.Count > 0) // Aktualisieren wenn schon in Liste
            {
                var existingModel = AlreadyExistCheck.Models.First();
                // Update filters on ID, so without the existing ID no row would match.
                order.ID = existingModel.ID; // ID setzen, um Update zu ermöglichen
                return await UpdateEbayImportOrderAsync(order);
            }

            var response = await databaseSupabase.Client
                .From<eBayOrder>()
                .Insert(order);

            return response.Model!;
        }

        public async Task DeleteEbayImportOrderAsync(int id)
        {
            // Ids of zero or below return at once, before any session check or server call.
            if (id <= 0) return;
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

            // The company filter means an id belonging to another company deletes nothing.
            await databaseSupabase.Client
                .From<eBayOrder>()
                .Where(x => x.ID == id && x.FirmaID == databaseSupabase.FirmenModel!.Id)
                .Delete();
        }

        // Methode zum Aktualisieren einer Importierten Order
        public async Task<eBayOrder> UpdateEbayImportOrderAsync(eBayOrder existingModel)
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

            var response = await databaseSupabase.Client
                .From<eBayOrder>()
                .Where(model => model.ID == existingModel.ID)
                .Update(existingModel);

            return response.Model!;
        }

        // Methode zum Abrufen der zuletzt eingefügten Importierten Order
        public async Task<eBayOrder?> GetLastInsertedEbayOrderAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

            // Rows with a null OrderId are skipped. "Last" means the highest id, not the latest
            // date.
            var response = await databaseSupabase.Client
                .From<eBayOrder>()
                .Where(x => x.OrderId != null)
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel!.Id)
                .Order("id", Ordering.Descending)
                .Limit(1)
                .Get();

            return response.Model;
        }

        // Methode zum Überprüfen, ob eine Order mit der gegebenen OrderId bereits existiert
        public async Task<eBayOrder?> CheckIfOrderExists(string orderId)
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

            var response = await databaseSupabase.Client
                .From<eBayOrder>()
                .Where(x => x.OrderId == orderId && x.FirmaID == databaseSupabase.FirmenModel!.Id)
                .Limit(1)
                .Get();

            // An empty result gives null instead of a default model.
            if (response.Models.Count > 0)
            {
                return response.Model;
            }

            return null;
        }

        // Methode zum Abrufen eines letzten Importierten Produkt-Items anhand der Importdatum
        public async Task<eBayProdukt?> GetLastEbayImportProduktAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

            // Newest ImportDatum first. Null is returned when the company has no products.
            var response = await databaseSupabase.Client
                .From<eBayProdukt>()
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel!.Id)
                .Order("ImportDatum", Ordering.Descending)
                .Limit(1)
                .Get();

            if (response.Models.Count > 0)
            {
                return response.Models.FirstOrDefault();
            }

            return null;
        }

        public async Task<bool> CanImportProdukteAsync(int maxPerDayProdukte)
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

            // eBay-Kalendertag = Tag in UTC.
            var today = DateTime.UtcNow.Date;

            eBayLimiter? existing = null;
            // A failed read is treated like a missing row, so errors allow the import.
            try { existing = await LiesTageszeileAsync(databaseSupabase.FirmenModel!.Id, today); }
            catch { /* keine Zeile oder Lesefehler -> Import erlaubt */ }

            if (existing == null)
            {
                return true;
            }

            // The comparison is strict. With a max of 50 and a count of 50, the result is false. A
            // max of 0 blocks every import once a row exists.
            return existing.AnzahlImportProdukte < maxPerDayProdukte;
        }

        public async Task<bool> CanImportBestellungenAsync(int maxPerDayBestellungen)
        {
            await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

            // eBay-Kalendertag = Tag in UTC.
            var today = DateTime.UtcNow.Date;

            eBayLimiter? existing = null;
            try { existing = await LiesTageszeileAsync(databaseSupabase.FirmenModel!.Id, today); }
            catch { /* keine Zeile oder Lesefehler -> Import erlaubt */ }

            if (existing == null)
            {
                return true;
            }

            // Strict as well. A count equal to the maximum means no further order imports that
            // day.
            return existing.AnzahlImportBestellungen < maxPerDayBestellungen;
        }

        public async Task IncreaseImportCountAsync(int IncreaseProdukt, int IncreaseBestellung)
        {
            // Die Importzaehler werden je Kalendertag in UTC gefuehrt.
            var today = DateTime.UtcNow.Date;

            // The day is the UTC date, so the limiter row switches at midnight UTC, not local
            // midnight.
            var existing = await LiesTageszeileAsync(databaseSupabase.FirmenModel!.Id, today);

            if (existing == null)
            {
                // The first call of the day creates the row and stores the passed amounts as the
                // starting counts. For example, (3, 0) gives 3 products and 0 orders.
                var limiter = new eBayLimiter
                {
                    User_Id = Guid.Parse(databaseSupabase.Session!.User!.Id!),
                    FirmaID = databaseSupabase.FirmenModel!.Id,
                    Datum = today,
                    AnzahlImportProdukte = IncreaseProdukt,
                    AnzahlImportBestellungen = IncreaseBestellung
                };
                await databaseSupabase.Client
                    .From<eBayLimiter>()
                    .Insert(limiter);
                return;
            }

            // On an existing row the amount is ignored, as in the SQL Server repository: each call
            // adds 1 to every counter whose amount is positive.
            if (IncreaseProdukt > 0)
            {
                existing.AnzahlImportProdukte += 1;
            }
            if (IncreaseBestellung > 0)
            {
                existing.AnzahlImportBestellungen += 1;
            }

            await databaseSupabase.Client
                .From<eBayLimiter>()
                .Update(existing);
        }

        public async Task<int> GetCountImportedBestellungen()
        {
            // eBay-Kalendertag = Tag in UTC, gleicher Schnitt wie beim Import.
            var today = DateTime.UtcNow.Date;
            try
            {
                await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

                // Without a selected company the count is 0, and the lookup is never reached.
                if (databaseSupabase.FirmenModel == null) return 0;

                var existing = await LiesTageszeileAsync(databaseSupabase.FirmenModel!.Id, today);

                return existing?.AnzahlImportBestellungen ?? 0;
            }
            catch
            {
                // Any failure reads as zero imports, which keeps the limit open.
                return 0;
            }
        }

        public async Task<int> GetCountImportedProdukte()
        {
            // eBay-Kalendertag = Tag in UTC, gleicher Schnitt wie beim Import.
            var today = DateTime.UtcNow.Date;
            try
            {
                await databaseSupabase.EnsureSessionValidAsync(); // Stelle sicher, dass die Session gültig ist

                if (databaseSupabase.FirmenModel == null) return 0;

                var existing = await LiesTageszeileAsync(databaseSupabase.FirmenModel!.Id, today);

                return existing?.AnzahlImportProdukte ?? 0;
            }
            catch
            {
                // Any failure reads as zero imports, which keeps the limit open.
                return 0;
            }
        }
    }
}
