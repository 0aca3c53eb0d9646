/*
 * Reads and writes product rows for the current company through a Supabase Postgrest client, and
 * also serves the website product, website category and feedback tables. Every method reaches the
 * database through the shared databaseSupabase object. Its FirmenModel.Id limits most Produkt
 * queries to one company, and its Session supplies the user id stamped on saved products. Most
 * methods first await EnsureSessionValidAsync and only then build a query. AddOrUpdateAsync and
 * UpdateProduktAsync pass the product through EnsureArtikelNr before saving, and the three bulk
 * update methods and the price lookup send their id lists in IN-filtered batches of 200.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Responses;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Reflection;
using Supabase.Postgrest.Constants;


namespace BribeRio.Database
{
    public class ProdukteRepository : IProdukteRepository
    {
        /// <summary>
        /// Shared connection holder whose Client, Session and FirmenModel are read when each query
        /// is built, so a change of company or session there applies to the next query.
        /// </summary>
        private readonly DatabaseSupabase databaseSupabase;

        /// <summary>
        /// Trims ArtikelNr in place and turns null into an empty string, then throws when nothing
        /// is left. So "  A-17 " is saved as "A-17", while null or "   " stops the save before any
        /// product query is sent. The trimmed value is written back to the caller's object even
        /// when the method throws.
        /// </summary>
        private static void EnsureArtikelNr(Produkt produkt)
        {
            produkt.ArtikelNr = produkt.ArtikelNr?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(produkt.ArtikelNr))
                throw new InvalidOperationException("Produkt kann nicht ohne Artikelnr. gespeichert werden.");
        }

        public ProdukteRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>
        /// Loads every product of the current company in keyset pages. Each call of the page
        /// function returns at most 500 rows (Range 0 to 499 is inclusive) whose id is greater than
        /// letzteId, sorted by id ascending. The second lambda gives a row's id, or 0 when
        /// ProduktID is null. The whole load runs inside WithAutoRetryAsync.
        /// </summary>
        public Task<List<Produkt>> GetProdukteFuerExportAsync()
        {
            // The company id is captured once here, so every page of the export filters on the
            // same company even if FirmenModel changes during the load.
            var firmaId = databaseSupabase.FirmenModel.Id;
            return databaseSupabase.WithAutoRetryAsync(() =>
                ExportSeitenLader.LadeAlleAsync<Produkt>(
                    async letzteId =>
                    {
                        var antw = await databaseSupabase.Client.From<Produkt>()
                            .Where(p => p.FirmaID == firmaId)
                            .Filter("id", Operator.GreaterThan, letzteId)
                            .Order("id", Ordering.Ascending)
                            .Range(0, 499)
                            .Get();
                        return antw.Models;
                    },
                    p => p.ProduktID ?? 0));
        }

        /// <summary>
        /// Fetches all product rows of the current company in one request. Any exception, including
        /// a failed session check, is caught and yields an empty collection, so to the caller an
        /// error looks the same as a company without products.
        /// </summary>
        public async Task<ObservableCollection<Produkt>> GetProdukteAsync()
        {
            try
            {
                await databaseSupabase.EnsureSessionValidAsync();
                var antw = await databaseSupabase.Client.From<Produkt>()
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Get();

                return new ObservableCollection<Produkt>(antw.Models);
            }
            catch (Exception ex)
            {
                return new ObservableCollection<Produkt>();
            }
        }

        /// <summary>
        /// Fetches all ProduktWebsite rows without a company filter; as in GetProdukteAsync, any
        /// exception yields an empty collection.
        /// </summary>
        public async Task<ObservableCollection<ProduktWebsite>> GetProdukteWebAsync()
        {
            try
            {
                await databaseSupabase.EnsureSessionValidAsync();
                var antw = await databaseSupabase.Client.From<ProduktWebsite>().Get();

                return new ObservableCollection<ProduktWebsite>(antw.Models);
            }
            catch (Exception ex)
            {
                return new ObservableCollection<ProduktWebsite>();
            }
        }

        /// <summary>
        /// Saves a product keyed by ArtikelNr within the current company. The session user id and
        /// the company id are stamped on the object, then a row with the same trimmed ArtikelNr and
        /// company is looked up. Guid.Parse throws when the session user id is not a GUID.
        /// </summary>
        public async Task<Produkt> AddOrUpdateAsync(Produkt produkt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            EnsureArtikelNr(produkt);
            produkt.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            produkt.FirmaID = databaseSupabase.FirmenModel.Id;

            // Limit(1) keeps the lookup to one row even when several rows share the article
            // number; a null result counts as no match and leads to the insert below.
            var vorhandenesProdukt = await databaseSupabase.Client.From<Produkt>()
                .Where(x => x.ArtikelNr == produkt.ArtikelNr && x.FirmaID == produkt.FirmaID)
                .Limit(1)
                .Single();

            if (vorhandenesProdukt != null)
            {
                // Taking over the found row's ProduktID makes the upsert hit that row's primary
                // key, so it replaces the row instead of adding one. Erstelldatum stays as the
                // caller set it; only Aenderungsdatum is refreshed.
                produkt.ProduktID = vorhandenesProdukt.ProduktID;
                produkt.FirmaID = vorhandenesProdukt.FirmaID;
                produkt.Aenderungsdatum = DateTime.Now;

                var antw = await databaseSupabase.Client.From<Produkt>().Upsert(produkt);
                return antw.Model;
            }

            // New row: both timestamps are set to the current local time before the insert.
            produkt.Erstelldatum = DateTime.Now;
            produkt.Aenderungsdatum = DateTime.Now;

            var antw2 = await databaseSupabase.Client.From<Produkt>().Insert(produkt);
            return antw2.Model;
        }

        /// <summary>
        /// Sets FuerWebsite on the given ids within the current company; null or empty input
        /// returns without a request. For example, 450 ids are sent as three requests of 200, 200
        /// and 50, and ids of other companies match nothing because of the company filter.
        /// </summary>
        public async Task UpdateFuerWebsiteAsync(IReadOnlyCollection<int> produktIds, bool fuerWebsite)
        {
            if (produktIds == null || produktIds.Count == 0)
                return;

            await databaseSupabase.EnsureSessionValidAsync();

            foreach (var batch in produktIds.Chunk(200))
            {
                // Each batch is its own request, so if a later batch throws, the earlier batches
                // stay updated.
                await databaseSupabase.Client.From<Produkt>()
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Filter("id", Operator.In, batch.Select(i => (object)i).ToList())
                    .Set(x => x.FuerWebsite, fuerWebsite)
                    .Update();
            }
        }

        /// <summary>
        /// Writes the measured website state for the given ids in batches of 200. A null
        /// websiteAktiv is stored as null, and gemessenAmUtc is stored as passed. Aenderungsdatum
        /// is not touched here, unlike in UpdateKategorieAsync.
        /// </summary>
        public async Task UpdateWebsiteStandAsync(IReadOnlyCollection<int> produktIds, bool? websiteAktiv, DateTime gemessenAmUtc)
        {
            if (produktIds == null || produktIds.Count == 0)
                return;

            await databaseSupabase.EnsureSessionValidAsync();

            foreach (var batch in produktIds.Chunk(200))
            {
                await databaseSupabase.Client.From<Produkt>()
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Filter("id", Operator.In, batch.Select(i => (object)i).ToList())
                    .Set(x => x.WebsiteAktiv, websiteAktiv)
                    .Set(x => x.WebsiteStandAm, gemessenAmUtc)
                    .Update();
            }
        }

        /// <summary>
        /// Returns the number of rows the server returned as updated, summed over the batches; null
        /// or empty input returns 0. For example, with 450 ids of which 10 in the last batch belong
        /// to another company, the responses hold 200, 200 and 40 models, giving 440. A null
        /// kategorieId clears the category.
        /// </summary>
        public async Task<int> UpdateKategorieAsync(IReadOnlyCollection<int> produktIds, int? kategorieId)
        {
            if (produktIds == null || produktIds.Count == 0)
                return 0;

            await databaseSupabase.EnsureSessionValidAsync();
            var geaendert = 0;

            foreach (var batch in produktIds.Chunk(200))
            {
                var antw = await databaseSupabase.Client.From<Produkt>()
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Filter("id", Operator.In, batch.Select(i => (object)i).ToList())
                    .Set(x => x.KategorieId, kategorieId)
                    .Set(x => x.Aenderungsdatum, DateTime.Now)
                    .Update();
                geaendert += antw.Models.Count;
            }

            return geaendert;
        }

        /// <summary>
        /// Links one product to a parent product, or clears the link when vaterProduktId is null.
        /// Ids of 0 or less return false without a request; otherwise true means a row of the
        /// current company was updated.
        /// </summary>
        public async Task<bool> UpdateVaterProduktAsync(int produktId, int? vaterProduktId)
        {
            if (produktId <= 0)
                return false;

            await databaseSupabase.EnsureSessionValidAsync();
            var antw = await databaseSupabase.Client.From<Produkt>()
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Filter("id", Operator.Equals, produktId)
                .Set(x => x.VaterProduktId, vaterProduktId)
                .Set(x => x.Aenderungsdatum, DateTime.Now)
                .Update();
            return antw.Models.Count > 0;
        }

        /// <summary>
        /// Returns the first company product whose ArtikelNr equals the argument exactly, or null
        /// for blank input or no match. The argument is compared untrimmed, while saves through
        /// EnsureArtikelNr store trimmed numbers.
        /// </summary>
        public async Task<Produkt> GetByArtikelNrAsync(string artikelNr)
        {
            if (string.IsNullOrWhiteSpace(artikelNr))
                return null;

            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<Produkt>()
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Filter("ArtikelNr", Operator.Equals, artikelNr)
                .Limit(1)
                .Get();

            return response.Models.FirstOrDefault();
        }

        /// <summary>
        /// Returns the company's product that comes first when sorted by ImportDate descending,
        /// limited to one row.
        /// </summary>
        public async Task<Produkt> GetLastEbayProduktByImportdatum()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var antw = await databaseSupabase.Client.From<Produkt>()
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Order("ImportDate", Ordering.Descending)
                .Limit(1).Get();
            return antw.Model;
        }

        /// <summary>
        /// Selects only id and Aenderungsdatum for all company products, so every other property of
        /// the returned models keeps its default value.
        /// </summary>
        public async Task<IEnumerable<Produkt>> GetProduktIDandAnderungsdatumAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var antw = await databaseSupabase.Client.From<Produkt>()
                .Select("id, Aenderungsdatum")
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Get();

            return antw.Models;
        }

        /// <summary>
        /// Deletes a product only when it belongs to the current company. The row is first read by
        /// id alone, then its FirmaID is compared. The result is false for a missing row or a row
        /// of another company, and true once the delete request has been sent.
        /// </summary>
        public async Task<bool> DeleteProduktAsync(Produkt produkt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var antw = await databaseSupabase.Client.From<Produkt>().
                Where(x => x.ProduktID == produkt.ProduktID)
                .Single();
            if (antw == null)
                return false; // Produkt existiert nicht

            if (antw.FirmaID != databaseSupabase.FirmenModel.Id)
                return false; // Kein Zugriff
            await databaseSupabase.Client.From<Produkt>()
                .Where(x => x.ProduktID == produkt.ProduktID)
                .Delete();
            return true;

        }

        /// <summary>
        /// Checks by ArtikelNr that at least one website row exists, then deletes every
        /// ProduktWebsite row with that ArtikelNr, not only the passed one; the result is false
        /// when none existed.
        /// </summary>
        public async Task<bool> DeleteProduktWebAsync(ProduktWebsite produkt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var antw = await databaseSupabase.Client.From<ProduktWebsite>()
                .Where(x => x.ArtikelNr == produkt.ArtikelNr).Limit(1).Single();
            if (antw == null)
                return false; // Produkt existiert nicht

            await databaseSupabase.Client.From<ProduktWebsite>()
               .Where(x => x.ArtikelNr == produkt.ArtikelNr)
               .Delete();
            return true;
        }

        /// <summary>
        /// CountType.Exact asks the server for an exact count of the company's products; selecting
        /// only id keeps the row payload small.
        /// </summary>
        public async Task<int> GetProdukteCountAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client.From<Produkt>()
                .Select("id")
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Count(CountType.Exact);

            return response;
        }

        /// <summary>
        /// Stamps Aenderungsdatum and writes the whole object over the website row with the same
        /// id, returning the model from the server response.
        /// </summary>
        public async Task<ProduktWebsite> UpdateProduktWebAsync(ProduktWebsite produkt)
        {
            produkt.Aenderungsdatum = DateTime.Now;
            var antw = await databaseSupabase.Client.From<ProduktWebsite>()
                .Where(x => x.id == produkt.id).Update(produkt);

            return antw.Model;
        }

        /// <summary>
        /// Sets both timestamps to now and inserts the website row as given.
        /// </summary>
        public async Task<ProduktWebsite> AddProduktWebAsync(ProduktWebsite produkt)
        {
            produkt.Erstelldatum = DateTime.Now;
            produkt.Aenderungsdatum = DateTime.Now;
            var antw = await databaseSupabase.Client.From<ProduktWebsite>().Insert(produkt);

            return antw.Model;
        }

        /// <summary>
        /// Counts all rows of the Produkt table exactly, with no company filter.
        /// </summary>
        public async Task<int> GetProdukteCountTotalWebPageAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<Produkt>()
              .Select("id")
              .Count(CountType.Exact);

            return response;
        }

        /// <summary>
        /// Returns one page of website products and the total number of matches, using two requests
        /// with the same filters: an exact count over id and a data query. A page or size below 1
        /// falls back to 1 or 12. Page 3 with size 12 gives from 24 and to 35, an inclusive range
        /// of 12 rows, with the highest id first.
        /// </summary>
        public async Task<PagedResult<ProduktWebsite>> GetProdukteWebPageAsync(int page, int pageSize, string searchText, bool hideSoldOut)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            if (page < 1) page = 1;
            if (pageSize < 1) pageSize = 12;

            // A search builds one OR group in which Bezeichnung or ArtikelNr contains the trimmed
            // text, case-insensitively through ILIKE; % and _ in the text act as wildcards. Blank
            // text leaves the group null, so no filter is added.
            List<IPostgrestQueryFilter>? or = null;
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var q = searchText.Trim();
                or = new List<IPostgrestQueryFilter>
                {
                    CreateQueryFilter(nameof(ProduktWebsite.Bezeichnung), Operator.ILike, $"%{q}%"),
                    CreateQueryFilter(nameof(ProduktWebsite.ArtikelNr),   Operator.ILike, $"%{q}%"),
                };
            }

            var filterBuilder = databaseSupabase.Client.From<ProduktWebsite>().Select("id");

            // Keeps only rows with Anzahl greater than 0; the server joins this filter and the OR
            // group with AND.
            if (hideSoldOut)
                filterBuilder = filterBuilder.Filter("Anzahl", Operator.GreaterThan, 0);

            if (or is not null)
                filterBuilder = filterBuilder.Or(or);

            // Count and page are separate requests, so a row written between them can make
            // TotalCount and Items disagree.
            var countAntw = (await filterBuilder.Count(CountType.Exact)) is int c ? c : 0;

            int from = (page - 1) * pageSize;
            int to = from + pageSize - 1;

            // A fresh builder gets the same filters again, so the page is drawn from the same set
            // of rows that was counted.
            var dataBuilder = databaseSupabase.Client.From<ProduktWebsite>().Select("*");

            if (hideSoldOut)
                dataBuilder = dataBuilder.Filter("Anzahl", Operator.GreaterThan, 0);

            if (or is not null)
                dataBuilder = dataBuilder.Or(or);

            dataBuilder = dataBuilder.Order("id", Ordering.Descending).Range(from, to);

            var listAntw = await dataBuilder.Get();
            // Models is read by reflection; if the property is missing or has another type, the
            // page comes back empty instead of failing.
            var items = listAntw.GetType().GetProperty("Models")?.GetValue(listAntw) as IEnumerable<ProduktWebsite>
                        ?? new List<ProduktWebsite>();

            return new PagedResult<ProduktWebsite>
            {
                TotalCount = countAntw,
                Items = items.ToList()
            };
        }

        /// <summary>
        /// Creates a Supabase.Postgrest.QueryFilter by reflection. The type is found by its full
        /// name in the assembly that defines Operator and is built with a (column, operator, value)
        /// constructor. A missing type throws InvalidOperationException, and a missing matching
        /// constructor makes Activator.CreateInstance throw.
        /// </summary>
        static IPostgrestQueryFilter CreateQueryFilter(string column, Operator op, object? value)
        {
            var qfType = typeof(Operator).Assembly.GetTypes()
                .FirstOrDefault(x => x.FullName == "Supabase.Postgrest.QueryFilter");
            if (qfType is null)
                throw new InvalidOperationException("Supabase.Postgrest.QueryFilter Typ nicht gefunden.");

            var inst = Activator.CreateInstance(qfType, column, op, value);
            return (IPostgrestQueryFilter)inst!;
        }

        static void TryApplyPreferHeader(object query, string preferValue)
        {
            try
            {
                var t = (object)query;

                var withHeader = t.GetType().GetMethod("WithHeader",
                                    BindingFlags.Instance | BindingFlags.Public);
                if (withHeader != null)
                {
                    withHeader.Invoke(t, new object[] { "Prefer", preferValue });
                    return;
                }

                var withHeaders = t.GetType().GetMethod("WithHeaders",
                                    BindingFlags.Instance | BindingFlags.Public);
                if (withHeaders != null)
                {
                    var dict = new Dictionary<string, string> { { "Prefer", preferValue } };
                    withHeaders.Invoke(t, new object[] { dict });
                    return;
                }

                var headersProp = t.GetType().GetProperty("Headers",
                                    BindingFlags.Instance | BindingFlags.Public);
                if (headersProp != null)
                {
                    var dictObj = headersProp.GetValue(t) as IDictionary<string, string>;
                    if (dictObj != null)
                    {
                        dictObj["Prefer"] = preferValue;
                    }
                }
            }
            catch
            {
            }
        }

        static int TryReadTotalCount(object resp)
        {
            try
            {
                dynamic anyResp = resp;
                try
                {
                    string cr = (string)anyResp.ContentRange;
                    int tot = ParseContentRangeTotal(cr);
                    if (tot >= 0) return tot;
                }
                catch { }

                try
                {
                    HttpResponseMessage http = anyResp.ResponseMessage;
                    if (http != null && http.Headers.TryGetValues("Content-Range", out var values))
                    {
                        int tot = ParseContentRangeTotal(values.FirstOrDefault());
                        if (tot >= 0) return tot;
                    }
                }
                catch { }

                return 0;
            }
            catch
            {
                return 0;
            }
        }

        static int ParseContentRangeTotal(string? contentRange)
        {
            if (string.IsNullOrWhiteSpace(contentRange)) return -1;
            var slash = contentRange.LastIndexOf('/');
            if (slash < 0) return -1;
            if (!int.TryParse(contentRange[(slash + 1)..].Trim(), out var total)) return -1;
            return total;
        }

        static string EscapeForOr(string s) => s.Replace(",", " ").Replace(")", " ").Replace("(", " ");

        /// <summary>
        /// Writes newText into Beschreibung of the product with item's ProduktID, only when that
        /// product belongs to the current company; a null newText clears the description and the
        /// other columns stay unchanged.
        /// </summary>
        public async Task<Produkt> UpdateProduktBySpalteAsync(string? newText, Produkt item)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var antw = await databaseSupabase
                .Client.From<Produkt>()
                .Where(x => x.ProduktID == item.ProduktID && x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Set(x => x.Beschreibung, newText)
                .Update();
            return antw.Model;
        }

        /// <summary>
        /// Loads every feedback row without a company filter; unlike GetProdukteWebAsync,
        /// exceptions are not caught here.
        /// </summary>
        public async Task<ObservableCollection<SharedModels.Web.WebEbayFeedbackEntry>> GetBewertungenWebAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<SharedModels.Web.WebEbayFeedbackEntry>().Get();
            return new ObservableCollection<SharedModels.Web.WebEbayFeedbackEntry>(response.Models);
        }

        /// <summary>
        /// Looks up one product by id within the current company; returns null when the id is
        /// unknown or belongs to another company.
        /// </summary>
        public async Task<Produkt> GetProduktByIdAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<Produkt>()
                .Filter("id", Operator.Equals, id)
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Get();

            return response.Models.FirstOrDefault();
        }

        /// <summary>
        /// Builds a map from product id to its net purchase and sale prices. Null or empty input
        /// returns an empty map without a request. Duplicates are removed first, so [5, 5, 9]
        /// queries two ids. Ids that are unknown or belong to another company get no entry.
        /// </summary>
        public async Task<IReadOnlyDictionary<int, SharedModels.Lager.Inventur.Kampagne.ProduktPreisNetto>> GetProduktPreiseByIdsAsync(
            IEnumerable<int> produktIds)
        {
            var ids = produktIds?.Distinct().ToList() ?? new List<int>();
            var preise = new Dictionary<int, SharedModels.Lager.Inventur.Kampagne.ProduktPreisNetto>();
            if (ids.Count == 0)
                return preise;

            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            foreach (var batch in ids.Chunk(200))
            {
                // Only four columns are selected, so the models carry just id, ArtikelNr and both
                // net prices.
                var response = await databaseSupabase.Client.From<Produkt>()
                    .Select("id,ArtikelNr,EinkaufspreisNetto,VerkaufspreisNetto")
                    .Where(x => x.FirmaID == firmaId)
                    .Filter("id", Operator.In, batch.Select(i => (object)i).ToList())
                    .Get();

                foreach (var p in response.Models)
                {
                    // A row without an id cannot serve as a key and is skipped.
                    if (p.ProduktID is { } pid)
                        preise[pid] = new SharedModels.Lager.Inventur.Kampagne.ProduktPreisNetto(
                            p.EinkaufspreisNetto,
                            p.VerkaufspreisNetto);
                }
            }

            return preise;
        }

        /// <summary>
        /// Inserts a new product with creation and change time set to now and with user and company
        /// taken from the session. Unlike AddOrUpdateAsync, it runs no ArtikelNr check and no
        /// lookup for an existing row.
        /// </summary>
        public async Task<Produkt> AddProduktAsync(Produkt produkt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            produkt.Erstelldatum = DateTime.Now;
            produkt.Aenderungsdatum = DateTime.Now;

            produkt.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            produkt.FirmaID = databaseSupabase.FirmenModel.Id;

            var antw = await databaseSupabase.Client.From<Produkt>().Insert(produkt);

            return antw.Model;
        }

        /// <summary>
        /// Overwrites the company's product that has the same ProduktID and reports success only
        /// for HTTP 200. A ProduktID of another company matches no row.
        /// </summary>
        public async Task<bool> UpdateProduktAsync(Produkt produkt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            EnsureArtikelNr(produkt);
            produkt.Aenderungsdatum = DateTime.Now;
            var antw = await databaseSupabase.Client.From<Produkt>()
                .Where(x => x.ProduktID == produkt.ProduktID && x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Update(produkt);

            return antw.ResponseMessage.StatusCode == System.Net.HttpStatusCode.OK;
        }

        /// <summary>
        /// Returns one page of company products ordered by Erstelldatum ascending. A page below 1
        /// becomes 1 and a size of 0 or less becomes 50, so page 2 with the default size reads rows
        /// 50 to 99 inclusive.
        /// </summary>
        public async Task<List<Produkt>> GetPagedProdukteAsync(int page, int pageSize, string? search = null)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            if (page < 1) page = 1;
            if (pageSize <= 0) pageSize = 50;

            int from = (page - 1) * pageSize;
            int to = from + pageSize - 1;

            var query = databaseSupabase.Client
                .From<Produkt>()
                .Select("*")
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Order("Erstelldatum", Ordering.Ascending);

            // A row matches when any of six text columns contains the trimmed term,
            // case-insensitively; the OR group is joined with the company filter by AND, and a
            // blank search returns the unfiltered page.
            if (!string.IsNullOrWhiteSpace(search))
            {
                var term = search.Trim();
                List<IPostgrestQueryFilter>? or =
                [
                    new QueryFilter(nameof(Produkt.Bezeichnung), Operator.ILike, $"%{term}%"),
                    new QueryFilter(nameof(Produkt.ArtikelNr), Operator.ILike, $"%{term}%"),
                    new QueryFilter(nameof(Produkt.Hersteller), Operator.ILike, $"%{term}%"),
                    new QueryFilter(nameof(Produkt.HerstellerNummer), Operator.ILike, $"%{term}%"),
                    new QueryFilter(nameof(Produkt.EAN), Operator.ILike, $"%{term}%"),
                    new QueryFilter(nameof(Produkt.Barcode), Operator.ILike, $"%{term}%"),
                ];

                query = query.Or(or);
            }

            var response = await query.Range(from, to).Get();

            return response.Models ?? new List<Produkt>();
        }

        /// <summary>
        /// Chooses the path by ProduktID: null, 0 or a negative id inserts through AddProduktAsync,
        /// anything else updates through UpdateProduktAsync. Both results are discarded, so a false
        /// from the update is not passed on to the caller.
        /// </summary>
        public async Task InsertOrUpdateAsync(Produkt produkt)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            if (produkt.ProduktID is null or <= 0)
            {
                await AddProduktAsync(produkt);
            }
            else
            {
                await UpdateProduktAsync(produkt);
            }
        }

        /// <summary>
        /// Deletes the product with this id if it belongs to the current company. Ids of 0 or less
        /// return without a request, and an unknown id deletes nothing.
        /// </summary>
        public async Task DeleteAsync(int produktId)
        {
            if (produktId <= 0)
                return;

            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<Produkt>()
                .Where(x => x.ProduktID == produktId && x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Delete();
        }

        /// <summary>
        /// This method and the two below each write one column on every ProduktWebsite row whose
        /// ArtikelNr equals the item's, leaving the other columns alone, and return the model from
        /// the server response.
        /// </summary>
        public async Task<ProduktWebsite> UpdateProduktWebOnlyHerstellerAsync(ProduktWebsite item)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var antw = await databaseSupabase.Client.From<ProduktWebsite>()
                .Where(x => x.ArtikelNr == item.ArtikelNr)
                .Set(x => x.Hersteller, item.Hersteller)
                .Update();
            return antw.Model;
        }

        public async Task<ProduktWebsite> UpdateProduktWebOnlyHerstellerNummerAsync(ProduktWebsite item)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var antw = await databaseSupabase.Client.From<ProduktWebsite>()
                 .Where(x => x.ArtikelNr == item.ArtikelNr)
                .Set(x => x.HerstellerNummer, item.HerstellerNummer)
                .Update();
            return antw.Model;
        }

        public async Task<ProduktWebsite> UpdateProduktWebOnlyPreisMargeAsync(ProduktWebsite item)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var antw = await databaseSupabase.Client.From<ProduktWebsite>()
                .Where(x => x.ArtikelNr == item.ArtikelNr)
                .Set(x => x.preis_mit_marge, item.preis_mit_marge)
                .Update();
            return antw.Model;
        }

        /// <summary>
        /// Returns the distinct, non-blank values of one allowed text column for the company's
        /// products, sorted. A blank name returns an empty collection, and any name outside the
        /// fixed list throws InvalidOperationException before a query is sent.
        /// </summary>
        public async Task<ObservableCollection<string>> GetProdukteByColumnAsync(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
                return new ObservableCollection<string>();

            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                nameof(Produkt.Bezeichnung),
                nameof(Produkt.ArtikelNr),
                nameof(Produkt.Kategorie),
                nameof(Produkt.Unterkategorie),
                nameof(Produkt.Hersteller),
                nameof(Produkt.HerstellerNummer)
            };
            if (!allowed.Contains(columnName)) throw new InvalidOperationException($"Spalte '{columnName}' ist nicht erlaubt.");

            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client.From<Produkt>()
                .Select(columnName).Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id).Get();

            var outList = new List<string>();
            foreach (var item in response.Models)
            {
                // The value is read from the property named like the column. Blank values are
                // dropped, and values that differ only in case are merged, keeping the first one
                // seen.
                var prop = typeof(Produkt).GetProperty(columnName);
                var val = prop?.GetValue(item)?.ToString() ?? "";
                if (!string.IsNullOrWhiteSpace(val)) outList.Add(val);
            }

            // OrderBy on strings uses the default culture-sensitive comparer.
            return new ObservableCollection<string>(outList.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x));
        }

        /// <summary>
        /// Writes the four German SEO fields to the website row with the product's id and leaves
        /// the other columns alone; unlike the EN and PL methods, it sets no full description.
        /// </summary>
        public async Task UpdateProduktWebOnlyMetaTitleKeywordsDescriptionAsync(ProduktWebsite produkt)
        {
            await databaseSupabase.Client.From<ProduktWebsite>()
                .Where(x => x.id == produkt.id)
                .Set(x => x.seotitleDE, produkt.seotitleDE)
                .Set(x => x.seokeywordsDE, produkt.seokeywordsDE)
                .Set(x => x.seourlDE, produkt.seourlDE)
                .Set(x => x.seodescriptionDE, produkt.seodescriptionDE)
                .Update();
        }

        /// <summary>
        /// Writes the five English SEO fields, including the full description, to the website row
        /// with the same id.
        /// </summary>
        public async Task UpdateProduktWebSeoENAsync(ProduktWebsite produkt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client.From<ProduktWebsite>()
                .Where(x => x.id == produkt.id)
                .Set(x => x.seotitleEN, produkt.seotitleEN)
                .Set(x => x.seokeywordsEN, produkt.seokeywordsEN)
                .Set(x => x.seourlEN, produkt.seourlEN)
                .Set(x => x.seodescriptionEN, produkt.seodescriptionEN)
                .Set(x => x.seoFullBeschreibungEN, produkt.seoFullBeschreibungEN)
                .Update();
        }

        /// <summary>
        /// Writes the five Polish SEO fields, including the full description, to the website row
        /// with the same id.
        /// </summary>
        public async Task UpdateProduktWebSeoPLAsync(ProduktWebsite produkt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client.From<ProduktWebsite>()
                .Where(x => x.id == produkt.id)
                .Set(x => x.seotitlePL, produkt.seotitlePL)
                .Set(x => x.seokeywordsPL, produkt.seokeywordsPL)
                .Set(x => x.seourlPL, produkt.seourlPL)
                .Set(x => x.seodescriptionPL, produkt.seodescriptionPL)
                .Set(x => x.seoFullBeschreibungPL, produkt.seoFullBeschreibungPL)
                .Update();
        }

        /// <summary>
        /// Delegates to GetByArtikelNrAsync, with the same blank-input and exact-match rules.
        /// </summary>
        public Task<Produkt> GetProduktByArtikelNr(string artikelNr) => GetByArtikelNrAsync(artikelNr);
        public Task<(int GruppenZusammengefasst, int GeloeschteZeilen, long ParentgruppenZusammengefasst, int ParentzuordnungenUebernommen, int VaterReferenzenAktualisiert, int MarktplatzReferenzenAktualisiert, string BeispielArtikelNr, string WebsiteReferenzen)> RemoveDuplicateProdukteByArtikelNrAsync(int firmaId, CancellationToken ct = default) => Task.FromResult<(int, int, long, int, int, int, string, string)>((0, 0, 0L, 0, 0, 0, string.Empty, string.Empty));

        /// <summary>
        /// Generic form of GetProdukteWebAsync for any Postgrest model: it loads all rows of T's
        /// table, and any exception yields an empty collection.
        /// </summary>
        public async Task<ObservableCollection<T>> GetWebProdukteAsync<T>() where T : Supabase.Postgrest.Models.BaseModel, new()
        {
            try
            {
                await databaseSupabase.EnsureSessionValidAsync();
                var response = await databaseSupabase.Client.From<T>().Get();
                return new ObservableCollection<T>(response.Models);
            }
            catch
            {
                return new ObservableCollection<T>();
            }
        }

        /// <summary>
        /// Generic form of GetProdukteWebPageAsync, with the same defaults, filters and paging
        /// math. Column names are given as strings. The id column is always used; Bezeichnung and
        /// ArtikelNr are used only with search text, and Anzahl only with hideSoldOut.
        /// </summary>
        public async Task<PagedResult<T>> GetWebProduktePageAsync<T>(int page, int pageSize, string searchText, bool hideSoldOut) where T : Supabase.Postgrest.Models.BaseModel, new()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            if (page < 1) page = 1;
            if (pageSize < 1) pageSize = 12;

            List<IPostgrestQueryFilter>? or = null;
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var q = searchText.Trim();
                or = new List<IPostgrestQueryFilter>
                {
                    CreateQueryFilter("Bezeichnung", Operator.ILike, $"%{q}%"),
                    CreateQueryFilter("ArtikelNr", Operator.ILike, $"%{q}%")
                };
            }

            var filterBuilder = databaseSupabase.Client.From<T>().Select("id");
            if (hideSoldOut) filterBuilder = filterBuilder.Filter("Anzahl", Operator.GreaterThan, 0);
            if (or is not null) filterBuilder = filterBuilder.Or(or);

            var countResp = await filterBuilder.Count(CountType.Exact);
            var totalCount = countResp is int c ? c : 0;

            int from = (page - 1) * pageSize;
            int to = from + pageSize - 1;

            var dataBuilder = databaseSupabase.Client.From<T>().Select("*");
            if (hideSoldOut) dataBuilder = dataBuilder.Filter("Anzahl", Operator.GreaterThan, 0);
            if (or is not null) dataBuilder = dataBuilder.Or(or);
            dataBuilder = dataBuilder.Order("id", Ordering.Descending).Range(from, to);

            var listResp = await dataBuilder.Get();
            // Same reflection read as in GetProdukteWebPageAsync: a missing or mistyped Models
            // property yields an empty page.
            var items = listResp.GetType().GetProperty("Models")?.GetValue(listResp) as IEnumerable<T> ?? new List<T>();

            return new PagedResult<T> { TotalCount = totalCount, Items = items.ToList() };
        }

        public async Task<T> InsertWebProduktAsync<T>(T produkt) where T : Supabase.Postgrest.Models.BaseModel, new()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<T>().Insert(produkt);
            return response.Model;
        }

        /// <summary>
        /// Upsert inserts the item, or replaces the row with the same primary key.
        /// </summary>
        public async Task<T> UpdateWebProduktAsync<T>(T item) where T : Supabase.Postgrest.Models.BaseModel, new()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<T>().Upsert(item);
            return response.Model;
        }

        /// <summary>
        /// The id is sent in its string form in an equality filter on the id column; when no row
        /// matches, nothing is deleted.
        /// </summary>
        public async Task DeleteWebProduktAsync<T>(long id) where T : Supabase.Postgrest.Models.BaseModel, new()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client.From<T>()
                .Filter("id", Operator.Equals, id.ToString())
                .Delete();
        }

        /// <summary>
        /// Exact row count of T's whole table, without a company filter.
        /// </summary>
        public async Task<int> GetWebProdukteCountAsync<T>() where T : Supabase.Postgrest.Models.BaseModel, new()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client.From<T>()
                .Select("id")
                .Count(CountType.Exact);
            return response;
        }

        public async Task InsertWebKategorieAsync(KategorieWebsite webKat)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client.From<KategorieWebsite>().Insert(webKat);
        }

        /// <summary>
        /// Upsert adds the category, or replaces the row with the same primary key.
        /// </summary>
        public async Task UpdateWebKategorieAsync(KategorieWebsite existing)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client.From<KategorieWebsite>().Upsert(existing);
        }
    }
}
