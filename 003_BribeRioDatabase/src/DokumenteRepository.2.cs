/*
 * Reads and writes Dokument rows and their ZahlungseingangModel payment rows through the Supabase
 * Postgrest client of the injected DatabaseSupabase. Most queries are limited to the company id
 * taken from FirmenModel, and most methods run their query inside WithAutoRetryAsync. A few batch
 * lookups instead call EnsureSessionValidAsync once and then loop over chunks of ids. Multi-row
 * reads fetch pages in one of two ways: ascending id keysets in blocks of 500 through loader
 * helpers, or offset ranges and IN filters. Writes stamp Aenderungsdatum, and inserts also stamp
 * owner and company. After each payment insert, update or delete, the change is mirrored through
 * ZahlungsledgerSchreiber when one is present.
 */
using System;
using System.Collections.Generic;
using Supabase.Gotrue;
using BribeRio.SharedModels;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using BribeRio.SharedModels.EnumExtensions;
using Supabase.Postgrest;
using System.Linq;
using BribeRio.SharedModels.Enums;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Responses;
using BribeRio.SharedModels.Dokumente;

namespace BribeRio.Database
{
    /// <summary>
    /// The repository holds no state of its own besides the DatabaseSupabase reference. Each call
    /// therefore uses the client, session and company that are current at the moment it runs.
    /// </summary>
    public class DokumenteRepository : IDokumenteRepository
    {
        /// <summary>
        /// This is the shared access point for the Postgrest client, the logged-in Session, the
        /// current FirmenModel, the statistics evaluation and the optional payment ledger writer.
        /// </summary>
        private readonly DatabaseSupabase databaseSupabase;

        public DokumenteRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        // Volle Positionen, ohne Titel-Spalte
        public async Task<List<Dokument>> GetProduktExportVerkaeufeAsync()
        {
            // The company id is read once before paging starts, so every page of the export uses
            // the same company filter.
            int firmaId = databaseSupabase.FirmenModel.Id;

            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // LadeAlleAsync receives two things: a page function that takes the last seen id,
                // and a selector that yields each row's id. Each page asks for ids greater than
                // that value in ascending order. Passing the highest id of one page as the next
                // start therefore continues without gaps or overlaps. For example, after a page
                // ending at id 812, the next call gets letzteId 812.
                return await ExportSeitenLader.LadeAlleAsync(
                    async letzteId =>
                    {
                    // Only the three invoice types listed in the In filter are returned. Range(0,
                    // 499) caps a single page at 500 rows.
                    var resp = await databaseSupabase.Client
                        .From<Dokument>()
                        .Select("id,firma_id,Nr,Datum,DokumentTyp,DokumentStatus,Storniert,KundeId,KundeVorname,KundeNachname,Positionen")
                        .Where(d => d.FirmaID == firmaId)
                        .Where(d => d.ID > letzteId)
                        .Filter("DokumentTyp", Operator.In, new List<object>
                        {
                            "Rechnung",
                            "Abschlagsrechnung",
                            "Schlussrechnung"
                        })
                        .Order(d => d.ID, Ordering.Ascending)
                        .Range(0, 499)
                        .Get();

                        // This lambda fetches one page only; deciding when to stop is left to
                        // LadeAlleAsync.
                        return resp.Models;
                    },
                    d => d.ID);
            });
        }

        public async Task<List<Dokument>> GetKundenExportDokumenteAsync()
        {
            // The keyset paging is the same as in the product export, but without a type filter.
            // The selected columns cover amounts, cancellation, correction direction and
            // correction metadata instead of positions.
            int firmaId = databaseSupabase.FirmenModel.Id;

            // The whole paged load sits inside one lambda. If WithAutoRetryAsync invokes it again,
            // loading starts over from the first page instead of resuming.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                return await KundenExportDokumenteLader.LadeAlleAsync(
                    async (letzteId) =>
                    {
                        var response = await databaseSupabase.Client
                            .From<Dokument>()
                            .Select("id,firma_id,KundeId,Nr,DokumentTyp,DokumentStatus,Datum,Netto,Brutto,Storniert,KorrekturRichtung,CorrectionMetadataJson")
                            .Where(d => d.FirmaID == firmaId)
                            .Where(d => d.ID > letzteId)
                            .Order(d => d.ID, Ordering.Ascending)
                            .Range(0, 499)
                            .Get();
                        return response.Models;
                    });
            });
        }

        // Dokumente abrufen
        public async Task<ObservableCollection<Dokument>> GetDokumenteAsync()
        {
            // Loads every column of every document of the current company, with no paging and no
            // order. The list is wrapped in an ObservableCollection so that bound views see later
            // additions and removals.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Get();

                return new ObservableCollection<Dokument>(response.Models);
            });
        }


        // Dokument hinzufügen
        public async Task<Supabase.Postgrest.Responses.ModeledResponse<Dokument>> AddDokumentAsync(Dokument dokument)
        {
            // Owner, company and both timestamps are assigned inside the lambda, so they are
            // re-stamped on each invocation and the caller's object is changed in place.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Guid.Parse throws if the session user id is not a GUID. A null Session or User
                // fails here, before any insert is sent.
                dokument.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
                dokument.FirmaID = databaseSupabase.FirmenModel.Id;
                // Both stamps use local time from DateTime.Now, not UTC. This overload always
                // overwrites AngelegtAm as well.
                dokument.Aenderungsdatum = DateTime.Now;
                dokument.AngelegtAm = DateTime.Now; // Optional: Für Nachverfolgung
                
                return await databaseSupabase.Client
                    .From<Dokument>()
                    .Insert(dokument);
            });
        }

        // Dokument aktualisieren
        public async Task<bool> UpdateDokumentAsync(Dokument dokument)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                dokument.Aenderungsdatum = DateTime.Now;
                // The update matches on ID alone, without a company filter.
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Where(x => x.ID == dokument.ID)
                    .Update(dokument);

                // Only status 200 counts as success. Any other code, for example a 204 No Content
                // response, yields false even though no exception was thrown.
                return response.ResponseMessage.StatusCode == System.Net.HttpStatusCode.OK;
            });
        }

        /// <summary>
        /// Unlike UpdateDokumentAsync, this variant checks that the stored snapshots are unchanged
        /// before writing. It returns the model from the update response instead of a bool.
        /// </summary>
        public async Task<Dokument> UpdateDokument1Async(Dokument dokument)
        {
            // The guards run only for a document with a positive ID. A document with ID 0 goes
            // straight to the update. A null document also skips the guards and then throws at the
            // Aenderungsdatum assignment.
            if (dokument?.ID > 0)
            {
                // The stored version is reloaded by id, so the comparison is made against the
                // database state, not against what the caller holds. If no row is found, null is
                // passed as the stored snapshot.
                var persisted = await GetDokumentByIdAsync(dokument.ID);
                // This check runs before the Update call, so any exception it throws stops the
                // write completely.
                BribeRio.SharedModels.Calculation.CalculationSnapshotImmutabilityGuard.EnsureUnchanged(
                    persisted?.CalculationSnapshot,
                    dokument.CalculationSnapshot);
                // This performs the same immutability check for the tax-decision snapshot,
                // compared in its JSON form.
                BribeRio.SharedModels.Tax.DocumentTaxSnapshotImmutabilityGuard.EnsureUnchangedJson(
                    persisted?.SteuerentscheidungSnapshotJson,
                    dokument.SteuerentscheidungSnapshotJson);
            }

            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Aenderungsdatum is set inside the lambda, so it is re-stamped with local time on
                // each invocation.
                dokument.Aenderungsdatum = DateTime.Now;
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Where(x => x.ID == dokument.ID)
                    .Update(dokument);
                return response.Model;
            });
        }

        // Dokument löschen
        public async Task<bool> DeleteDokumentAsync(Dokument dokument)
        {
            // The delete matches on ID alone, without a company filter.
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                await databaseSupabase.Client
                    .From<Dokument>()
                    .Where(x => x.ID == dokument.ID)
                    .Delete();

                // True is returned whenever the call completes without an exception, even if no
                // row matched the ID.
                return true;
            });
        }
        public async Task<Dokument> GetDokumentByIdAsync(int id)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // This filters on the raw "id" column without a company filter. response.Model is
                // the single model taken from the response.
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Filter("id", Operator.Equals, id)
                    .Get();
                
                return response.Model;
            });
        }
        /// <summary>
        /// Finds the highest-numbered document of one type in the current company. maxNrExklusiv
        /// limits the search to numbers strictly below it. For example, with existing numbers 100,
        /// 105 and 120 and maxNrExklusiv 110, the document with Nr 105 is returned.
        /// </summary>
        public async Task<Dokument> GetLastDokumentNr(DokumentArt rechnung, int? maxNrExklusiv = null)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The type filter uses the enum's description text, so stored DokumentTyp values
                // must match GetDescription exactly.
                var query = databaseSupabase.Client
                    .From<Dokument>()
                    .Filter("firma_id", Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Filter("DokumentTyp", Operator.Equals, rechnung.GetDescription());

                if (maxNrExklusiv.HasValue)
                    query = query.Filter("Nr", Operator.LessThan, maxNrExklusiv.Value);

                // Sorting descending by Nr with Limit(1) yields the maximum number.
                var response = await query
                    .Order("Nr", Ordering.Descending)
                    .Limit(1)
                    .Get();

                // The result is null when no document of that type exists below the bound.
                return response.Models.Count > 0 ? response.Models.FirstOrDefault() : null;
            });
        }
        public async Task<bool> DokumentExistsAlready(DokumentArt rechnung, int dokumentNr)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Only existence matters here, so Limit(1) stops at the first row with this
                // company, type and number.
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Filter("firma_id", Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Filter("DokumentTyp", Operator.Equals, rechnung.GetDescription())
                    .Filter("Nr", Operator.Equals, dokumentNr)
                    .Limit(1)
                    .Get();

                return response.Models.Count > 0;
            });
        }

        /// <summary>
        /// Looks for possible duplicates: documents of the same customer and type that are not
        /// cancelled, fall on the same calendar day, and have a gross amount within 0.02.
        /// </summary>
        public async Task<List<Dokument>> FindSimilarDokumenteAsync(int kundeId, string dokumentTyp, DateTime dokumentDatum, decimal brutto, int excludeDokumentId = 0)
        {
            // A non-positive customer id or a blank type returns an empty list without sending a
            // query.
            if (kundeId <= 0 || string.IsNullOrWhiteSpace(dokumentTyp))
                return new List<Dokument>();

            // Only the date part is compared, so the time of day on either side is ignored.
            var tag = dokumentDatum.Date;
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The server returns at most the 20 newest non-cancelled documents of that
                // customer and the trimmed type, by id. Date, amount and exclusion are checked in
                // memory on those 20 only. An older match beyond them is therefore not found.
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Filter("firma_id", Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Filter("KundeId", Operator.Equals, kundeId)
                    .Filter("DokumentTyp", Operator.Equals, dokumentTyp.Trim())
                    .Where(x => x.Storniert == false)
                    .Order("id", Ordering.Descending)
                    .Limit(20)
                    .Get();

                // An excludeDokumentId of 0 or below excludes nothing. For brutto 119.00, the
                // amounts 118.98 and 119.02 match, but 119.03 does not. At most five results are
                // returned, newest id first.
                return response.Models
                    .Where(d => excludeDokumentId <= 0 || d.ID != excludeDokumentId)
                    .Where(d => d.Datum.Date == tag)
                    .Where(d => Math.Abs(d.Brutto - brutto) <= 0.02m)
                    .Take(5)
                    .ToList();
            });
        }

        public async Task<IEnumerable<Dokument>> GetDokumenteIdAndAendrungsdatumAsync()
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
        {
            // Only id and Aenderungsdatum are filled on the returned objects; all other properties
            // stay at their defaults.
            var response = await databaseSupabase.Client
                .From<Dokument>()
                .Select("id, Aenderungsdatum") // Nur diese beiden Felder abrufen
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Get();

            return response.Models;
        });
        }

        /// <summary>
        /// Builds a map from id to short info for the requested ids. This method runs without
        /// WithAutoRetryAsync or a session check.
        /// </summary>
        public async Task<IReadOnlyDictionary<int, DokumentKurzinfo>> GetDokumentKurzinfosByIdsAsync(IReadOnlyCollection<int> ids)
        {
            var map = new Dictionary<int, DokumentKurzinfo>();
            // A null collection becomes empty, and non-positive and duplicate ids are dropped. An
            // empty result returns the empty map before any query is sent.
            var distinctIds = (ids ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
            if (distinctIds.Count == 0)
                return map;

            // If FirmenModel is null, the query filters on company id 0.
            int firmaId = databaseSupabase.FirmenModel?.Id ?? 0;
            // The ids are split into chunks of 200 to bound the length of the IN filter in each
            // request. For example, 450 ids produce three requests with 200, 200 and 50 ids.
            const int chunkSize = 200;

            foreach (var chunk in distinctIds.Chunk(chunkSize))
            {
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Select("id, Nr, DokumentTyp, KundeId, Datum")
                    .Where(x => x.FirmaID == firmaId)
                    .Filter("id", Operator.In, chunk.Select(id => (object)id).ToList())
                    .Get();

                foreach (var d in response.Models)
                {
                    // Rows without a positive id are skipped.
                    if (d == null || d.ID <= 0)
                        continue;

                    // A null DokumentTyp becomes "" and a null KundeId becomes 0. A later row with
                    // the same id overwrites the earlier entry.
                    map[d.ID] = new DokumentKurzinfo
                    {
                        Id = d.ID,
                        Nr = d.Nr,
                        DokumentTyp = d.DokumentTyp ?? "",
                        KundeId = d.KundeId ?? 0,
                        Datum = d.Datum
                    };
                }
            }

            return map;
        }

        public async Task<int> GetDokumentenCountAsync()
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // CountType.Exact makes the server return an exact row count for the company
                // instead of an estimate.
                return await databaseSupabase.Client
                    .From<Dokument>()
                    .Select("id") // Wählt nur eine Spalte für Effizienz
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Count(CountType.Exact);
            });
        }

        public async Task<List<Dokument>> GetPagedDokumentenAsync(int page, int pageSize)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // A page below 1 is clamped to 1; pageSize is not checked.
                if (page < 1) page = 1;
                
                // Range bounds are inclusive. For example, page 3 with pageSize 25 gives from 50
                // and to 74, which are the 51st to 75th rows by descending Nr.
                int from = (page - 1) * pageSize;
                int to = (from + pageSize) - 1;

                // Only the columns needed for a list view are selected; all other properties stay
                // at their defaults.
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Select("id,Nr,Datum,AngelegtAm,Versandkosten,Rabatt,Netto,Ust,Brutto,Titel")
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Range(from, to)
                    .Order("Nr", Ordering.Descending)
                    .Get();

                return response.Models;
            });
        }

        public async Task<List<Dokument>> GetDokumenteByDatumRangeAsync(DateTime von, DateTime bis)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Both bounds are inclusive and compared as full DateTime values. A bis value at
                // 00:00 therefore excludes documents dated later that same day.
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Where(x => x.Datum >= von && x.Datum <= bis)
                    .Get();

                return response.Models;
            });
        }

        public async Task<List<Dokument>> GetDokumenteBezahltImZeitraumAsync(DateTime von, DateTime bis)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Collects paid documents whose payment receipt date lies within [von, bis], in
                // offset pages of 500 ordered by id descending.
                const int batchSize = 500;
                // The list is created inside the lambda, so a repeated invocation starts again
                // with an empty list.
                var alle = new List<Dokument>();
                int ab = 0;

                // The loop ends only on an empty page. For example, 1200 matching rows need four
                // requests: offsets 0, 500 and 1000 return rows, and offset 1200 returns none.
                while (true)
                {
                    var response = await databaseSupabase.Client
                        .From<Dokument>()
                        .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                        .Where(x => x.Bezahlt == true)
                        .Where(x => x.ZahlungseingangDatum >= von && x.ZahlungseingangDatum <= bis)
                        .Order(x => x.ID, Ordering.Descending)
                        .Range(ab, ab + batchSize - 1)
                        .Get();

                    int anzahl = response.Models.Count;
                    if (anzahl == 0)
                        break;

                    alle.AddRange(response.Models);
                    // The offset advances by the number of rows actually received, not by
                    // batchSize.
                    ab += anzahl;
                }

                return alle;
            });
        }

        public async Task<List<Dokument>> GetDokumenteByKundeIdAsync(int kundeId)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Returns all columns of the customer's documents within the current company, with
                // no defined order.
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Where(x => x.KundeId == kundeId)
                    .Get();

                return response.Models;
            });
        }

        public async Task<List<Dokument>> GetDokumenteByProduktAsync(int produktId, string artikelNr)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Every document of the company is loaded and then filtered in memory.
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Get();

                // Positionen-List<DokumentPositionSnapshot> — nicht serverseitig JSONB-filterbar als Skalar.
                var matches = response.Models
                    .Where(d => d.Positionen != null &&
                        d.Positionen.Any(p =>
                            (produktId > 0 && p.ProduktID == produktId) ||
                            (!string.IsNullOrWhiteSpace(artikelNr) &&
                             string.Equals(p.ArtikelNr?.Trim(), artikelNr.Trim(), StringComparison.OrdinalIgnoreCase))))
                    .OrderBy(d => d.Datum)
                    .ToList();

                return matches;
            });
        }

        public async Task<Dokument> GetRechnungByNrAsync(int v)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The first lookup uses DokumentTyp equal to the Rechnung description.
                var rechnungTyp = DokumentArt.Rechnung.GetDescription();

                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Filter("firma_id", Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Filter("Nr", Operator.Equals, v)
                    .Filter("DokumentTyp", Operator.Equals, rechnungTyp)
                    .Limit(1)
                    .Get();

                // A hit on the typed query wins, even if a Titel-based row with the same number
                // also exists.
                if (response.Models.Count > 0)
                {
                    return response.Models.FirstOrDefault();
                }

                // The second lookup ignores DokumentTyp and matches rows whose Titel is exactly
                // "Rechnung".
                var responseObsolete = await databaseSupabase.Client
                    .From<Dokument>()
                    .Filter("firma_id", Operator.Equals, databaseSupabase.FirmenModel.Id)
                    .Filter("Nr", Operator.Equals, v)
                    .Filter("Titel", Operator.Equals, "Rechnung") // Falls alte Einträge existieren
                    .Limit(1)
                    .Get();

                // The result is null when neither lookup finds a row.
                return responseObsolete.Models.FirstOrDefault();
            });
        }

        public async Task<Dokument> GetRechnungZuBestellungAsync(int ebayBestellungId, string bestellNr)
        {
            // A null or blank order number becomes "". If there is also no positive eBay order id,
            // the method returns null without querying.
            var nummer = (bestellNr ?? "").Trim();
            if (ebayBestellungId <= 0 && nummer.Length == 0)
                return null;

            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                var kandidaten = new List<Dokument>();

                // Two independent queries run: one by the linked EbayOrderID when it is positive,
                // one by OrderNumber when it is given. Both result sets go into one candidate
                // list, so a document matching both keys appears twice.
                if (ebayBestellungId > 0)
                {
                    var nachVerknuepfung = await databaseSupabase.Client
                        .From<Dokument>()
                        .Filter("firma_id", Operator.Equals, databaseSupabase.FirmenModel.Id)
                        .Filter("EbayOrderID", Operator.Equals, ebayBestellungId)
                        .Get();
                    kandidaten.AddRange(nachVerknuepfung.Models);
                }

                if (nummer.Length > 0)
                {
                    var nachNummer = await databaseSupabase.Client
                        .From<Dokument>()
                        .Filter("firma_id", Operator.Equals, databaseSupabase.FirmenModel.Id)
                        .Filter("OrderNumber", Operator.Equals, nummer)
                        .Get();
                    kandidaten.AddRange(nachNummer.Models);
                }

                // Picking a result from the candidates, including duplicates and an empty list, is
                // left to RechnungZurBestellung.Waehle, which receives both keys.
                return RechnungZurBestellung.Waehle(kandidaten, ebayBestellungId, nummer);
            });
        }
        /// <summary>
        /// This explicit interface implementation is reachable only through an IDokumenteRepository
        /// reference. Unlike the public overload, it returns the saved Dokument. It composes an
        /// insert step and a lookup step through BelegInsertWiederholung.MitVorabSuche.
        /// </summary>
        async Task<Dokument> IDokumenteRepository.AddDokumentAsync(Dokument dokument)
        {
            // The timestamps are set once before the wrapper, so every attempt carries the same
            // creation time.
            dokument.Aenderungsdatum = DateTime.Now;
            dokument.AngelegtAm = DateTime.Now;

            Func<Task<Dokument>> insert = BelegInsertWiederholung.MitVorabSuche(
                async () =>
                {
                    // Owner and company are assigned only inside the insert step. The lookup step
                    // filters on dokument.FirmaID as that field stands whenever the lookup runs.
                    dokument.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
                    dokument.FirmaID = databaseSupabase.FirmenModel.Id;
                    var response = await databaseSupabase.Client
                        .From<Dokument>()
                        .Insert(dokument);
                    return response.Model;
                },
                async () =>
                {
                    // The lookup fetches rows with the same company, type and number.
                    // FindeEigenenBeleg then decides which of them, if any, is this document.
                    var response = await databaseSupabase.Client
                        .From<Dokument>()
                        .Filter("firma_id", Operator.Equals, dokument.FirmaID)
                        .Filter("DokumentTyp", Operator.Equals, dokument.DokumentTyp)
                        .Filter("Nr", Operator.Equals, dokument.Nr)
                        .Get();

                    return BelegInsertWiederholung.FindeEigenenBeleg(dokument, response.Models);
                });

            // WithAutoRetryAsync runs the composed function, not the bare insert.
            return await databaseSupabase.WithAutoRetryAsync(insert);
        }

        public async Task<Dokument> FindByNrAsync(int firma_id, int nr)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // This matches Nr within the given company regardless of type. With no order, if
                // several types share the number, the first row the server returns is taken.
                var response = await databaseSupabase.Client
                                .From<Dokument>()
                                .Where(x => x.FirmaID == firma_id && x.Nr == nr)
                                .Limit(1)
                                .Get();

                return response.Models.FirstOrDefault();
            });
        }

        /// <summary>System-ID (Postgres <c>id</c>) — PK in der Tabelle, für Wiedereinlesen nach Speichern.</summary>
        public async Task<Dokument> FindByIdAsync(int firma_id, int id)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The company id comes from the caller, not from FirmenModel. The result is null
                // when no row matches.
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Where(x => x.FirmaID == firma_id && x.ID == id)
                    .Limit(1)
                    .Get();
                return response.Models.FirstOrDefault();
            });
        }

        public async Task<Dokument> FindByExterneRechnungsNrAsync(int firma_id, string externeRechnungsNr)
        {
            // The external number is trimmed before use; a null or blank value returns null
            // without querying.
            externeRechnungsNr = (externeRechnungsNr ?? "").Trim();
            if (externeRechnungsNr.Length == 0)
                return null;

            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The trimmed value is compared exactly against the stored ExterneRechnungsNr.
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Where(x => x.FirmaID == firma_id && x.ExterneRechnungsNr == externeRechnungsNr)
                    .Limit(1)
                    .Get();

                return response.Models.FirstOrDefault();
            });
        }

        /// <summary>Setzt das E-Mail-Versandflag am Dokument.
        /// Eindeutig pro (firma_id, dokument_id) gefiltert.</summary>
        public async Task UpdateEmailAbgeschicktAsync(int iD, bool status)
        {
            await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Only EmailAbgeschickt is written via Set(...).Update(); no other column of the
                // row is sent.
                await databaseSupabase.Client
                    .From<Dokument>()
                    .Where(x => x.ID == iD && x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Set(x => x.EmailAbgeschickt, status)
                    .Update();
            });
        }

        /// <summary>Delegiert an die generische Produktpreis-Historie und liefert
        /// die neuesten Verkäufe zuerst.</summary>
        public async Task<List<BribeRio.SharedModels.Statistik.ProductPriceHistoryPointDto>> GetLetzteVerkaeufeFuerProduktAsync(int produktId, string artikelNr, DateTime von, DateTime bis, int max)
        {
            // Without a current company (a null FirmenModel or an id of 0 or below), an empty list
            // is returned without calling the statistics evaluation.
            int firmaId = databaseSupabase.FirmenModel?.Id ?? 0;
            if (firmaId <= 0) return new List<BribeRio.SharedModels.Statistik.ProductPriceHistoryPointDto>();

            // default is passed for the fifth argument, and the article number is passed last.
            var punkte = await databaseSupabase.StatistikAuswertung.GetProductPriceHistoryAsync(
                firmaId, produktId, von, bis, default, artikelNr);

            // Ties on Datum are broken by the higher DokumentId. A max of 0 or below falls back to
            // 20.
            return punkte
                .OrderByDescending(p => p.Datum)
                .ThenByDescending(p => p.DokumentId)
                .Take(max <= 0 ? 20 : max)
                .ToList();
        }

        public async Task<List<DokumentPositionSnapshot>> GetDokumentPositionenByDokumentIdAsync(int id)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Only Positionen is fetched, for the given id within the current company.
                var response = await databaseSupabase.Client
                    .From<Dokument>()
                    .Select("Positionen")
                    .Where(x => x.ID == id && x.FirmaID == databaseSupabase.FirmenModel.Id)
                    .Limit(1)
                    .Get();

                // A missing document or null Positionen gives an empty list, never null.
                return response.Models.Count > 0
                    ? (response.Models.FirstOrDefault()?.Positionen ?? new List<DokumentPositionSnapshot>())
                    : new List<DokumentPositionSnapshot>();
            });
        }

        public async Task<ZahlungseingangModel> AddDokumentZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            var gespeichert = await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Company and user are assigned inside the lambda on the caller's object.
                // Guid.Parse throws if the session user id is not a GUID.
                zahlung.FirmaId = databaseSupabase.FirmenModel.Id;
                zahlung.UserId = Guid.Parse(databaseSupabase.Session.User.Id);

                var response = await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Insert(zahlung);

                return response.Model;
            });

            // The ledger mirror runs once, after WithAutoRetryAsync has returned. It runs only
            // when a writer exists and the insert returned a model.
            var schreiber = databaseSupabase.ZahlungsledgerSchreiber;
            if (schreiber != null && gespeichert != null)
                await schreiber.SpiegleAnlageAsync(gespeichert);

            return gespeichert;
        }

        public async Task<ZahlungseingangModel> UpdateDokumentZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            var gespeichert = await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The update matches on the payment Id alone, without a company filter.
                var response = await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Where(x => x.Id == zahlung.Id)
                    .Update(zahlung);

                return response.Model;
            });

            var schreiber = databaseSupabase.ZahlungsledgerSchreiber;
            // If the update returned no model, the caller's object is mirrored instead, while the
            // method itself still returns null.
            if (schreiber != null)
                await schreiber.SpiegleAenderungAsync(gespeichert ?? zahlung);
            return gespeichert;
        }

        public async Task DeleteDokumentZahlungseingangAsync(int id)
        {
            await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // The delete matches on the payment Id alone.
                await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Where(x => x.Id == id)
                    .Delete();
            });

            // The ledger learns only the id, and only after the delete completed. If the delete
            // throws, nothing is mirrored.
            var schreiber = databaseSupabase.ZahlungsledgerSchreiber;
            if (schreiber != null)
                await schreiber.SpiegleLoeschungAsync(id);
        }

        public async Task<ObservableCollection<ZahlungseingangModel>> GetDokumentZahlungseingaengeByDokumentIdAsync(int dokumentId)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                // Payments of one document, oldest first, with no company filter.
                var response = await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Where(x => x.DokumentId == dokumentId)
                    .Order(x => x.Zahlungsdatum, Ordering.Ascending)
                    .Get();
                return new ObservableCollection<ZahlungseingangModel>(response.Models);
            });
        }

        public async Task<List<ZahlungseingangModel>> GetZahlungseingaengeByKundeIdAsync(int kundeId)
        {
            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                var firmaId = databaseSupabase.FirmenModel.Id;
                // Zwei round-trips (keine IN-Subquery im Postgrest-Wrapper verfügbar):
                var docResponse = await databaseSupabase.Client
                    .From<Dokument>()
                    .Where(x => x.FirmaID == firmaId)
                    .Where(x => x.KundeId == kundeId)
                    .Get();
                var docIds = docResponse.Models.Select(d => d.ID).ToHashSet();
                // A customer without documents gets an empty list, and the payment query is
                // skipped.
                if (docIds.Count == 0)
                    return new List<ZahlungseingangModel>();

                // All payments of the company are loaded, and only those linked to one of the
                // collected document ids are kept, newest first.
                var zahlResponse = await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Get();
                return zahlResponse.Models
                    .Where(z => z.DokumentId.HasValue && docIds.Contains(z.DokumentId.Value))
                    .OrderByDescending(z => z.Zahlungsdatum)
                    .ToList();
            });
        }

        public async Task<ZahlungseingangModel> GetZahlungseingangByExternalReferenceKeyAsync(string externalReferenceKey)
        {
            // A null or blank key returns null without querying.
            if (string.IsNullOrWhiteSpace(externalReferenceKey))
                return null;

            return await databaseSupabase.WithAutoRetryAsync(async () =>
            {
                var firmaId = databaseSupabase.FirmenModel.Id;
                // The key is matched exactly within the current company. Limit(1) takes the first
                // match.
                var response = await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.ExternalReferenceKey == externalReferenceKey)
                    .Limit(1)
                    .Get();
                return response.Models?.FirstOrDefault();
            });
        }

        /// <summary>
        /// Sums Betrag per document id in batches of 100. Ids without any payment are absent from
        /// the result rather than mapped to 0.
        /// </summary>
        public async Task<Dictionary<int, decimal>> GetZahlungseingaengeSummenAsync(List<int> dokumentIds)
        {
            var result = new Dictionary<int, decimal>();

            if (dokumentIds == null || dokumentIds.Count == 0)
                return result;

            // The session is validated once up front, and the batch queries are not wrapped in
            // WithAutoRetryAsync.
            await databaseSupabase.EnsureSessionValidAsync();

            // For example, 250 ids produce three requests with 100, 100 and 50 ids.
            for (int i = 0; i < dokumentIds.Count; i += 100)
            {
                var batch = dokumentIds.Skip(i).Take(100).ToList();

                var response = await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Filter("dokument_id", Operator.In, batch)
                    .Get();

                var grouped = response.Models
                    .GroupBy(z => z.DokumentId);

                foreach (var group in grouped)
                {
                    // Groups with a null DokumentId are left out of the result.
                    if (group.Key.HasValue)
                    {
                        var total = group.Sum(z => z.Betrag);
                        result[group.Key.Value] = total;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Splits each document's payments into real payments and correction effect, in batches of
        /// 100 ids.
        /// </summary>
        public async Task<Dictionary<int, ZahlungseingangAufteilung>> GetZahlungseingaengeAufteilungAsync(List<int> dokumentIds)
        {
            var result = new Dictionary<int, ZahlungseingangAufteilung>();

            if (dokumentIds == null || dokumentIds.Count == 0)
                return result;

            await databaseSupabase.EnsureSessionValidAsync();

            for (int i = 0; i < dokumentIds.Count; i += 100)
            {
                var batch = dokumentIds.Skip(i).Take(100).ToList();

                var response = await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Filter("dokument_id", Operator.In, batch)
                    .Get();

                var gruppiert = response.Models.GroupBy(z => z.DokumentId);

                // Rechnungskorrekturen zählen negiert als Effekt,
                // alle übrigen Eingänge als echte Zahlung.
                foreach (var group in gruppiert)
                {
                    if (!group.Key.HasValue)
                        continue;

                    decimal echterBeitrag = 0m;
                    decimal effektBeitrag = 0m;
                    foreach (var z in group)
                    {
                        // Zahlungsart is compared ignoring case. For example, a payment of 100
                        // plus a "Rechnungskorrektur" row of -30 gives echterBeitrag 100 and
                        // effektBeitrag 30.
                        if (string.Equals(z.Zahlungsart, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase))
                            effektBeitrag += -z.Betrag;
                        else
                            echterBeitrag += z.Betrag;
                    }

                    // Documents without payments get no entry in the result.
                    result[group.Key.Value] = new ZahlungseingangAufteilung(echterBeitrag, effektBeitrag);
                }
            }

            return result;
        }

        public async Task<Dictionary<int, List<ZahlungseingangModel>>> GetZahlungseingaengeZuDokumentenAsync(List<int> dokumentIds)
        {
            var gruppiert = new Dictionary<int, List<ZahlungseingangModel>>();

            if (dokumentIds == null || dokumentIds.Count == 0)
                return gruppiert;

            // Non-positive and duplicate ids are dropped, so each id is queried only once. If
            // nothing remains, no query is sent.
            var ids = dokumentIds.Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0)
                return gruppiert;

            // The session is validated once, and the chunk queries are not wrapped in
            // WithAutoRetryAsync.
            await databaseSupabase.EnsureSessionValidAsync();

            const int chunkSize = 100;
            for (int i = 0; i < ids.Count; i += chunkSize)
            {
                var batch = ids.Skip(i).Take(chunkSize).ToList();
                var response = await databaseSupabase.Client
                    .From<ZahlungseingangModel>()
                    .Filter("dokument_id", Operator.In, batch)
                    .Get();

                foreach (var z in response.Models)
                {
                    // Null rows and payments without a DokumentId are skipped.
                    var dokumentId = z?.DokumentId;
                    if (!dokumentId.HasValue)
                        continue;

                    // A list is created on a document's first payment, so documents without
                    // payments have no key.
                    if (!gruppiert.TryGetValue(dokumentId.Value, out var liste))
                        gruppiert[dokumentId.Value] = liste = new List<ZahlungseingangModel>();

                    liste.Add(z);
                }
            }

            // Each list is sorted by Zahlungsdatum ascending after all batches are in. List.Sort
            // is not stable, so payments with equal dates may change their relative order.
            foreach (var liste in gruppiert.Values)
                liste.Sort((a, b) => a.Zahlungsdatum.CompareTo(b.Zahlungsdatum));

            return gruppiert;
        }

        public Task UpdateTrackingNummerAsync(int dokumentId, string trackingNummer)
        {
            throw new NotImplementedException("Tracking write-back via Supabase noch nicht implementiert.");
        }

        public Task UpdateAuftragStatusAsync(int dokumentId, int neuerStatus)
        {
            throw new NotImplementedException("Status write-back via Supabase noch nicht implementiert.");
        }
    }
}
