/*
 * Stores and loads incoming receipts (Belege) with their entry lines, plus expense categories, EÜR
 * accounts, approval history and incoming payments, through the Supabase PostgREST client. Most
 * methods first await EnsureSessionValidAsync on the shared DatabaseSupabase context and filter or
 * stamp rows with that context's current firm id. Entry-line methods select or change lines by
 * receipt id or line id alone. Large reads either page through 500-row ranges until an empty page
 * comes back, or split id lists into `in` filters of 100 or 200 ids. The payment overview and KPI
 * methods fetch payments first, batch-load the receipts, documents and users they point to, and
 * join and total them in memory. Payment inserts, updates and deletes are passed on to the
 * context's optional ledger writer when one is set.
 */
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Newtonsoft.Json;
using BribeRio.Database.SqlRepository;
using BribeRio.Database.Storage;
using BribeRio.Database.Utility;
using BribeRio.Sevices;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


#nullable disable
namespace BribeRio.Database
{
    public class RechnungeingangsBuchRepository : IRechnungeingangsBuchRepository
    {
        /// <summary>
        /// Shared backend context supplied by the caller. Every method reads the PostgREST client
        /// and the current firm (FirmenModel.Id) from it at call time, so a firm switch on the
        /// context affects the next call without recreating the repository.
        /// </summary>
        private readonly DatabaseSupabase databaseSupabase;

        /// <summary>
        /// Keeps only the context; the repository holds no other state between calls.
        /// </summary>
        public RechnungeingangsBuchRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>
        /// Overwrites FirmaId with the current firm before inserting, so any firm id the caller put
        /// on the model is replaced. The returned Model is the row as the client hands it back
        /// after the insert.
        /// </summary>
        public async System.Threading.Tasks.Task<BelegModel> AddBelegAsync(BelegModel selectedRechnung)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Firma sicherstellen
            selectedRechnung.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<BelegModel>()
                .Insert(selectedRechnung);

            return response.Model;
        }
        /// <summary>
        /// Same pattern as AddBelegAsync: the category is stamped with the current firm's id, then
        /// inserted, and the inserted row is returned.
        /// </summary>
        public async System.Threading.Tasks.Task<AusgabenKategorie> AddKategorieAsync(AusgabenKategorie item)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            item.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<AusgabenKategorie>()
                .Insert(item);

            return response.Model;
        }

        /// <summary>
        /// Returns only the current firm's categories, in whatever order the server sends them. An
        /// empty result gives an empty collection.
        /// </summary>
        public async System.Threading.Tasks.Task<ObservableCollection<AusgabenKategorie>> GetKategorienAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<AusgabenKategorie>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Get();

            return new ObservableCollection<AusgabenKategorie>(response.Models);
        }

        /// <summary>
        /// The filter combines the id and the current firm. An id that belongs to another firm, or
        /// that does not exist, matches no row, and the call still completes without an error.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteBeleg(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client
                .From<BelegModel>()
                .Where(x => x.Id == id && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Delete();
        }

        /// <summary>
        /// Loads all of the current firm's receipts page by page, newest id first, and returns them
        /// as one collection.
        /// </summary>
        public async System.Threading.Tasks.Task<ObservableCollection<BelegModel>> GetEingangRechnungsAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Page size. Range below is inclusive on both ends, so each request asks for exactly
            // this many rows.
            const int seite = 500;
            var alle = new System.Collections.Generic.List<BelegModel>();
            int von = 0;

            while (true)
            {
                // With von = 0 the first range is 0..499, and the next is 500..999. Ordering by Id
                // descending keeps the paging stable while no rows are inserted between requests.
                var response = await PostgrestLesen.Tabelle<BelegModel>(databaseSupabase.Client.Postgrest)
                    .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                    .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Descending)
                    .Range(von, von + seite - 1)
                    .Get();

                var geholt = response.Models.Count;
                // The loop ends only when a page comes back empty. For 1,203 rows the pages return
                // 500, 500 and 203 rows, a fourth request at offset 1,203 returns 0, and the loop
                // exits.
                if (geholt == 0)
                    break;

                alle.AddRange(response.Models);
                // Advances by the count actually received rather than by seite, so a short page
                // does not skip rows on the next request.
                von += geholt;
            }

            return new ObservableCollection<BelegModel>(alle);
        }

        /// <summary>Teilmenge <see cref="BelegZahlungsfrist"/> für Zahlung-Vorschlag; ohne Text-/Rechnungsnummer (globaler Duplikat-Scan).</summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<BelegZahlungsfrist>> GetBelegZahlungsfristenAsync(
            System.Threading.CancellationToken ct = default)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            const int seite = 500;
            var alle = new List<BelegZahlungsfrist>();
            int von = 0;

            while (true)
            {
                // Cancellation is checked once before each page request. A token cancelled during
                // a request takes effect at the start of the next loop pass.
                ct.ThrowIfCancellationRequested();
                // Only the listed columns are selected, and rows whose EinkaufBestellungId is null
                // are excluded on the server. As a result, every BelegZahlungsfrist built below
                // refers to a purchase order.
                var response = await databaseSupabase.Client
                    .From<BelegModel>()
                    .Select("id, \"EinkaufBestellungId\", \"FaelligAm\", rechnungsdatum, \"SkontoProzent\", \"SkontoTage\", \"OffenerBetrag\", bezahlt, \"IstStorniert\"")
                    .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                    .Not("EinkaufBestellungId", Supabase.Postgrest.Constants.Operator.Is, "null")
                    .Order(x => x.Id, Supabase.Postgrest.Constants.Ordering.Descending)
                    .Range(von, von + seite - 1)
                    .Get();

                var geholt = response.Models.Count;
                if (geholt == 0)
                    break;

                // Copies eight payment-term fields into the lighter type; no other column of the
                // model is carried over.
                alle.AddRange(response.Models.Select(m => new BelegZahlungsfrist
                {
                    EinkaufBestellungId = m.EinkaufBestellungId,
                    FaelligAm = m.FaelligAm,
                    Rechnungsdatum = m.Rechnungsdatum,
                    SkontoProzent = m.SkontoProzent,
                    SkontoTage = m.SkontoTage,
                    OffenerBetrag = m.OffenerBetrag,
                    Bezahlt = m.Bezahlt,
                    IstStorniert = m.IstStorniert,
                }));
                von += geholt;
            }

            return alle;
        }

        /// <summary>Lädt die Belege der aktuellen Firma zu einer Einkaufsbestellung.</summary>
        public async System.Threading.Tasks.Task<List<BelegModel>> GetBelegeByEinkaufBestellungAsync(int einkaufBestellungId)
        {
            // The two Where calls are combined with AND, so only the current firm's receipts for
            // that purchase order are returned. The list is empty when none match.
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<BelegModel>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Where(x => x.EinkaufBestellungId == einkaufBestellungId)
                .Get();
            return response.Models;
        }



        /// <summary>
        /// Stamps the account with the current firm's id, then inserts it and returns the stored
        /// row.
        /// </summary>
        public async System.Threading.Tasks.Task<EurKonto> AddEurKontoAsync(EurKonto konto)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            konto.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<EurKonto>()
                .Insert(konto);

            return response.Model;
        }


        /// <summary>
        /// FirmaId is reset to the current firm before the PATCH, and the filter also requires the
        /// current firm. An update therefore cannot move a category to another firm or touch
        /// another firm's category.
        /// </summary>
        public async System.Threading.Tasks.Task<AusgabenKategorie> UpdateKategorieAsync(AusgabenKategorie ausgabenKategorie)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            ausgabenKategorie.FirmaId = databaseSupabase.FirmenModel.Id;

            // Wir nutzen den korrekten PK „ID“ aus SharedModels.
            var response = await databaseSupabase.Client
                .From<AusgabenKategorie>()
                .Where(x => x.ID == ausgabenKategorie.ID)   // <- korrekter PK
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Update(ausgabenKategorie);

            return response.Model;
        }
        /// <summary>
        /// Deletes by the category primary key ID together with the current firm; a non-matching id
        /// deletes nothing.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteKategorie(int iD)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<AusgabenKategorie>()
                .Where(x => x.ID == iD)
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Delete();
        }
        /// <summary>
        /// Both filters must match, so only an account of the current firm with this id is removed.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteEurKontoAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<EurKonto>()
                .Where(x => x.Id == id)
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Delete();
        }
        /// <summary>
        /// Stamps the firm, then updates the row matched by Id and current firm, and returns the
        /// updated row.
        /// </summary>
        public async System.Threading.Tasks.Task<EurKonto> UpdateEurKontoAsync(EurKonto eurKonto)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            eurKonto.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<EurKonto>()
                .Where(x => x.Id == eurKonto.Id)
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Update(eurKonto);

            return response.Model;
        }
        /// <summary>
        /// Same guard as the other updates: the model is stamped with the current firm, and the row
        /// is selected by Id and firm, so a receipt of another firm is never overwritten.
        /// </summary>
        public async System.Threading.Tasks.Task<BelegModel> UpdateBelegAsync(BelegModel updatedModel)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            updatedModel.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<BelegModel>()
                .Where(x => x.Id == updatedModel.Id)
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Update(updatedModel);

            return response.Model;
        }

        /// <summary>
        /// Setzt eine Menge von Feldern auf n Belegen mit einem PATCH pro 200er-Block statt
        /// pro Beleg. Nur bekannte Properties (Whitelist) — Kategorie/KategorieId/Sachkonto/
        /// Gegenkonto usw.; ein unbekanntes Feld wirft.
        /// </summary>
        public async Task<int> UpdateBelegFelderAsync(IReadOnlyCollection<int> ids, IReadOnlyDictionary<string, object> felder)
        {
            // Returns 0 without a session check or any request when there are no ids or no fields
            // to set.
            if (ids == null || ids.Count == 0 || felder == null || felder.Count == 0) return 0;
            await databaseSupabase.EnsureSessionValidAsync();
            // Read once so that every block below is filtered on the same firm, even if the
            // context changes firm while the loop awaits.
            var firmaId = databaseSupabase.FirmenModel.Id;
            var gesamt = 0;
            // Duplicates are removed first, then the ids are sent in blocks of 200. For example,
            // 450 ids with 10 duplicates leave 440 distinct ids, which go out as blocks of 200,
            // 200 and 40, so three PATCH requests are made.
            foreach (var block in ids.Distinct().Chunk(200)) // IN-Listengrenze & URL-Länge
            {
                var abfrage = databaseSupabase.Client
                    .From<BelegModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("id", Supabase.Postgrest.Constants.Operator.In, block.Select(i => (object)i).ToList());
                // Each dictionary entry adds one Set to the same query. An unknown key throws
                // before anything is sent for this block, but blocks already sent stay updated.
                foreach (var paar in felder)
                    abfrage = SetzeBelegFeld(abfrage, paar.Key, paar.Value);
                // One PATCH per block applies all requested fields to every matching row of the
                // current firm.
                await abfrage.Update();
                // Counts the ids sent in the block, not the rows the server actually changed. Ids
                // that do not exist or belong to another firm are still counted.
                gesamt += block.Length;
            }
            return gesamt;
        }

        /// <summary>Whitelist-Schalter, je ein Feld. Unbekanntes Feld wirft
        /// <see cref="InvalidOperationException"/>.</summary>
        private static global::Supabase.Postgrest.Interfaces.IPostgrestTable<BelegModel> SetzeBelegFeld(
            global::Supabase.Postgrest.Interfaces.IPostgrestTable<BelegModel> abfrage, string property, object wert)
            => property switch
            {
                "Kategorie" => abfrage.Set(x => x.Kategorie, (string)wert),
                "KategorieId" => abfrage.Set(x => x.KategorieId, (int?)wert),
                "Sachkonto" => abfrage.Set(x => x.Sachkonto, (string)wert),
                "Gegenkonto" => abfrage.Set(x => x.Gegenkonto, (string)wert),
                "Kostenstelle1" => abfrage.Set(x => x.Kostenstelle1, (string)wert),
                "SteuersatzProzent" => abfrage.Set(x => x.SteuersatzProzent, (decimal?)wert),
                "ZahlungsArt" => abfrage.Set(x => x.ZahlungsArt, (string)wert),
                "Geldkonto" => abfrage.Set(x => x.Geldkonto, (string)wert),
                "ZahlungsempfaengerName" => abfrage.Set(x => x.ZahlungsempfaengerName, (string)wert),
                "IstZuPruefen" => abfrage.Set(x => x.IstZuPruefen, (bool)wert),
                "Archiviert" => abfrage.Set(x => x.Archiviert, (bool)wert),
                "Belegtyp" => abfrage.Set(x => x.Belegtyp, (Belegtyp?)wert),
                _ => throw new InvalidOperationException("Unbekanntes Feld: " + property),
            };

        /// <summary>
        /// Inserts the line as given. Unlike the receipt methods, no firm id is stamped here.
        /// </summary>
        public async Task<BelegEntryLine> AddBelegEntryLineAsync(BelegEntryLine item)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<BelegEntryLine>()
                .Insert(item);

            return response.Model;
        }
        /// <summary>
        /// Selects lines only by their EingangbuchId (the receipt id). The result is in server
        /// order; GetEntryLinesByBelegIdAsync returns them sorted by position instead.
        /// </summary>
        public async Task<ObservableCollection<BelegEntryLine>> GetLinesRechnungsIDByIdAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();


            var response = await databaseSupabase.Client
                .From<BelegEntryLine>()
                .Where(x => x.EingangbuchId == id)
                .Get();

            return new ObservableCollection<BelegEntryLine>(response.Models);
        }
        /// <summary>
        /// Removes every line that belongs to the given receipt id in one request.
        /// </summary>
        public async Task DeleteEntryBelegByEingangsbuchId(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<BelegEntryLine>()
                .Where(x => x.EingangbuchId == id)
                .Delete();
        }

        /// <summary>
        /// Reads the single highest belegnr of the current firm by sorting descending and limiting
        /// to one row.
        /// </summary>
        public async Task<int> GetLastBelegNr()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<BelegModel>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("belegnr", Supabase.Postgrest.Constants.Ordering.Descending) // <-- Spalte „belegnr“ muss existieren
                .Limit(1)
                .Get();

            // With no receipts for the firm, 0 is returned. For example, a highest belegnr of 1042
            // returns 1042.
            if (response?.Models == null || response.Models.Count == 0)
                return 0;

            var first = response.Models[0];
            return Convert.ToInt32(first.BelegNr);
        }


        /// <summary>
        /// Updates the line matched by Id alone and returns the updated row.
        /// </summary>
        public async Task<BelegEntryLine> UpdateBelegEntryLineAsync(BelegEntryLine selected)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<BelegEntryLine>()
                .Where(x => x.Id == selected.Id)
                .Update(selected);

            return response.Model;

        }

        /// <summary>Löscht eine einzelne Beleg-Zeile.</summary>
        public async Task DeleteBelegEntryLineAsync(int id)
        {
            // Deletes one line by its own Id, independent of the receipt it belongs to.
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<BelegEntryLine>()
                .Where(x => x.Id == id)
                .Delete();
        }

        /// <summary>
        /// Decides between update and insert in a fixed order: a numeric hint id, then the model's
        /// own Id, then an existing receipt with the same BelegNr in this firm, and otherwise a new
        /// insert.
        /// </summary>
        public async Task<BelegModel> UpsertBelegAsync(BelegModel model, string aiJson = null, string supabaseIdHint = null)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            model.FirmaId = databaseSupabase.FirmenModel.Id;

            // 1) Explizite Hinweis-ID hat Vorrang
            if (!string.IsNullOrWhiteSpace(supabaseIdHint) && int.TryParse(supabaseIdHint, out var hintId) && hintId > 0)
            {
                // The hint wins over model.Id. For example, a hint of "17" updates row 17 of the
                // current firm even if model.Id was 5. A hint of "abc", "0" or "-3" fails the
                // checks and falls through to the next step.
                model.Id = hintId;
                var resHint = await databaseSupabase.Client
                                .From<BelegModel>()
                                .Where(x => x.Id == hintId && x.FirmaId == model.FirmaId)
                                .Update(model);
                return resHint.Model;
            }

            // 2) Bereits bekannte lokale Id vorhanden → Update
            if (model.Id > 0)
            {
                // An existing positive Id means the row is assumed to exist already. When no row
                // matches the Id and firm, the update changes nothing and no insert follows.
                var resById = await databaseSupabase.Client
                    .From<BelegModel>()
                    .Where(x => x.Id == model.Id && x.FirmaId == model.FirmaId)
                    .Update(model);
                return resById.Model;
            }

            // 3) Fallback: schon existierender Datensatz anhand belegnr?
            var existing = await FindByFirmaAndBelegNrAsync(model.FirmaId, model.BelegNr);
            // This branch is reached only when neither a hint nor a positive Id was given. A
            // BelegNr of zero or less never finds a match, so such models always go to the insert
            // below.
            if (existing != null)
            {
                model.Id = existing.Id;   // Id setzen → Update statt Insert
                var resUp = await databaseSupabase.Client
                    .From<BelegModel>()
                    .Where(x => x.Id == model.Id && x.FirmaId == model.FirmaId)
                    .Update(model);
                return resUp.Model;
            }

            // 4) Sonst Insert
            var resIns = await databaseSupabase.Client
                .From<BelegModel>()
                .Insert(model);
            return resIns.Model;
        }


        // Supabase: prüft, ob für Firma schon ein Beleg mit dieser BelegNr existiert
        private async Task<BelegModel> FindByFirmaAndBelegNrAsync(long firma_id, int belegNr)
        {
            // Non-positive numbers are treated as "no number yet" and never searched for.
            if (belegNr <= 0)
                return null;

            // Filters on the firm id passed in rather than the context's firm, and takes at most
            // one match.
            var r = await databaseSupabase.Client
                .From<BelegModel>()
                .Where(x => x.FirmaId == firma_id && x.BelegNr == belegNr)
                .Limit(1)
                .Get();

            return r?.Models != null && r.Models.Count > 0 ? r.Models[0] : null;
        }



        /// <summary>
        /// Returns the first receipt of the current firm that is linked to this document id, or
        /// null when there is none.
        /// </summary>
        public async Task<BelegModel> GetBelegByDokumentIdAsync(int value)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<BelegModel>()
                .Where(x => x.DokumentId == value && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Limit(1)
                .Get();

            return response?.Models != null && response.Models.Count > 0
                ? response.Models[0]
                : null;
        }

        /// <summary>
        /// Reads one receipt by id, restricted to the current firm. An id of another firm gives
        /// null, not an error.
        /// </summary>
        public async Task<BelegModel> GetBelegIDByIdAsync(int value)
        {


            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<BelegModel>()
                .Where(x => x.Id == value && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Limit(1)
                .Get();

            return response?.Models != null && response.Models.Count > 0
                ? response.Models[0]
                : null;
        }


        public async Task<BelegModel?> GetByFileNameAsync(string fileName,
               int? firma_id = null,
               Guid? userId = null,
               CancellationToken ct = default)
        {


            // Null, empty or whitespace-only names end the lookup without a request.
            if (string.IsNullOrWhiteSpace(fileName)) return null;

            // Nur der Dateiname ohne Ordner
            fileName = Path.GetFileName(fileName).Trim();

            try
            {
                // ILike with no wildcards added matches the whole name case-insensitively:
                // "R-1.PDF" finds "r-1.pdf". A % or _ inside the file name still acts as a pattern
                // character in the database.
                var query = databaseSupabase.Client.From<BelegModel>()
                    .Select("*")
                    .Filter("file_name", Supabase.Postgrest.Constants.Operator.ILike, fileName)
                    .Limit(1);

                // Firma bevorzugt aus Override (falls übergeben), sonst Fallback aus dem Benutzer
                var firmaId = (firma_id.HasValue && firma_id.Value > 0)
                               ? firma_id.Value
                               : databaseSupabase.FirmenModel.Id;

                // A firm id override is used only when it is greater than zero. Null or 0 falls
                // back to the current firm.
                query = query.Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firmaId);

                // Optional: wenn Backend UserId-Filter verwendet
                if (userId.HasValue && userId.Value != Guid.Empty)
                    query = query.Filter("UserId", Supabase.Postgrest.Constants.Operator.Equals, userId.Value);

                // The user filter above is added only for a non-empty Guid, so Guid.Empty means
                // the lookup is not narrowed by user.
                var model = await query.Get(ct);

                return model?.Models?.FirstOrDefault();
            }
            catch (global::Supabase.Postgrest.Exceptions.PostgrestException)
            {
                // 204 NoContent / keine Rows → kein Fehler, nur null liefern
                return null;
            }
        }


        /// <summary>
        /// Unlike the single-argument AddBelegAsync, this overload neither stamps FirmaId nor
        /// awaits the session check. It asks the server to return the inserted row and takes the
        /// first returned model, or null when none comes back.
        /// </summary>
        public async System.Threading.Tasks.Task<BelegModel> AddBelegAsync(BelegModel model, System.Threading.CancellationToken ct = default)
        {
            var resp = await databaseSupabase.Client
                                .From<BelegModel>()
                                .Insert(model, new global::Supabase.Postgrest.QueryOptions { Returning = global::Supabase.Postgrest.QueryOptions.ReturnType.Representation }, ct);

            var saved = resp.Models?.FirstOrDefault();
            return saved;
        }


        /// <summary>
        /// This overload filters by company but does not check the session.
        /// </summary>
        public async System.Threading.Tasks.Task<BelegModel?> GetBelegByIdAsync(int id, System.Threading.CancellationToken ct = default)
        {
            // Matches on the raw columns id and firma_id, so it returns null both for a missing id
            // and for an id that belongs to another firm.
            var resp = await databaseSupabase.Client.From<BelegModel>()
                                              .Select("*")
                                              .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, id)
                                              .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                                              .Limit(1)
                                              .Get(ct);
            return resp.Models?.FirstOrDefault();
        }

        public async System.Threading.Tasks.Task<List<BribeRio.SharedModels.BelegEntryLine>> GetEntryLinesByBelegIdAsync(int eingangbuchId, System.Threading.CancellationToken ct = default)
        {
            // Lines are sorted by position on the server, and a null model list becomes an empty
            // list.
            var resp = await databaseSupabase.Client.From<BribeRio.SharedModels.BelegEntryLine>()
                                                .Select("*")
                                                .Filter("eingangbuch_id", Supabase.Postgrest.Constants.Operator.Equals, eingangbuchId)
                                                .Order("position", Supabase.Postgrest.Constants.Ordering.Ascending)
                                                .Get(ct);
            return resp.Models?.ToList() ?? new List<BribeRio.SharedModels.BelegEntryLine>();
        }

        public async System.Threading.Tasks.Task<IReadOnlyList<BribeRio.SharedModels.BelegEntryLine>> AddBelegEntryLinesBulkAsync(
    IEnumerable<BribeRio.SharedModels.BelegEntryLine> lines, System.Threading.CancellationToken ct = default)
        {
            // A null sequence is treated like an empty one, and no request is made for zero lines.
            var arr = lines?.ToList() ?? new List<BribeRio.SharedModels.BelegEntryLine>();
            if (arr.Count == 0) return Array.Empty<BribeRio.SharedModels.BelegEntryLine>();

            // All lines are sent in one insert request, and the returned rows come back in one
            // list.
            var resp = await databaseSupabase.Client.From<BribeRio.SharedModels.BelegEntryLine>().Insert(arr);
            return resp.Models;
        }

        public async System.Threading.Tasks.Task<int> EnsureRemoteBelegIdAsync(BelegModel m, System.Threading.CancellationToken ct = default)
        {
            // A null model throws ArgumentNullException. A model that already has a positive Id is
            // returned unchanged without any request.
            if (m is null) throw new ArgumentNullException(nameof(m));
            if (m.Id > 0) return m.Id;

            // Uses the overload that returns the inserted row, so the server-assigned Id can be
            // copied back onto the caller's model.
            var saved = await AddBelegAsync(m, ct);
            if (saved is null || saved.Id <= 0) throw new InvalidOperationException("Insert Beleg fehlgeschlagen (keine Id).");

            m.Id = saved.Id;                 // ← WICHTIG: Entität updaten!
            // The server's BelegNr is taken over only when the local one is unset. For example,
            // local 0 and saved 88 gives 88, while local 5 is kept even if the server reports 88.
            if (m.BelegNr <= 0 && saved.BelegNr > 0)
                m.BelegNr = saved.BelegNr;   // konsistent halten
            return m.Id;
        }

        // Liest Header + Lines frisch aus DB und befüllt das lokale Objekt
        public async System.Threading.Tasks.Task<BelegModel> ReloadBelegWithLinesAsync(int belegId, BelegModel local, System.Threading.CancellationToken ct = default)
        {
            // Throws when the receipt is missing for the current firm, so the local object is
            // never left half refreshed.
            var header = await GetBelegByIdAsync(belegId, ct)
                         ?? throw new InvalidOperationException($"Beleg {belegId} nicht gefunden.");

            // Lines are read before any local field is touched. A failure here therefore also
            // leaves the local object unchanged.
            var remoteLines = await GetEntryLinesByBelegIdAsync(belegId, ct);

            // Header-Felder von Supabase übernehmen (NICHT die lokalen Arrays nehmen)
            local.BelegNr = header.BelegNr;
            // Only the fields listed here are replaced from the server. Every other property of
            // local keeps its local value.
            local.Rechnungsdatum = header.Rechnungsdatum;
            local.ZahlungsempfaengerName = header.ZahlungsempfaengerName;
            local.ZahlungsempfaengerStrasse = header.ZahlungsempfaengerStrasse;
            local.ZahlungsempfaengerPlz = header.ZahlungsempfaengerPlz;
            local.ZahlungsempfaengerOrt = header.ZahlungsempfaengerOrt;
            local.ZahlungsempfaengerLandKey = header.ZahlungsempfaengerLandKey;
            local.Netto = header.Netto;
            local.Ust = header.Ust;
            local.Brutto = header.Brutto;
            local.SteuersatzProzent = header.SteuersatzProzent;
            local.Kategorie = header.Kategorie;

            // Dateinamen / Dokument-Links übernehmen
            local.FileName = header.FileName;
            // BelegUrls is assigned from the server object as a whole rather than merged with the
            // local one.
            local.BelegUrls = header.BelegUrls;

            // Lines frisch setzen (keine lokalen Lines mitnehmen)
            local.EntryLines.Clear();
            // The same EntryLines collection is cleared and refilled in position order instead of
            // being replaced. Any local lines without a server row are dropped.
            foreach (var l in remoteLines.OrderBy(l => l.Position))
                local.EntryLines.Add(l);

            return local;
        }

        /// <summary>
        /// Looks for one existing receipt of the given firm and receipt type that matches every
        /// non-empty key. It returns null when no key is given or when the single candidate fails
        /// the in-memory re-check.
        /// </summary>
        public async Task<BelegModel?> FindExistingByKeysAsync(
    int firma_id,
    string? name,
    string? ort,
    string? strasse,
    string? land,
    string? belegNr,
    Belegtyp belegTyp,
    CancellationToken ct = default)
        {

            // The firm comes from the firma_id parameter, not from the context; the session is
            // still validated through the context.
            await databaseSupabase.EnsureSessionValidAsync();
            // Normalizes a key by trimming it and collapsing runs of whitespace to one space: "
            // Muster   GmbH " becomes "Muster GmbH". Null or blank input becomes an empty string.
            static string N(string? s)
                => string.IsNullOrWhiteSpace(s)
                   ? string.Empty
                   : System.Text.RegularExpressions.Regex.Replace(s.Trim(), @"\s+", " ");

            // Case-insensitive equality of two normalized strings, used to re-check the server hit
            // locally.
            static bool EqI(string? a, string? b)
                => string.Equals(N(a), N(b), StringComparison.OrdinalIgnoreCase);

            var nName = N(name);
            var nOrt = N(ort);
            var nStrasse = N(strasse);
            var nLand = N(land);

            // Wenn KEINE sinnvollen Keys vorhanden sind → kein Lookup
            if (string.IsNullOrWhiteSpace(belegNr) &&
                string.IsNullOrWhiteSpace(nName) &&
                string.IsNullOrWhiteSpace(nOrt) &&
                string.IsNullOrWhiteSpace(nStrasse) &&
                string.IsNullOrWhiteSpace(nLand))
            {
                return null;
            }

            // Each non-empty key below adds one filter. The receipt type is always applied, even
            // when only one key is present.
            var q = databaseSupabase.Client.From<BelegModel>()
                .Select("*")
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firma_id);

            // The receipt number is compared with externeRechnungsNr by exact equality on the
            // server.
            if (!string.IsNullOrWhiteSpace(belegNr))
                q = q.Filter("externeRechnungsNr", Supabase.Postgrest.Constants.Operator.Equals, belegNr);

            // ILike without wildcards acts as case-insensitive equality on the normalized name,
            // city, street and country.
            if (!string.IsNullOrWhiteSpace(nName))
                q = q.Filter("zahlungsempfaengerName", Supabase.Postgrest.Constants.Operator.ILike, nName);
            if (!string.IsNullOrWhiteSpace(nOrt))
                q = q.Filter("zahlungsempfaengerOrt", Supabase.Postgrest.Constants.Operator.ILike, nOrt);
            if (!string.IsNullOrWhiteSpace(nStrasse))
                q = q.Filter("zahlungsempfaengerStrasse", Supabase.Postgrest.Constants.Operator.ILike, nStrasse);
            if (!string.IsNullOrWhiteSpace(nLand))
                q = q.Filter("LandKey", Supabase.Postgrest.Constants.Operator.ILike, nLand);

            // The enum is sent as its integer value.
            q = q.Filter("belegtyp", Supabase.Postgrest.Constants.Operator.Equals, (int)belegTyp);

            // Only one candidate is fetched. If that one fails the checks below, null is returned
            // without looking at other rows.
            var resp = await q.Limit(1).Get(ct);
            var hit = resp.Models?.FirstOrDefault();
            if (hit == null)
                return null;

            // Here the receipt number is compared case-sensitively and without normalization,
            // unlike the address keys.
            if (!string.IsNullOrWhiteSpace(belegNr) && !string.Equals(hit.ExterneRechnungsNr, belegNr))
                return null;

            // The address keys are re-checked after whitespace normalization on the stored side
            // too, so a stored value with double spaces can still pass.
            if (!string.IsNullOrWhiteSpace(nName) && !EqI(hit.ZahlungsempfaengerName ?? string.Empty, nName))
                return null;

            if (!string.IsNullOrWhiteSpace(nOrt) && !EqI(hit.ZahlungsempfaengerOrt ?? string.Empty, nOrt))
                return null;

            if (!string.IsNullOrWhiteSpace(nStrasse) && !EqI(hit.ZahlungsempfaengerStrasse ?? string.Empty, nStrasse))
                return null;

            // The country check falls back to LieferlandKey when ZahlungsempfaengerLandKey is
            // null, and to an empty string when both are null.
            if (!string.IsNullOrWhiteSpace(nLand) &&
                !EqI(hit.ZahlungsempfaengerLandKey ?? hit.LieferlandKey ?? string.Empty, nLand))
                return null;

            return hit;
        }


        // Belege eines Zahlungsempfängers seit einem Datum, neueste zuerst
        public async Task<List<BelegModel>> GetBelegeByPartnerAsync(
    string partnerName,
    DateTime seit,
    int limit = 60,
    CancellationToken ct = default)
        {
            // A blank partner name returns an empty list without a session check or request.
            if (string.IsNullOrWhiteSpace(partnerName))
                return new();

            await databaseSupabase.EnsureSessionValidAsync();

            // Internal whitespace is collapsed the same way as in FindExistingByKeysAsync before
            // the name is matched with ILike.
            var pn = System.Text.RegularExpressions.Regex
                .Replace(partnerName.Trim(), @"\s+", " ");

            // The date bound is sent as a yyyy-MM-dd string, so only the calendar day of seit
            // counts. The result is newest first and capped at limit rows, 60 by default.
            var q = databaseSupabase.Client
                .From<BelegModel>()
                .Select("*")
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, databaseSupabase.FirmenModel.Id)
                .Filter("zahlungsempfaengerName", Supabase.Postgrest.Constants.Operator.ILike, pn)
                .Filter("rechnungsdatum", Supabase.Postgrest.Constants.Operator.GreaterThanOrEqual, seit.ToString("yyyy-MM-dd"))
                .Order("rechnungsdatum", Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(limit);

            var resp = await q.Get(ct);
            return resp?.Models?.ToList() ?? new();
        }

        public async Task<ObservableCollection<BelegEntryLine>> GetEntryLinesAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Only entry lines that belong to receipts of the current company are returned.
            var belegIds = (await GetEingangRechnungsAsync()).Select(b => b.Id).ToHashSet();
            // All entry lines are fetched without a server-side filter and then narrowed in memory
            // to the ids collected above.
            var response = await databaseSupabase.Client
                .From<BelegEntryLine>()
                .Get();

            // Lines with a null EingangbuchId never pass the pattern, so they are dropped along
            // with lines of other firms' receipts.
            return new ObservableCollection<BelegEntryLine>(response.Models.Where(l => l.EingangbuchId is int eid && belegIds.Contains(eid)));
        }


        public async Task<Dictionary<long, BelegLight>> GetBelegLightByIdsAsync(IEnumerable<long> belegIds)
        {
            // Null input, non-positive ids and duplicates are removed first. When nothing remains,
            // an empty dictionary is returned without a request.
            var ids = belegIds?.Where(id => id > 0).Distinct().ToList() ?? new List<long>();
            if (ids.Count == 0)
                return new Dictionary<long, BelegLight>();

            // The `in` filter is built from int values, so each id is cast down before it is sent.
            var intIds = ids.Select(x => (int)x).ToList();

            // Only the columns the light model needs are selected, and the firm filter limits the
            // result to the current firm's receipts.
            var response = await databaseSupabase.Client
                .From<BelegModel>()
                .Select("id, belegnr, externeRechnungsNr, rechnungsdatum, belegtyp, \"zahlungsempfaengerName\", \"LandKey\", ustIdNummer, \"IstStorniert\", netto, ust, brutto, steuersatzprozent, \"BezahltBetrag\", \"OffenerBetrag\", bezahlt, \"FaelligAm\", zahlungsdatum, \"ZahlungsArt\", \"SkontoProzent\", \"SkontoTage\", \"Iban\", kategorie, sachkonto, gegenkonto, kostenstelle1, geldkonto, freigabe_status, \"IstZuPruefen\", geprueft_von_name, freigegeben_von_name, erstelltdatum, \"BelegVorhanden\", file_name, \"EinkaufBestellungId\", wirtschaftsgut, \"IstWiederkehrend\", archiviert")
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("id", Supabase.Postgrest.Constants.Operator.In, intIds)
                .Get();

            var dict = new Dictionary<long, BelegLight>();
            foreach (var m in response.Models)
            {
                // Rows for which AusBeleg returns null are left out, and requested ids with no
                // matching row are simply absent from the dictionary.
                var light = BelegLight.AusBeleg(m);
                if (light != null)
                    dict[m.Id] = light;
            }

            return dict;
        }

        public async Task<BelegModel?> GetRechnungseingangsbuchByDokumentIdAsync(int dokumentId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Matches on document id and current firm without a limit, and returns the first row
            // of the result, or null when the list is empty.
            var response = await databaseSupabase.Client
                .From<BelegModel>()
                .Where(x => x.DokumentId == dokumentId)

                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Get();

            return response?.Models.FirstOrDefault();
        }
        /// <summary>
        /// Deletes by id and current firm. An id of another firm matches no row and is not reported
        /// as an error.
        /// </summary>
        public async Task DeleteBelegAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client
                .From<BelegModel>()
                .Where(x => x.Id == id)
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Delete();
        }

        /// <summary>
        /// Same query as GetLastBelegNr: the highest belegnr of the current firm, or 0 when the
        /// firm has no receipts.
        /// </summary>
        public async Task<int> GetLastBelegNrAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();


            var response = await databaseSupabase.Client
                .From<BelegModel>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("belegnr", Supabase.Postgrest.Constants.Ordering.Descending) // <-- Spalte „belegnr“ muss existieren
                .Limit(1)
                .Get();

            if (response?.Models == null || response.Models.Count == 0)
                return 0;

            var first = response.Models[0];
            return Convert.ToInt32(first.BelegNr);


        }
        /// <summary>
        /// Checks the session first, then reads by id and current firm. It returns null when no row
        /// matches.
        /// </summary>
        public async Task<BelegModel?> GetBelegByIdAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();


            var response = await databaseSupabase.Client
                .From<BelegModel>()
                .Where(x => x.Id == id && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Limit(1)
                .Get();

            return response?.Models != null && response.Models.Count > 0
                ? response.Models[0]
                : null;

        }

        public Task DeleteKategorieAsync(int id)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Removes all lines of the given receipt in one request, selected by EingangbuchId alone.
        /// </summary>
        public async Task DeleteEntryBelegByEingangsbuchIdAsync(int eingangbuchId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<BelegEntryLine>()
                .Where(x => x.EingangbuchId == eingangbuchId)
                .Delete();
        }

        public Task<IReadOnlyList<BelegModel>> GetChangedSinceRowVerAsync(byte[] lastRowVer, int firmaId, CancellationToken ct = default)
        {
            throw new NotSupportedException();
        }

        public Task<IReadOnlyList<int>> GetIdsAsync(int firmaId, CancellationToken ct = default)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the current firm's accounts sorted ascending by the Nummer column.
        /// </summary>
        public async Task<ObservableCollection<EurKonto>> GetEurKontenAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<EurKonto>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("Nummer", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();

            return new ObservableCollection<EurKonto>(response.Models);
        }

        /// <summary>
        /// Stamps the current firm and inserts the payment. The ledger writer is called only when
        /// it is set and the insert returned a row.
        /// </summary>
        public async Task<ZahlungseingangModel> AddZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            zahlung.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<ZahlungseingangModel>()
                .Insert(zahlung);

            // The ledger receives the stored row as returned by the server, not the object passed
            // in.
            if (databaseSupabase.ZahlungsledgerSchreiber is { } ledger && response.Model is not null)
                await ledger.SpiegleAnlageAsync(response.Model);

            return response.Model;
        }
        public async Task<FreigabeVerlaufModel> AddFreigabeVerlaufAsync(FreigabeVerlaufModel eintrag)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Stamps the current firm on the approval entry before inserting it.
            eintrag.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<FreigabeVerlaufModel>()
                .Insert(eintrag);

            return response.Model;
        }
        public async Task<ObservableCollection<FreigabeVerlaufModel>> GetFreigabeVerlaufByBelegIdAsync(int eingangbuchId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Returns a receipt's approval history for the current firm, oldest entry first by
            // erstellt_am.
            var response = await databaseSupabase.Client
                .From<FreigabeVerlaufModel>()
                .Where(x => x.EingangbuchId == eingangbuchId)
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("erstellt_am", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();

            return new ObservableCollection<FreigabeVerlaufModel>(response.Models);
        }
        /// <summary>
        /// Updates the payment matched by Id and current firm, then informs the ledger.
        /// </summary>
        public async Task<ZahlungseingangModel> UpdateZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            zahlung.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<ZahlungseingangModel>()
                .Where(x => x.Id == zahlung.Id)
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Update(zahlung);

            // If the server returns no row, the ledger still gets the caller's object, so it is
            // informed even when nothing matched.
            if (databaseSupabase.ZahlungsledgerSchreiber is { } ledger)
                await ledger.SpiegleAenderungAsync(response.Model ?? zahlung);

            return response.Model;
        }

        public async Task DeleteZahlungseingangAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // The delete filters on the id and the company. The ledger is told about the
            // deletion even when no row matched.
            await databaseSupabase.Client
                .From<ZahlungseingangModel>()
                .Where(x => x.Id == id)
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Delete();

            if (databaseSupabase.ZahlungsledgerSchreiber is { } ledger)
                await ledger.SpiegleLoeschungAsync(id);
        }
        /// <summary>
        /// Returns the current firm's payments for one receipt, earliest zahlungsdatum first.
        /// </summary>
        public async Task<ObservableCollection<ZahlungseingangModel>> GetZahlungseingaengeByBelegIdAsync(int eingangbuchId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<ZahlungseingangModel>()
                .Where(x => x.EingangbuchId == eingangbuchId)
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("zahlungsdatum", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();

            return new ObservableCollection<ZahlungseingangModel>(response.Models);
        }

        /// <summary>
        /// Returns the newest payments of the current firm, at most limit rows, 15 by default.
        /// </summary>
        public async Task<List<ZahlungseingangModel>> GetLetzteZahlungseingaengeAsync(int limit = 15)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<ZahlungseingangModel>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("zahlungsdatum", Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(limit)
                .Get();

            return response.Models;
        }

        /// <summary>Zahlungseingänge der Firma, neueste zuerst; optional von/bis/Konto/Benutzer; Top, Quelle („Eingangsbeleg“/„Ausgangsrechnung“), Skip.</summary>
        public async Task<List<ZahlungseingangUebersichtItem>> GetZahlungseingaengeUebersichtAsync(
            DateTime? von = null,
            DateTime? bis = null,
            int? bankverbindungId = null,
            Guid? userId = null,
            string? suchtext = null,
            int top = 500,
            string? quelleFilter = null,
            int skip = 0)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Read once so that the payment, receipt, document and user queries below all use the
            // same firm.
            var firmaId = databaseSupabase.FirmenModel.Id;

            var query = databaseSupabase.Client
                .From<ZahlungseingangModel>()
                .Where(x => x.FirmaId == firmaId);

            if (von.HasValue)
            {
                // The lower bound is cut to midnight, so von at any time of a day includes that
                // whole day.
                var vonDate = von.Value.Date;
                query = query.Where(x => x.Zahlungsdatum >= vonDate);
            }
            if (bis.HasValue)
            {
                // The upper bound is moved to the last tick of its day, 23:59:59.9999999, so
                // payments later on the bis day are still included.
                var bisDate = bis.Value.Date.AddDays(1).AddTicks(-1);
                query = query.Where(x => x.Zahlungsdatum <= bisDate);
            }
            if (bankverbindungId.HasValue)
            {
                var bankId = bankverbindungId.Value;
                query = query.Where(x => x.FirmaBankverbindungId == bankId);
            }
            if (userId.HasValue)
            {
                var uid = userId.Value;
                query = query.Where(x => x.UserId == uid);
            }

            // A top of zero or less falls back to 500 rows. The server returns skip + limit rows;
            // skip, the source and search filters then run in memory and at most limit rows are
            // kept.
            var limit = top <= 0 ? 500 : top;
            // Widened to long before adding so a large top plus skip cannot overflow. For example,
            // top 50 and skip 100 fetch 150 rows, while top int.MaxValue and skip 0 is capped at
            // int.MaxValue. Because the source and search filters run after the fetch, a page can
            // hold fewer than limit rows.
            var abrufLimit = (int)Math.Min((long)limit + Math.Max(skip, 0), int.MaxValue);
            var zahlResponse = await query
                .Order("zahlungsdatum", Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(abrufLimit)
                .Get();

            var zahlungen = zahlResponse.Models;
            // With no payments, no receipts, documents or users are loaded.
            if (zahlungen.Count == 0)
                return new List<ZahlungseingangUebersichtItem>();

            // Batch: Belegnummer (Eingangsbuch.Belegnr) und Rechnungsnummer (Dokumente.Nr) und Erfasst von (Benutzer)
            var belegIds = zahlungen.Where(z => z.EingangbuchId > 0).Select(z => z.EingangbuchId).Distinct().ToHashSet();
            var dokIds = zahlungen.Where(z => z.DokumentId.HasValue && z.DokumentId.Value > 0).Select(z => z.DokumentId!.Value).Distinct().ToHashSet();
            // Guid.Empty marks a payment without a recording user and is not looked up.
            var userIds = zahlungen.Select(z => z.UserId).Where(u => u != Guid.Empty).Distinct().ToHashSet();

            Dictionary<int, BelegModel> belegMap = new();
            // Only the referenced receipts are loaded, in blocks of 100 to keep each `in` filter
            // short.
            foreach (int[] teil in belegIds.Chunk(100))
            {
                // For example, 250 receipt ids are loaded in three requests of 100, 100 and 50.
                // The firm filter keeps another firm's receipt out even if its id is referenced.
                var belegeResponse = await databaseSupabase.Client
                    .From<BelegModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("id", Supabase.Postgrest.Constants.Operator.In, teil.ToList())
                    .Get();
                // Re-checks each returned row against the requested ids before adding it to the
                // map.
                foreach (var b in belegeResponse.Models.Where(b => belegIds.Contains(b.Id)))
                    belegMap[b.Id] = b;
            }

            Dictionary<int, Dokument> dokMap = new();
            if (dokIds.Count > 0)
            {
                // All documents of the firm are loaded in one request and narrowed to the
                // referenced ids in memory.
                var dokResponse = await databaseSupabase.Client
                    .From<Dokument>()
                    .Where(x => x.FirmaID == firmaId)
                    .Get();
                // ToDictionary would throw on a repeated ID, so it relies on document ids being
                // unique within the firm.
                dokMap = dokResponse.Models.Where(d => dokIds.Contains(d.ID)).ToDictionary(d => d.ID);
            }

            Dictionary<Guid, BenutzerFirma> benutzerMap = new();
            if (userIds.Count > 0)
            {
                // Loads the firm's user assignments once and keeps only the users referenced by
                // the payments.
                var benutzerResponse = await databaseSupabase.Client
                    .From<BenutzerFirma>()
                    .Where(x => x.Firma_Id == firmaId)
                    .Get();
                // Grouping by user id keeps the first row per user, so duplicate assignments
                // cannot make ToDictionary throw.
                benutzerMap = benutzerResponse.Models
                    .Where(u => userIds.Contains(u.User_Id))
                    .GroupBy(u => u.User_Id)
                    .ToDictionary(g => g.Key, g => g.First());
            }

            var result = new List<ZahlungseingangUebersichtItem>(zahlungen.Count);
            foreach (var z in zahlungen)
            {
                // A positive DokumentId marks an outgoing invoice payment; everything else,
                // including DokumentId 0, counts as an incoming receipt.
                var quelle = (z.DokumentId.HasValue && z.DokumentId.Value > 0) ? "Ausgangsrechnung" : "Eingangsbeleg";
                string? belegNr = null;
                string? partner = null;
                decimal? rechnungBrutto = null;

                // A loaded document takes precedence over the receipt. Its additional company name
                // becomes the partner, and otherwise the customer's first and last names are
                // joined with a space.
                if (z.DokumentId.HasValue && dokMap.TryGetValue(z.DokumentId.Value, out var dok))
                {
                    belegNr = dok.Nr.ToString();
                    rechnungBrutto = dok.Brutto;
                    partner = !string.IsNullOrWhiteSpace(dok.FirmenNameZusatz)
                        ? dok.FirmenNameZusatz
                        : string.Join(" ", new[] { dok.KundeVorname, dok.KundeNachname }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    // A name that ends up blank after joining is stored as null rather than as an
                    // empty string.
                    if (string.IsNullOrWhiteSpace(partner)) partner = null;
                }
                else if (belegMap.TryGetValue(z.EingangbuchId, out var beleg))
                {
                    // The receipt branch runs only when no document was found, including for
                    // payments whose DokumentId points to a document that was not loaded.
                    belegNr = beleg.BelegNr.ToString();
                    rechnungBrutto = beleg.Brutto;
                    partner = beleg.ZahlungsempfaengerName;
                }

                string? erfasstVon = null;
                // The display name prefers first and last name. It falls back to the user name
                // only when both names are blank, and stays null when the user was not found.
                if (z.UserId != Guid.Empty && benutzerMap.TryGetValue(z.UserId, out var ub))
                {
                    if (!string.IsNullOrWhiteSpace(ub.Vorname) || !string.IsNullOrWhiteSpace(ub.Nachname))
                        erfasstVon = string.Join(" ", new[] { ub.Vorname, ub.Nachname }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    else if (!string.IsNullOrWhiteSpace(ub.Benutzername))
                        erfasstVon = ub.Benutzername;
                }

                // EingangbuchId 0 or less and Guid.Empty become null in the item, so consumers see
                // missing links as null.
                result.Add(new ZahlungseingangUebersichtItem
                {
                    Id = z.Id,
                    Quelle = quelle,
                    DokumentId = z.DokumentId,
                    EingangbuchId = z.EingangbuchId > 0 ? z.EingangbuchId : null,
                    Zahlungsdatum = z.Zahlungsdatum,
                    Betrag = z.Betrag,
                    Zahlungsart = z.Zahlungsart,
                    Bemerkung = z.Bemerkung,
                    BelegNr = belegNr,
                    Partner = partner,
                    RechnungBrutto = rechnungBrutto,
                    FirmaBankverbindungId = z.FirmaBankverbindungId,
                    PaypalKontoId = z.PaypalKontoId,
                    ErfasstVonUserId = z.UserId != Guid.Empty ? z.UserId : null,
                    ErfasstVon = erfasstVon,
                    ErstelltAm = z.ErstelltAm,
                    ExternalReferenceKey = z.ExternalReferenceKey
                });
            }

            IEnumerable<ZahlungseingangUebersichtItem> enumerable = result;
            // The source filter accepts "Ausgangsrechnung" and "Eingangsbeleg" in any letter case.
            // Any other value, including null, applies no source filter.
            if (string.Equals(quelleFilter, "Ausgangsrechnung", StringComparison.OrdinalIgnoreCase))
                enumerable = enumerable.Where(x => x.DokumentId.HasValue && x.DokumentId.Value > 0);
            else if (string.Equals(quelleFilter, "Eingangsbeleg", StringComparison.OrdinalIgnoreCase))
                enumerable = enumerable.Where(x => !x.DokumentId.HasValue || x.DokumentId.Value <= 0);
            // The search text matches as in the evaluated payment overview.
            if (!string.IsNullOrWhiteSpace(suchtext))
                enumerable = enumerable.Where(x => ZahlungUebersichtAuswertung.Passt(x, new ZahlungUebersichtAbfrage { Suchtext = suchtext }));
            // Skip and Take run after the source and search filters. For example, top 50 and skip
            // 100 return items 101 to 150 of the filtered list.
            if (skip > 0)
                enumerable = enumerable.Skip(skip);
            // Even if the fetch returned more rows, at most limit items are returned.
            enumerable = enumerable.Take(limit);

            return enumerable.ToList();
        }

        /// <summary>Kennzahlen ueber die gefilterte Zahlungseingangsbuch-Abfrage (von/bis/Bankkonto/Benutzer/Suchtext/Quelle) ohne Begrenzung der Anzahl.</summary>
        public async Task<ZahlungseingangUebersichtKpi> GetZahlungseingaengeUebersichtKpiAsync(
            DateTime? von = null,
            DateTime? bis = null,
            int? bankverbindungId = null,
            Guid? userId = null,
            string? suchtext = null,
            string? quelleFilter = null)
        {
            // Reuses the overview with top int.MaxValue and skip 0, so the totals cover every
            // payment that passes the filters and not one page.
            var items = await GetZahlungseingaengeUebersichtAsync(von, bis, bankverbindungId, userId, suchtext, int.MaxValue, quelleFilter, skip: 0);

            var heute = DateTime.Today;
            // First day of the current month at midnight, used for SummeMonat. SummeHeute compares
            // only the date part with today.
            var monatStart = new DateTime(heute.Year, heute.Month, 1);

            // Here the outgoing and incoming split tests only DokumentId.HasValue, unlike the
            // overview's source filter, which also requires a value above zero.
            var kpi = new ZahlungseingangUebersichtKpi
            {
                AnzahlGesamt = items.Count,
                AnzahlAusgang = items.Count(i => i.DokumentId.HasValue),
                AnzahlEingang = items.Count(i => !i.DokumentId.HasValue),
                SummeGesamt = items.Sum(i => i.Betrag),
                SummeAusgang = items.Where(i => i.DokumentId.HasValue).Sum(i => i.Betrag),
                SummeEingang = items.Where(i => !i.DokumentId.HasValue).Sum(i => i.Betrag),
                SummeMonat = items.Where(i => i.Zahlungsdatum >= monatStart).Sum(i => i.Betrag),
                SummeHeute = items.Where(i => i.Zahlungsdatum.Date == heute).Sum(i => i.Betrag),
                LetzteZahlung = items.Count > 0 ? items.Max(i => i.Zahlungsdatum) : null,
            };

            // Offen-Anteile pro Beleg: Brutto abzüglich Rechnungskorrekturen und Zahlungen, nie negativ.
            var ausgangGruppen = items
                .Where(i => i.RechnungBrutto.HasValue)
                .GroupBy(i => i.DokumentId.HasValue ? "D:" + i.DokumentId.Value : "B:" + (i.EingangbuchId ?? 0))
                .Select(g =>
                {
                    // The gross amount is taken from the group's first item. All items of one
                    // invoice or receipt carry the same RechnungBrutto from the join.
                    var soll = g.First().RechnungBrutto!.Value;
                    // Corrections are negated before summing. A correction row with Betrag -100
                    // therefore reduces the open amount by 100.
                    var korrektur = g.Where(x => string.Equals(x.Zahlungsart, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase)).Sum(x => -x.Betrag);
                    var zahlung = g.Where(x => !string.Equals(x.Zahlungsart, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Betrag);
                    // For example, gross 1000, payments 300 and 200, and one correction of -100
                    // give 1000 - 100 - 500 = 400 open. An overpayment is clamped to 0.
                    var offen = Math.Max(0m, soll - korrektur - zahlung);
                    return new { Soll = soll, Offen = offen };
                })
                .ToList();

            kpi.AnzahlBelege = ausgangGruppen.Count;
            kpi.SummeOffen = ausgangGruppen.Sum(b => b.Offen);
            // Open amounts up to half a cent count as paid, so rounding leftovers such as 0.004 do
            // not make a receipt appear open.
            kpi.AnzahlOffen = ausgangGruppen.Count(b => b.Offen > 0.005m);
            kpi.AnzahlBezahlt = ausgangGruppen.Count(b => b.Offen <= 0.005m);

            return kpi;
        }

        /// <summary>
        /// Finds the receipts paid through one bank connection by first collecting the payments of
        /// that connection.
        /// </summary>
        public async Task<IReadOnlyList<BelegModel>> GetBelegeByBankverbindungAsync(int bankverbindungId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            // 1) Zahlungseingänge zu dieser Bankverbindung laden
            var responseZahlungen = await databaseSupabase.Client
                .From<ZahlungseingangModel>()
                .Where(x => x.FirmaId == firmaId && x.FirmaBankverbindungId == bankverbindungId)
                .Get();

            // Payments without a receipt (id 0 or less) are ignored, and each receipt id is kept
            // once.
            var eingangBuchIds = responseZahlungen.Models
                .Select(z => z.EingangbuchId)
                .Where(i => i > 0)
                .Distinct()
                .ToList();

            // Returns an empty list without loading receipts when the connection has no
            // receipt-linked payments.
            if (eingangBuchIds.Count == 0)
                return new List<BelegModel>();

            // 2) Belege der Firma laden und lokal auf diese IDs filtern
            var allBelege = await PostgrestLesen.Tabelle<BelegModel>(databaseSupabase.Client.Postgrest)
                .Where(x => x.FirmaId == firmaId)
                .Get();

            // Filters all of the firm's receipts in memory down to the collected ids, newest
            // invoice date first and higher id first within the same date.
            return allBelege.Models
                .Where(b => eingangBuchIds.Contains(b.Id))
                .OrderByDescending(b => b.Rechnungsdatum)
                .ThenByDescending(b => b.Id)
                .ToList();
        }

        /// <summary>Reine Zahlungseingaenge einer Bankverbindung, neueste zuerst. Optionaler Zeitraumfilter auf das Zahlungsdatum.</summary>
        public async Task<IReadOnlyList<ZahlungseingangModel>> GetZahlungenByBankverbindungAsync(int bankverbindungId, DateTime? von = null, DateTime? bis = null)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            // Loads all payments of the connection for the current firm, newest first. The date
            // range below is applied in memory afterwards.
            var response = await databaseSupabase.Client
                .From<ZahlungseingangModel>()
                .Where(x => x.FirmaId == firmaId && x.FirmaBankverbindungId == bankverbindungId)
                .Order("zahlungsdatum", Supabase.Postgrest.Constants.Ordering.Descending)
                .Get();

            // Both bounds are compared with the bound's date at midnight. Filtering keeps the
            // server's descending order.
            IEnumerable<ZahlungseingangModel> query = response.Models;
            if (von.HasValue)
                query = query.Where(z => z.Zahlungsdatum >= von.Value.Date);
            if (bis.HasValue)
                query = query.Where(z => z.Zahlungsdatum <= bis.Value.Date);

            return query.ToList();
        }

        /// <summary>Kennzahlen fuer die Kontokarte: Bezahlt/Letzte Zahlung aus den dem Konto zugeordneten Zahlungseingaengen; Offen/Ueberfaellig/Rechnungen aus den verknuepften Belegen.</summary>
        public async Task<BankkontoUebersichtKpi> GetBankverbindungKpisAsync(int bankverbindungId)
        {
            // Payment totals come from the connection's payments, and open and overdue figures
            // come from the receipts those payments point to.
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            var heute = DateTime.Today;
            var monatStart = new DateTime(heute.Year, heute.Month, 1);

            var kpi = new BankkontoUebersichtKpi { BankverbindungId = bankverbindungId };

            // All payments of the connection are loaded without a date limit. The monthly figure
            // below is cut in memory from the first day of the current month.
            var zahlungen = (await databaseSupabase.Client
                .From<ZahlungseingangModel>()
                .Where(x => x.FirmaId == firmaId && x.FirmaBankverbindungId == bankverbindungId)
                .Get()).Models;

            // With no payments, the sum is 0 and LetzteZahlung stays null.
            kpi.SummeBezahlt = zahlungen.Sum(p => p.Betrag);
            kpi.LetzteZahlung = zahlungen.Count > 0 ? zahlungen.Max(p => p.Zahlungsdatum) : null;
            kpi.SummeZahlungenLaufenderMonat = zahlungen.Where(p => p.Zahlungsdatum >= monatStart).Sum(p => p.Betrag);

            // Only receipt-linked payments contribute receipt ids. Without any, the receipt
            // figures keep their default values.
            var belegIds = zahlungen.Select(z => z.EingangbuchId).Where(i => i > 0).Distinct().ToHashSet();
            if (belegIds.Count > 0)
            {
                // Blocks of 100 keep each `in` filter short.
                var belege = new List<BelegModel>();
                // For example, 250 ids are fetched in three requests of 100, 100 and 50. Each
                // returned row is checked against the id set again before it is kept.
                foreach (int[] teil in belegIds.Chunk(100))
                    belege.AddRange((await PostgrestLesen.Tabelle<BelegModel>(databaseSupabase.Client.Postgrest)
                        .Where(x => x.FirmaId == firmaId)
                        .Filter("id", Supabase.Postgrest.Constants.Operator.In, teil.ToList())
                        .Get()).Models
                        .Where(b => belegIds.Contains(b.Id)));

                kpi.AnzahlRechnungen = belege.Count;
                // Only unpaid receipts add to the open sum, using the stored OffenerBetrag rather
                // than a recomputed amount.
                kpi.SummeOffen = belege.Where(b => !b.Bezahlt).Sum(b => b.OffenerBetrag);

                // A receipt is overdue when it is unpaid, has a due date set (not
                // DateTime.MinValue) and that date lies before today's midnight. A receipt due
                // today is not yet overdue.
                var ueberfaellig = belege
                    .Where(b => !b.Bezahlt && b.FaelligAm != DateTime.MinValue && b.FaelligAm < heute)
                    .ToList();
                kpi.AnzahlUeberfaellig = ueberfaellig.Count;
                kpi.SummeUeberfaellig = ueberfaellig.Sum(b => b.OffenerBetrag);
            }

            return kpi;
        }

    }
}
