/*
 * Stores and reads a company's incoming receipts (BelegModel) in Supabase through Postgrest, along
 * with their entry lines, expense categories, EUR accounts, payments and approval history. Most
 * public methods first await EnsureSessionValidAsync and then limit each query to the active
 * company via FirmenModel.Id or GetFirmaIdOrThrow. Writes copy that company id onto the model
 * before sending it. Large reads page through rows, either by offset ranges or by keyset paging
 * with ExportSeitenLader.LadeAlleAsync on the last seen Id. The payment overview loads payments
 * and joins documents, receipts, users and per-invoice sums in memory, and keeps the last loaded
 * set in _uebersichtMenge for paging; payment writes are also passed to an optional ledger writer.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO;
using Supabase.Postgrest.Constants;
using BribeRio.Database.SqlRepository;
using System.Data;

namespace BribeRio.Database
{
    /// <summary>
    /// Instances are not stateless: _uebersichtMenge survives between calls, so one instance keeps
    /// its cached overview set until a later call replaces it. The cache key includes the company
    /// id, so switching companies on a shared instance forces a reload.
    /// </summary>
    public class RechnungeingangsBuchRepository : IRechnungeingangsBuchRepository
    {
        /// <summary>
        /// The shared connection wrapper. It supplies the Postgrest Client, the active FirmenModel,
        /// the session check, the retry wrapper WithAutoRetryAsync and the optional
        /// ZahlungsledgerSchreiber used by the payment methods.
        /// </summary>
        private readonly DatabaseSupabase databaseSupabase;

        // Zuletzt geladene Übersichtsmenge je Firma und Zeitraum; beim Weiterblättern (skip > 0)
        // wird sie bis zu 5 Minuten wiederverwendet.
        private (int Firma, DateTime? Von, DateTime? Bis, DateTime Zeitpunkt,
            List<ZahlungseingangUebersichtItem> Menge)? _uebersichtMenge;

        /// <summary>Ab dieser Anzahl gesuchter Ids lädt die Übersicht alle Dokumente bzw. Belege
        /// der Firma seitenweise, statt sie in Blöcken von 100 per <c>in</c>-Filter abzufragen.</summary>
        internal const int UebersichtBlockGrenze = 400;

        /// <summary>
        /// Only stores the wrapper. No request is made until a method runs, so the session and
        /// company only need to be set up before the first call.
        /// </summary>
        public RechnungeingangsBuchRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>
        /// Neuer Beleg für die aktuelle Firma; die Daten laufen vor dem Schreiben durch
        /// <c>EingangbuchKalendertage.FuerSchreiben</c>.
        /// </summary>
        public async Task<BelegModel> AddBelegAsync(BelegModel selectedRechnung)
        {
            // The session check is awaited before any query is built, so every request below uses
            // the client as it stands after that check.
            await databaseSupabase.EnsureSessionValidAsync();

            // Any FirmaId the caller set is overwritten, so the new row is always filed under the
            // active company.
            selectedRechnung.FirmaId = databaseSupabase.FirmenModel.Id;

            // The insert sends what FuerSchreiben returns rather than selectedRechnung directly.
            // The returned model is the row from the insert response, not the caller's instance.
            var zuspeichern = SupabaseRepository.EingangbuchKalendertage.FuerSchreiben(selectedRechnung);
            var result = await databaseSupabase.Client.From<BelegModel>().Insert(zuspeichern);
            return result.Model;
        }
        /// <summary>
        /// Same write pattern as receipts: the category is stamped with the active company id and
        /// inserted unchanged otherwise.
        /// </summary>
        public async Task<AusgabenKategorie> AddKategorieAsync(AusgabenKategorie item)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            item.FirmaId = databaseSupabase.FirmenModel.Id;
            var result = await databaseSupabase.Client.From<AusgabenKategorie>().Insert(item);
            return result.Model;
        }
        /// <summary>
        /// Returns every category of the active company in one request, with no paging and no
        /// ordering.
        /// </summary>
        public async Task<ObservableCollection<AusgabenKategorie>> GetKategorienAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = new ObservableCollection<AusgabenKategorie>();
            var result = await databaseSupabase.Client.From<AusgabenKategorie>().Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id).Get();
            return new ObservableCollection<AusgabenKategorie>(result.Models);
        }

        /// <summary>
        /// Deletes only the receipt row itself. An id that belongs to another company matches
        /// nothing and the call ends silently. Entry lines and payments are removed only by
        /// DeleteBelegAsync.
        /// </summary>
        public async Task DeleteBeleg(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
           .From<BelegModel>()
           .Where(x => x.Id == id && x.FirmaId == databaseSupabase.FirmenModel.Id)
           .Delete();
        }

        /// <summary>
        /// Returns every receipt of the active company, newest Id first, collected page by page.
        /// </summary>
        public async Task<ObservableCollection<BelegModel>> GetEingangRechnungsAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The company id is read once so that all pages filter on the same value even if
            // FirmenModel changes during the loop.
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();

            // Ohne Client gibt es keine gültige Sitzung: verständliche Meldung statt eines Folgefehlers.
            Supabase.Postgrest.Interfaces.IPostgrestClient? postgrest = databaseSupabase.Client?.Postgrest;

            if (postgrest == null)
                throw new SitzungAbgelaufenException(
                    "Keine gueltige Cloud-Anmeldung (Client ist null). Bitte neu anmelden.");

            // Seitenweise zu je 500 Zeilen lesen, bis eine leere Seite kommt.
            var alle = new List<BelegModel>();
            int von = 0;
            // Offset paging stops only on an empty page. With 1200 receipts the loop requests rows
            // 0–499, 500–999 and 1000–1499 (getting 200), then one more request at offset 1200
            // that returns nothing.
            while (true)
            {
                // Sorting by Id gives the offset ranges a fixed order, so consecutive ranges step
                // through the rows without repeating or skipping any while the table is unchanged.
                var r = await PostgrestLesen.Tabelle<BelegModel>(postgrest)
                                            .Where(x => x.FirmaId == firmaId)
                                            .Order(x => x.Id, Ordering.Descending, nullPosition: NullPosition.First)
                                            .Range(von, von + 500 - 1)
                                            .Get();
                int n = r.Models.Count;
                if (n == 0)
                    break;
                alle.AddRange(r.Models);
                // The offset moves by the number of rows actually received, not by 500, so paging
                // still goes on correctly if the server returns shorter pages.
                von += n;
            }
            return new ObservableCollection<BelegModel>(alle);
        }

        /// <summary>
        /// Fristfelder aller Belege der Firma, die einer Einkaufsbestellung zugeordnet sind.
        /// Liest seitenweise zu je 500 Zeilen und nur die für die Zahlungsfrist nötigen Spalten.
        /// </summary>
        public async Task<System.Collections.Generic.IReadOnlyList<BelegZahlungsfrist>> GetBelegZahlungsfristenAsync(
            CancellationToken ct = default)
        {
            // Only receipts linked to a purchase order are read. The cancellation token is checked
            // between pages and is not handed to the requests themselves.
            await databaseSupabase.EnsureSessionValidAsync();

            var alle = new System.Collections.Generic.List<BribeRio.SharedModels.BelegZahlungsfrist>();
            int von = 0;
            while (true)
            {
                // Cancellation is checked before each page. A request that is already running
                // completes before the token is looked at again.
                ct.ThrowIfCancellationRequested();
                // The Select limits the columns to those the deadline calculation needs, and the
                // Not/Is null filter drops receipts without an EinkaufBestellungId on the server.
                // Fields outside this column list stay at their defaults on the returned models.
                var r = await databaseSupabase.Client.From<BelegModel>()
                    .Select("id, \"EinkaufBestellungId\", \"FaelligAm\", rechnungsdatum, "
                        + "\"SkontoProzent\", \"SkontoTage\", \"OffenerBetrag\", bezahlt, \"IstStorniert\"")
                    .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                    .Not("EinkaufBestellungId", Operator.Is, "null")
                    .Order(x => x.Id, Ordering.Descending, nullPosition: NullPosition.First)
                    .Range(von, von + 500 - 1)
                    .Get();
                int n = r.Models.Count;
                if (n == 0)
                    break;
                // Each page is projected straight into BelegZahlungsfrist, so the full BelegModel
                // instances are not kept beyond the page.
                alle.AddRange(r.Models.Select(m => new BribeRio.SharedModels.BelegZahlungsfrist
                {
                    EinkaufBestellungId = m.EinkaufBestellungId,
                    FaelligAm = m.FaelligAm,
                    Rechnungsdatum = m.Rechnungsdatum,
                    SkontoProzent = m.SkontoProzent,
                    SkontoTage = m.SkontoTage,
                    OffenerBetrag = m.OffenerBetrag,
                    Bezahlt = m.Bezahlt,
                    IstStorniert = m.IstStorniert
                }));
                von += n;
            }

            return alle;
        }

        /// <summary>
        /// The two Where calls combine as AND: the receipt must belong to the active company and to
        /// the given purchase order. All matches come back in a single request.
        /// </summary>
        public async Task<List<BelegModel>> GetBelegeByEinkaufBestellungAsync(int einkaufBestellungId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var result = await databaseSupabase.Client.From<BelegModel>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Where(x => x.EinkaufBestellungId == einkaufBestellungId)
                .Get();
            return result.Models;
        }

        /// <summary>
        /// The account is stamped with the active company id before the insert, like categories and
        /// receipts.
        /// </summary>
        public async Task<EurKonto> AddEurKontoAsync(EurKonto konto)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            konto.FirmaId = databaseSupabase.FirmenModel.Id;
            var result = await databaseSupabase.Client.From<EurKonto>().Insert(konto);
            return result.Model;
        }

        /// <summary>
        /// The FirmaId is set on the payload and also used in the filter, so an id from another
        /// company updates nothing.
        /// </summary>
        public async Task<AusgabenKategorie> UpdateKategorieAsync(AusgabenKategorie ausgabenKategorie)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            ausgabenKategorie.FirmaId = databaseSupabase.FirmenModel.Id;
            var result = await databaseSupabase.Client.From<AusgabenKategorie>().Where(x => x.ID == ausgabenKategorie.ID && x.FirmaId == databaseSupabase.FirmenModel.Id).Update(ausgabenKategorie);
            return result.Model;
        }

        /// <summary>
        /// Deletes the category only when it belongs to the active company. Otherwise no row
        /// matches and nothing is removed.
        /// </summary>
        public async Task DeleteKategorie(int iD)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
            .From<AusgabenKategorie>()
            .Where(x => x.ID == iD && x.FirmaId == databaseSupabase.FirmenModel.Id)
            .Delete();
        }

        /// <summary>
        /// Deletion is limited to accounts of the active company, matching the pattern of the other
        /// delete methods.
        /// </summary>
        public async Task DeleteEurKontoAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
              .From<EurKonto>()
            .Where(x => x.Id == id && x.FirmaId == databaseSupabase.FirmenModel.Id)
            .Delete();
        }

        /// <summary>
        /// The company id is both written into the payload and used as a filter, so the update
        /// cannot move an account to another company.
        /// </summary>
        public async Task<EurKonto> UpdateEurKontoAsync(EurKonto eurKonto)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            eurKonto.FirmaId = databaseSupabase.FirmenModel.Id;
            var result = await databaseSupabase.Client.From<EurKonto>().Where(x => x.Id == eurKonto.Id && x.FirmaId == databaseSupabase.FirmenModel.Id).Update(eurKonto);
            return result.Model;
        }

        /// <summary>
        /// The payload goes through FuerSchreiben, as in AddBelegAsync, so inserts and updates
        /// store the same shaped data.
        /// </summary>
        public async Task<BelegModel> UpdateBelegAsync(BelegModel updatedModel)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            updatedModel.FirmaId = databaseSupabase.FirmenModel.Id;

            return (await databaseSupabase.Client
                .From<BelegModel>()
                .Where(x => x.Id == updatedModel.Id && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Update(SupabaseRepository.EingangbuchKalendertage.FuerSchreiben(updatedModel)))
                .Model;
        }

        /// <summary>
        /// Sets the same fields on many receipts. The return value counts the distinct ids that
        /// were sent, not the rows the server changed. For ids {5, 5, 7} it returns 2, even if
        /// receipt 7 belongs to another company and was filtered out.
        /// </summary>
        public async Task<int> UpdateBelegFelderAsync(
            IReadOnlyCollection<int> ids, IReadOnlyDictionary<string, object?> felder)
        {
            // Null or empty ids or fields return 0 before the session check, so no request is
            // made.
            if (ids == null || ids.Count == 0 || felder == null || felder.Count == 0)
            {
                return 0;
            }

            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.FirmenModel.Id;

            // Ein Update je Block von 200 Ids, immer auf die eigene Firma beschränkt.
            int gesamt = 0;
            // Ids are de-duplicated and then split into blocks of 200. For 450 distinct ids that
            // means three updates of 200, 200 and 50.
            foreach (int[] block in ids.Distinct().Chunk(200))
            {
                // The query is rebuilt for every block, so the Set calls of one block do not carry
                // over into the next. The company filter is always part of the query.
                var abfrage = databaseSupabase.Client.From<BelegModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("id", Operator.In, block.Select(i => (object)i).ToList());
                // The fields are the same for every block, so an unknown field name throws while
                // the first block's query is being built, before any Update runs.
                foreach (var (property, value) in felder)
                {
                    abfrage = SetzeBelegFeld(abfrage, property, value);
                }

                await abfrage.Update();
                // Only adds the block size after the update has completed without an exception.
                gesamt += block.Length;
            }

            return gesamt;
        }

        /// <summary>
        /// Massenupdate: Postgrests <c>Set</c> braucht ein typisiertes Feld, deshalb der
        /// feste Satz unterstützter Felder; ein unbekanntes Feld wirft.
        /// </summary>
        private static Supabase.Postgrest.Interfaces.IPostgrestTable<BelegModel> SetzeBelegFeld(
            Supabase.Postgrest.Interfaces.IPostgrestTable<BelegModel> abfrage, string property, object? wert)
            => property switch
            {
                nameof(BelegModel.Kategorie) =>
                    abfrage.Set(x => x.Kategorie, (string)wert!),
                nameof(BelegModel.KategorieId) =>
                    abfrage.Set(x => x.KategorieId, (int?)wert),
                nameof(BelegModel.Sachkonto) =>
                    abfrage.Set(x => x.Sachkonto, (string)wert!),
                nameof(BelegModel.Gegenkonto) =>
                    abfrage.Set(x => x.Gegenkonto, (string)wert!),
                nameof(BelegModel.Kostenstelle1) =>
                    abfrage.Set(x => x.Kostenstelle1, (string)wert!),
                nameof(BelegModel.SteuersatzProzent) =>
                    abfrage.Set(x => x.SteuersatzProzent, (decimal?)wert),
                nameof(BelegModel.ZahlungsArt) =>
                    abfrage.Set(x => x.ZahlungsArt, (string)wert!),
                nameof(BelegModel.Geldkonto) =>
                    abfrage.Set(x => x.Geldkonto, (string)wert!),
                nameof(BelegModel.ZahlungsempfaengerName) =>
                    abfrage.Set(x => x.ZahlungsempfaengerName, (string)wert!),
                nameof(BelegModel.IstZuPruefen) =>
                    abfrage.Set(x => x.IstZuPruefen, (bool)wert!),
                nameof(BelegModel.Archiviert) =>
                    abfrage.Set(x => x.Archiviert, (bool)wert!),
                nameof(BelegModel.Belegtyp) =>
                    abfrage.Set(x => x.Belegtyp, (Belegtyp?)wert),
                nameof(BelegModel.KontierungQuelle) =>
                    abfrage.Set(x => x.KontierungQuelle, (KontierungsHerkunft)wert!),
                nameof(BelegModel.KontierungBestaetigtVon) =>
                    abfrage.Set(x => x.KontierungBestaetigtVon, (Guid?)wert),
                nameof(BelegModel.KontierungBestaetigtAm) =>
                    abfrage.Set(x => x.KontierungBestaetigtAm, (DateTime?)wert),
                _ => throw new InvalidOperationException($"Unbekanntes Feld: {property}")
            };

        /// <summary>
        /// Inserts the line as given. The company is not stamped because lines are tied to a
        /// receipt through EingangbuchId.
        /// </summary>
        public async Task<BelegEntryLine> AddBelegEntryLineAsync(BelegEntryLine item)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client.From<BelegEntryLine>().Insert(item);
            return result.Model;
        }

        /// <summary>
        /// Filters on the receipt id alone and returns all lines of that receipt in server order.
        /// </summary>
        public async Task<ObservableCollection<BelegEntryLine>> GetLinesRechnungsIDByIdAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = new ObservableCollection<BelegEntryLine>();
            var result = await databaseSupabase.Client.From<BelegEntryLine>().Where(x => x.EingangbuchId == id).Get();
            return new ObservableCollection<BelegEntryLine>(result.Models);
        }

        /// <summary>
        /// Removes every entry line of the given receipt in one delete request.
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
        /// Höchste Belegnummer der Firma.
        /// </summary>
        public async Task<int> GetLastBelegNr()
        {
            // An empty result gives 0, so a caller that adds one gets 1 for a company's first
            // receipt.
            await databaseSupabase.EnsureSessionValidAsync();
            // Sorting by belegnr descending with Limit(1) fetches only the single highest number
            // rather than all receipts.
            var last = await databaseSupabase.Client.From<BelegModel>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("belegnr", Ordering.Descending)
                .Limit(1)
                .Get();
            if (last?.Models == null || last.Models.Count == 0)
                return 0;
            return Convert.ToInt32(last.Models[0].BelegNr);
        }

        /// <summary>
        /// Matches the line by Id only and replaces it with the given object.
        /// </summary>
        public async Task<BelegEntryLine> UpdateBelegEntryLineAsync(BelegEntryLine selected)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client.From<BelegEntryLine>().Where(x => x.Id == selected.Id).Update(selected);
            return result.Model;
        }

        /// <summary>
        /// Deletes one entry line by its Id, without a company filter.
        /// </summary>
        public async Task DeleteBelegEntryLineAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
               .From<BelegEntryLine>()
            .Where(x => x.Id == id)
            .Delete();
        }

        /// <summary>
        /// Picks the target row in a fixed order: a usable id hint, then model.Id, then an existing
        /// row with the same BelegNr in the company, and otherwise an insert. With hint "42" and
        /// model.Id 7, row 42 is updated and model.Id becomes 42.
        /// </summary>
        public async Task<BelegModel> UpsertBelegAsync(BelegModel model, string? aiJson = null, string? supabaseIdHint = null)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            model.FirmaId = databaseSupabase.FirmenModel.Id;

            // The hint counts only if it parses as a positive int. Values such as "abc", "0" or
            // "-3" fall through to the later cases.
            if (!string.IsNullOrWhiteSpace(supabaseIdHint) && int.TryParse(supabaseIdHint, out var hintId) && hintId > 0)
            {
                // model.Id is changed to the hint so the caller's model points at the row that was
                // actually updated.
                model.Id = hintId;

                var updHint = await databaseSupabase.Client.From<BelegModel>()
                    .Where(x => x.Id == hintId && x.FirmaId == model.FirmaId)
                    .Update(SupabaseRepository.EingangbuchKalendertage.FuerSchreiben(model));

                return updHint.Model;
            }

            // A known positive Id means the row exists, so it is updated in place within the
            // company.
            if (model.Id > 0)
            {
                var upd = await databaseSupabase.Client.From<BelegModel>()
                    .Where(x => x.Id == model.Id && x.FirmaId == model.FirmaId)
                    .Update(SupabaseRepository.EingangbuchKalendertage.FuerSchreiben(model));

                return upd.Model;
            }

            // With no id, an existing receipt with the same number in the company is looked up. A
            // BelegNr of 0 or less never matches, so such models are inserted.
            var existing = await FindByFirmaAndBelegNrAsync(model.FirmaId, model.BelegNr);
            if (existing != null)
            {
                // Taking over the existing Id makes a repeated upsert with the same BelegNr update
                // that row instead of inserting a second one.
                model.Id = existing.Id;

                var upd = await databaseSupabase.Client.From<BelegModel>()
                    .Where(x => x.Id == model.Id && x.FirmaId == model.FirmaId)
                    .Update(SupabaseRepository.EingangbuchKalendertage.FuerSchreiben(model));

                return upd.Model;
            }

            // Every other case ends in an insert, again with the payload prepared by
            // FuerSchreiben.
            var ins = await databaseSupabase.Client.From<BelegModel>().Insert(SupabaseRepository.EingangbuchKalendertage.FuerSchreiben(model));
            return ins.Model;
        }

        /// <summary>
        /// Has no session check of its own; its only caller here, UpsertBelegAsync, has already run
        /// one. A number of 0 or less returns null without a query.
        /// </summary>
        private async Task<BelegModel?> FindByFirmaAndBelegNrAsync(long firma_id, int belegNr)
        {
            if (belegNr <= 0) return null;

            var res = await databaseSupabase.Client.From<BelegModel>()
                .Where(x => x.FirmaId == firma_id && x.BelegNr == belegNr)
                .Limit(1)
                .Get();

            return res?.Models?.Count > 0 ? res.Models[0] : null;
        }

        /// <summary>
        /// Returns the first receipt of the active company linked to the document, or null when
        /// there is none.
        /// </summary>
        public async Task<BelegModel?> GetBelegByDokumentIdAsync(int value)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client.From<BelegModel>()
                .Where(x => x.DokumentId == value && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Limit(1)
                .Get();

            return result?.Models?.Count > 0 ? result.Models[0] : null;
        }
        /// <summary>
        /// Belege eines Belegtyps ab einem Datum, die einem Dokument zugeordnet sind,
        /// aber keine hinterlegte Datei (<c>BelegUrls</c>) haben.
        /// </summary>
        public async Task<System.Collections.Generic.IReadOnlyList<BelegModel>> GetRechnungsSpiegelOhneDateiAsync(DateTime seit)
        {
            // The company id is read once and used on every page of the keyset loader.
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();
            // The cut-off date is formatted with the invariant culture as yyyy-MM-dd, so the
            // server compares plain date text whatever the local culture.
            string ab = seit.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // belegtyp is stored as the numeric enum value, so the filter compares with
            // (int)Belegtyp.Einnahme.
            int einnahme = (int)Belegtyp.Einnahme;

            // Keyset paging: each page asks for Ids greater than the last Id of the previous page,
            // in ascending order, with up to 500 rows. The selector x => x.Id tells the loader
            // which key to carry forward.
            var belege = await ExportSeitenLader.LadeAlleAsync(
                async letzteId =>
                {
                    var seite = await databaseSupabase.Client.From<BelegModel>()
                        .Select("id, dokumentid, rechnungsdatum, \"BelegUrls\"")
                        .Where(x => x.FirmaId == firmaId)
                        .Filter("belegtyp", Operator.Equals, einnahme)
                        .Filter("dokumentid", Operator.GreaterThan, 0)
                        .Filter("rechnungsdatum", Operator.GreaterThanOrEqual, ab)
                        .Where(x => x.Id > letzteId)
                        .Order(x => x.Id, Ordering.Ascending)
                        .Range(0, 499)
                        .Get();
                    return seite.Models;
                },
                x => x.Id);

            // The server already filters on dokumentid > 0; the in-memory step also keeps only
            // receipts whose BelegUrls is null, empty or whitespace, which the query does not
            // check.
            return belege
                .Where(b => b.DokumentId > 0 && string.IsNullOrWhiteSpace(b.BelegUrls))
                .ToList();
        }

        /// <summary>
        /// Returns null when no receipt of the active company has that id.
        /// </summary>
        public async Task<BelegModel> GetBelegIDByIdAsync(int value)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client.From<BelegModel>()
                .Where(x => x.Id == value && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Limit(1)
                .Get();
            return result?.Models?.Count > 0 ? result.Models[0] : null;
        }

        /// <summary>
        /// Has no session check and does not take the company from FirmenModel when firma_id is
        /// given and positive.
        /// </summary>
        public async Task<BelegModel?> GetByFileNameAsync(
            string fileName,
            int? firma_id = null,
            Guid? userId = null,
            CancellationToken ct = default)
        {
            // Nur der Dateiname ohne Pfad, an den Rändern beschnitten.
            if (string.IsNullOrWhiteSpace(fileName))
                return null;
            // Any directory part is dropped and the edges are trimmed, so "scans/eingang/ a.pdf "
            // is looked up as "a.pdf".
            fileName = Path.GetFileName(fileName).Trim();

            var query = databaseSupabase.Client
                .From<BelegModel>()
                .Select("*")
                .Filter("file_name", Operator.Equals, fileName)
                .Limit(1);

            // A missing or non-positive firma_id falls back to the active company, so the query
            // always has a company filter.
            int firma_idUseValue = (firma_id.HasValue && firma_id.Value > 0)
                ? firma_id.Value
                : databaseSupabase.FirmenModel.Id;
            query = query.Filter("firma_id", Operator.Equals, firma_idUseValue);

            // The user filter is added only for a non-empty Guid. Otherwise receipts of any user
            // in the company match.
            if (userId.HasValue && userId.Value != Guid.Empty)
                query = query.Filter("UserId", Operator.Equals, userId.Value);

            // Ein Postgrest-Fehler gilt als "nicht gefunden".
            try
            {
                // Only PostgrestException becomes null. Other exceptions, including cancellation
                // through ct, reach the caller.
                var response = await query.Get(ct);
                return response?.Models?.FirstOrDefault();
            }
            catch (Supabase.Postgrest.Exceptions.PostgrestException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returning = Representation asks the server to send the stored row back, so the generated
        /// Id and any BelegNr assigned by the server are available to EnsureRemoteBelegIdAsync.
        /// </summary>
        public async Task<BelegModel> AddBelegAsync(BelegModel model, CancellationToken ct = default)
        {
            var response = await databaseSupabase.Client
                .From<BelegModel>()
                .Insert(SupabaseRepository.EingangbuchKalendertage.FuerSchreiben(model), new Supabase.Postgrest.QueryOptions { Returning = Supabase.Postgrest.QueryOptions.ReturnType.Representation }, ct);

            // If the response has no row, this returns null despite the non-null return type;
            // EnsureRemoteBelegIdAsync checks for that.
            return response.Models.FirstOrDefault()!;
        }
        /// <summary>
        /// Limited to the active company. When nothing matches it returns null, which
        /// ReloadBelegWithLinesAsync turns into an exception.
        /// </summary>
        public async Task<BelegModel> GetBelegByIdAsync(int id, CancellationToken ct = default)
        {
            var response = await databaseSupabase.Client
                .From<BelegModel>()
                .Select("*") // gesamter Beleg
                .Filter("id", Operator.Equals, id)
                .Filter("firma_id", Operator.Equals, databaseSupabase.FirmenModel.Id)
                .Limit(1)
                .Get(ct);

            return response.Models.FirstOrDefault()!;
        }
        /// <summary>
        /// The server orders the lines by position ascending. There is no company filter because
        /// the lines are found through the receipt id.
        /// </summary>
        public async Task<List<BelegEntryLine>> GetEntryLinesByBelegIdAsync(int eingangbuchId, CancellationToken ct = default)
        {
            var response = await databaseSupabase.Client
                .From<BelegEntryLine>()
                .Select("*")
                .Filter("eingangbuch_id", Operator.Equals, eingangbuchId)
                .Order("position", Ordering.Ascending)
                .Get(ct);

            return response.Models.ToList();
        }

        /// <summary>
        /// Sends all lines in one insert request. Null or empty input returns an empty array
        /// without contacting the server.
        /// </summary>
        public async Task<IReadOnlyList<BelegEntryLine>> AddBelegEntryLinesBulkAsync(
            IEnumerable<BelegEntryLine> lines, CancellationToken ct = default)
        {
            var liste = lines?.ToList() ?? new List<BelegEntryLine>();
            if (liste.Count == 0)
                return Array.Empty<BelegEntryLine>();

            var response = await databaseSupabase.Client.From<BelegEntryLine>()
                .Insert(liste);
            return response.Models;
        }

        /// <summary>
        /// Legt den Beleg an, falls er noch keine Id hat, und übernimmt Id und ggf. BelegNr
        /// aus dem gespeicherten Datensatz.
        /// </summary>
        public async Task<int> EnsureRemoteBelegIdAsync(BelegModel m, CancellationToken ct = default)
        {
            // A null model is rejected before any request.
            if (m is null) throw new ArgumentNullException(nameof(m));

            // A positive Id means the receipt is already stored, so it is returned without a
            // request.
            if (m.Id > 0)
                return m.Id;

            // Uses the insert overload that returns the stored row, so the new Id is known at
            // once.
            var saved = await AddBelegAsync(m, ct);
            if (saved is null || saved.Id <= 0)
                throw new InvalidOperationException("Insert Beleg fehlgeschlagen (keine Id).");

            m.Id = saved.Id;
            // A server-assigned number is taken only if the local model has none. Local 0 with
            // saved 17 becomes 17; local 12 stays 12.
            if (m.BelegNr <= 0 && saved.BelegNr > 0)
                m.BelegNr = saved.BelegNr;

            return m.Id;
        }

        /// <summary>
        /// Liest Kopf und Positionszeilen eines Belegs neu und überträgt sie in das lokale Modell.
        /// </summary>
        public async Task<BelegModel> ReloadBelegWithLinesAsync(int belegId, BelegModel local, CancellationToken ct = default)
        {
            // The header is read first, and a missing receipt throws before the lines are
            // requested.
            var header = await GetBelegByIdAsync(belegId, ct)
                         ?? throw new InvalidOperationException($"Beleg {belegId} nicht gefunden.");
            var lines = await GetEntryLinesByBelegIdAsync(belegId, ct);

            // Only these header fields are refreshed. Every other property of the local model
            // keeps its current value.
            local.BelegNr = header.BelegNr;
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
            local.FileName = header.FileName;
            local.BelegUrls = header.BelegUrls;
            // The local lines are replaced rather than merged, so lines deleted on the server
            // disappear locally. They are sorted by Position again in memory.
            local.EntryLines.Clear();
            foreach (var l in lines.OrderBy(l => l.Position))
                local.EntryLines.Add(l);

            // Returns the same instance that was passed in, now updated.
            return local;
        }

        /// <summary>
        /// Sucht einen gespeicherten Beleg nach fachlichen Schlüsseln (Firma, externe Nummer,
        /// Partnername, Ort, Straße, Land, Belegtyp). Sind weder Nummer noch Partnerangaben
        /// vorhanden, wird nicht gesucht. Vergleich: getrimmt, Mehrfachleerzeichen verdichtet,
        /// ohne Beachtung der Groß-/Kleinschreibung.
        /// </summary>
        public async Task<BelegModel?> FindExistingByKeysAsync(
            int firma_id, string? name, string? ort, string? strasse, string? land,
            string belegNr, Belegtyp belegTyp, CancellationToken ct = default)
        {
            // The session is checked even though the company comes from the firma_id argument and
            // not from FirmenModel.
            await databaseSupabase.EnsureSessionValidAsync();

            // ihk turns "  Muster   GmbH " into "Muster GmbH", so extra spaces in stored or given
            // values do not break the comparison. belegNr is not normalised.
            var nName = ihk(name);
            var nOrt = ihk(ort);
            var nStrasse = ihk(strasse);
            var nLand = ihk(land);

            // With no number and no partner data there is nothing to narrow the search, so null is
            // returned without a query.
            if (string.IsNullOrWhiteSpace(belegNr)
                && string.IsNullOrWhiteSpace(nName)
                && string.IsNullOrWhiteSpace(nOrt)
                && string.IsNullOrWhiteSpace(nStrasse)
                && string.IsNullOrWhiteSpace(nLand))
                return null;

            var q = databaseSupabase.Client
                .From<BelegModel>()
                .Select("*")
                .Filter("firma_id", Operator.Equals, firma_id);

            if (!string.IsNullOrWhiteSpace(belegNr))
                q = q.Filter("externeRechnungsNr", Operator.Equals, belegNr);

            // ILike without wildcards compares without case on the server, but characters such as
            // % or _ inside a name act as wildcards there. The exact checks below make up for
            // that.
            if (!string.IsNullOrWhiteSpace(nName))
                q = q.Filter("zahlungsempfaengerName", Operator.ILike, nName);
            if (!string.IsNullOrWhiteSpace(nOrt))
                q = q.Filter("zahlungsempfaengerOrt", Operator.ILike, nOrt);
            if (!string.IsNullOrWhiteSpace(nStrasse))
                q = q.Filter("zahlungsempfaengerStrasse", Operator.ILike, nStrasse);
            if (!string.IsNullOrWhiteSpace(nLand))
                q = q.Filter("LandKey", Operator.ILike, nLand);

            // The receipt type is always part of the filter, so an income and an expense receipt
            // with the same keys never match each other.
            q = q.Filter("belegtyp", Operator.Equals, (int)belegTyp);

            // Only one candidate row is fetched; the checks below decide whether it counts as a
            // match.
            var response = await q.Limit(1).Get(ct);
            var found = response.Models.FirstOrDefault();
            if (found is null) return null;

            // The external number must match exactly, case-sensitive and untrimmed, unlike the
            // partner fields.
            if (!string.IsNullOrWhiteSpace(belegNr) && found.ExterneRechnungsNr != belegNr)
                return null;
            if (!string.IsNullOrWhiteSpace(nName))
            {
                if (!ihl(found.ZahlungsempfaengerName, nName)) return null;
            }
            if (!string.IsNullOrWhiteSpace(nOrt))
            {
                if (!ihl(found.ZahlungsempfaengerOrt, nOrt)) return null;
            }
            if (!string.IsNullOrWhiteSpace(nStrasse))
            {
                if (!ihl(found.ZahlungsempfaengerStrasse, nStrasse)) return null;
            }
            if (!string.IsNullOrWhiteSpace(nLand))
            {
                // When the receipt has no ZahlungsempfaengerLandKey, its LieferlandKey is compared
                // with the given country instead.
                if (!ihl(found.ZahlungsempfaengerLandKey ?? found.LieferlandKey, nLand)) return null;
            }

            return found;
        }

        /// <summary>
        /// Belege eines Partners seit einem Datum, nach Rechnungsdatum absteigend und mit Obergrenze.
        /// </summary>
        public async Task<List<BelegModel>> GetBelegeByPartnerAsync(
            string partnerName,
            DateTime seit,
            int limit = 60,
            CancellationToken ct = default)
        {
            // A blank partner name returns an empty list without a session check or request.
            if (string.IsNullOrWhiteSpace(partnerName))
                return new List<BelegModel>();

            await databaseSupabase.EnsureSessionValidAsync();

            // Whitespace runs are collapsed so the ILike filter sees the same form that ihk
            // produces.
            var name = Regex.Replace(partnerName.Trim(), @"\s+", " ");
            var response = await databaseSupabase.Client.From<BelegModel>()
                .Select("*")
                .Filter("firma_id", Operator.Equals, databaseSupabase.FirmenModel.Id)
                .Filter("zahlungsempfaengerName", Operator.ILike, name)
                .Filter("rechnungsdatum", Operator.GreaterThanOrEqual, seit.ToString("yyyy-MM-dd"))
                .Order("rechnungsdatum", Ordering.Descending)
                .Limit(limit)
                .Get(ct);
            return response?.Models?.ToList() ?? new List<BelegModel>();
        }

        /// <summary>
        /// Null or whitespace becomes an empty string. Otherwise the edges are trimmed and every
        /// run of whitespace, including tabs and line breaks, becomes one space.
        /// </summary>
        internal static string ihk(string? s) =>
            string.IsNullOrWhiteSpace(s) ? string.Empty : Regex.Replace(s.Trim(), @"\s+", " ");

        /// <summary>
        /// Both sides are normalised with ihk and compared ordinally without case, so null and "  "
        /// count as equal.
        /// </summary>
        internal static bool ihl(string? a, string? b) =>
            string.Equals(ihk(a), ihk(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs two full reads: every receipt of the company, paged through
        /// GetEingangRechnungsAsync, and then the whole line table, which is filtered in memory
        /// against those receipt ids.
        /// </summary>
        public async Task<ObservableCollection<BelegEntryLine>> GetEntryLinesAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Only lines of the company's own receipts are returned.
            var belegIds = (await GetEingangRechnungsAsync()).Select(b => b.Id).ToHashSet();
            var result = await databaseSupabase.Client.From<BelegEntryLine>().Get();
            return new ObservableCollection<BelegEntryLine>(result.Models.Where(l => belegIds.Contains(l.EingangbuchId)));
        }


        /// <summary>
        /// Non-positive and duplicate ids are dropped. If none are left, an empty dictionary is
        /// returned without a request.
        /// </summary>
        public async Task<Dictionary<long, BelegLight>> GetBelegLightByIdsAsync(IEnumerable<long> belegIds)
        {
            var ids = belegIds
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (ids.Count == 0)
                return new Dictionary<long, BelegLight>();

            // The ids are converted to int for the in filter because the receipt Id is compared as
            // int.
            var intIds = ids.Select(x => (int)x).ToList();

            // One request with only the listed columns; every id is passed in a single in filter.
            var response = await databaseSupabase.Client.From<BelegModel>()
                .Select("id, belegnr, externeRechnungsNr, rechnungsdatum, belegtyp, "
                      + "\"zahlungsempfaengerName\", \"LandKey\", ustIdNummer, \"IstStorniert\", netto, ust, "
                      + "brutto, steuersatzprozent, \"BezahltBetrag\", \"OffenerBetrag\", bezahlt, "
                      + "\"FaelligAm\", zahlungsdatum, \"ZahlungsArt\", \"SkontoProzent\", \"SkontoTage\", "
                      + "\"Iban\", kategorie, sachkonto, gegenkonto, kostenstelle1, geldkonto, "
                      + "\"IstZuPruefen\", erstelltdatum, \"BelegVorhanden\", file_name, \"EinkaufBestellungId\", "
                      + "wirtschaftsgut, \"IstWiederkehrend\", archiviert")
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("id", Operator.In, intIds)
                .Get();

            var dictionary = new Dictionary<long, BelegLight>();

            foreach (var beleg in response.Models)
            {
                // AusBeleg may return null. Those receipts are left out, so the dictionary can
                // lack keys for ids that exist.
                var light = BelegLight.AusBeleg(beleg);
                if (light is not null)
                {
                    dictionary[beleg.Id] = light;
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Reads every receipt of the company linked to the document and returns the first, or
        /// null.
        /// </summary>
        public async Task<BelegModel?> GetRechnungseingangsbuchByDokumentIdAsync(int dokumentId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var beleg = await databaseSupabase.Client.From<BelegModel>()
                .Where(x => x.DokumentId == dokumentId && x.FirmaId == databaseSupabase.FirmenModel.Id).Get();
            return beleg.Models.FirstOrDefault();
        }


        /// <summary>
        /// Löscht einen Beleg der eigenen Firma samt Zahlungseingängen und Entry-Zeilen.
        /// </summary>
        public async Task DeleteBelegAsync(int id)
        {
            // The company id is read once and used for both the ownership check and the final
            // delete.
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.FirmenModel.Id;

            // Nur Belege im eigenen Bestand löschen.
            var result = await databaseSupabase.Client.From<BelegModel>()
                .Select("id")
                .Where(x => x.Id == id && x.FirmaId == firmaId)
                .Get();

            // If the receipt is not in the company's data, the method returns without deleting
            // anything, and no payments or lines are touched.
            if (result?.Models == null || result.Models.Count == 0)
                return;

            // Payments are deleted one at a time through DeleteZahlungseingangAsync, so each
            // deletion also reaches the ledger writer when one is set.
            var zuLoeschen = await GetZahlungseingaengeByBelegIdAsync(id);
            foreach (var z in zuLoeschen)
            {
                await DeleteZahlungseingangAsync(z.Id);
            }

            // Payments and lines are removed before the receipt row so that none remain pointing
            // at a deleted receipt. A failure partway leaves the earlier deletions in place.
            await DeleteEntryBelegByEingangsbuchIdAsync(id);

            await databaseSupabase.Client
                .From<BelegModel>()
                .Where(x => x.Id == id && x.FirmaId == firmaId)
                .Delete();
        }

        /// <summary>
        /// Same query as GetLastBelegNr: the highest belegnr of the company, or 0 when it has no
        /// receipts.
        /// </summary>
        public async Task<int> GetLastBelegNrAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client.From<BelegModel>().Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id).Order("belegnr", Ordering.Descending).Limit(1).Get();
            if (result?.Models == null || result.Models.Count == 0)
                return 0;

            return Convert.ToInt32(result.Models[0].BelegNr);
        }

        /// <summary>
        /// Returns null when the receipt is missing or belongs to another company.
        /// </summary>
        public async Task<BelegModel?> GetBelegByIdAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client
              .From<BelegModel>()
              .Where(x => x.Id == id && x.FirmaId == databaseSupabase.FirmenModel.Id)
              .Limit(1)
              .Get();

            return result?.Models?.Count > 0 ? result.Models[0] : null;
        }

        /// <summary>
        /// Always throws NotSupportedException; categories are deleted here through
        /// DeleteKategorie.
        /// </summary>
        public Task DeleteKategorieAsync(int id)
        {
            throw new NotSupportedException("DeleteKategorieAsync wird in diesem Repository nicht unterstützt.");
        }

        /// <summary>
        /// Removes all lines of the receipt; DeleteBelegAsync calls it before deleting the receipt
        /// row.
        /// </summary>
        public async Task DeleteEntryBelegByEingangsbuchIdAsync(int eingangbuchId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<BelegEntryLine>()
                .Where(x => x.EingangbuchId == eingangbuchId)
                .Delete();
        }

        /// <summary>
        /// Always throws NotSupportedException, so callers must not use this repository for
        /// row-version change tracking.
        /// </summary>
        public Task<IReadOnlyList<BelegModel>> GetChangedSinceRowVerAsync(byte[] lastRowVer, int firmaId, CancellationToken ct = default)
        {
            throw new NotSupportedException("GetChangedSinceRowVerAsync wird in diesem Repository nicht unterstützt.");
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public Task<IReadOnlyList<int>> GetIdsAsync(int firmaId, CancellationToken ct = default)
        {
            throw new NotSupportedException("GetIdsAsync wird in diesem Repository nicht unterstützt.");
        }

        /// <summary>
        /// The company's accounts come back sorted by the Nummer column, ascending.
        /// </summary>
        public async Task<ObservableCollection<EurKonto>> GetEurKontenAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client.From<EurKonto>().Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id).Order("Nummer", Ordering.Ascending).Get();
            return new ObservableCollection<EurKonto>(result.Models);
        }

        public async Task<ZahlungseingangModel> AddZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // The payment is always filed under the active company, whatever FirmaId the caller
            // set.
            zahlung.FirmaId = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client
                .From<ZahlungseingangModel>()
                .Insert(zahlung);

            // Falls ein Ledger-Schreiber eingerichtet ist, die neue Zahlung dorthin spiegeln.
            var schreiber = databaseSupabase.ZahlungsledgerSchreiber;
            // The ledger writer runs only after a successful insert that returned a row. If
            // mirroring fails, the payment is already stored.
            if (schreiber is not null && response.Model is not null)
                await schreiber.SpiegleAnlageAsync(response.Model);

            return response.Model;
        }

        /// <summary>
        /// Aktualisiert eine Zahlung und spiegelt die Änderung an den Ledger-Schreiber, falls vorhanden.
        /// </summary>
        public async Task<ZahlungseingangModel> UpdateZahlungseingangAsync(ZahlungseingangModel zahlung)
        {
            // Session check first, then the company id is written into the payload and also used
            // in the filter.
            await databaseSupabase.EnsureSessionValidAsync();

            zahlung.FirmaId = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client
                .From<ZahlungseingangModel>()
                    .Where(x => x.Id == zahlung.Id && x.FirmaId == databaseSupabase.FirmenModel.Id)
                    .Update(zahlung);

            var schreiber = databaseSupabase.ZahlungsledgerSchreiber;
            // If the update returns no row, the submitted object is mirrored instead, so the
            // ledger writer is always called when it is set.
            if (schreiber is not null)
                await schreiber.SpiegleAenderungAsync(response.Model ?? zahlung);

            return response.Model;
        }

        /// <summary>
        /// Deletes by id within the active company and then mirrors the deletion. The mirror call
        /// runs even when no row matched.
        /// </summary>
        public async Task DeleteZahlungseingangAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<ZahlungseingangModel>()
                .Where(x => x.Id == id && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Delete();

            var schreiber = databaseSupabase.ZahlungsledgerSchreiber;
            if (schreiber is not null)
                await schreiber.SpiegleLoeschungAsync(id);
        }

        /// <summary>
        /// Zahlungen zu einem Beleg, nach Zahlungsdatum aufsteigend.
        /// </summary>
        public async Task<ObservableCollection<ZahlungseingangModel>> GetZahlungseingaengeByBelegIdAsync(int eingangbuchId)
        {
            // Filtered on both the receipt id and the company, so payments of another company's
            // receipt with the same id are excluded.
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client.From<ZahlungseingangModel>()
                .Where(x => x.EingangbuchId == eingangbuchId && x.FirmaId == databaseSupabase.FirmenModel.Id).Order("zahlungsdatum", Ordering.Ascending).Get();
            return new ObservableCollection<ZahlungseingangModel>(result.Models);
        }

        /// <summary>
        /// Jüngste Zahlungen über alle Belege der Firma.
        /// </summary>
        public async Task<List<ZahlungseingangModel>> GetLetzteZahlungseingaengeAsync(int limit = 15)
        {
            // Returns the newest payments of the company, 15 by default; the limit is passed on as
            // given.
            await databaseSupabase.EnsureSessionValidAsync();
            var result = await databaseSupabase.Client.From<ZahlungseingangModel>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("zahlungsdatum", Ordering.Descending)
                .Limit(limit)
                .Get();
            return result.Models;
        }

        /// <summary>
        /// Belegzugeordnete Zahlungen im Zeitraum für den Abgleich. Abgefragt wird mit einem
        /// Tag Rand auf beiden Seiten, gefiltert wird danach genau auf den Zeitraum.
        /// </summary>
        public async Task<IReadOnlyList<ZahlungFuerAbgleich>> GetZahlungenFuerAbgleichAsync(DateTime von, DateTime bis)
        {
            // Both bounds are cut to calendar days. A reversed range returns an empty list before
            // the session check.
            var vonTag = von.Date;
            var bisTag = bis.Date;
            if (bisTag < vonTag)
                return Array.Empty<ZahlungFuerAbgleich>();

            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.FirmenModel.Id;
            // One day is subtracted from the start unless it is already DateTime.MinValue, which
            // keeps AddDays within range. A range from day 10 to day 20 of a month queries from
            // day 9.
            string vonText = (vonTag > DateTime.MinValue.Date ? vonTag.AddDays(-1) : vonTag)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The upper bound is two days after bis and is used with LessThan, so for day 20 the
            // query stops before day 22. Near DateTime.MaxValue it is capped to avoid an overflow
            // in AddDays.
            string bisText = (bisTag < DateTime.MaxValue.Date.AddDays(-2) ? bisTag.AddDays(2) : DateTime.MaxValue.Date)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            var alle = new List<ZahlungFuerAbgleich>();
            int start = 0;
            // Offset paging with 1000 rows per page, ordered by Id so the ranges stay stable. The
            // loop ends on the first empty page.
            const int seite = 1000;

            while (true)
            {
                // Only payments linked to a receipt (EingangbuchId > 0) are selected, and only the
                // five columns the comparison record needs.
                var result = await databaseSupabase.Client.From<ZahlungseingangModel>()
                    .Select("id, eingangbuch_id, zahlungsdatum, betrag, external_reference_key")
                    .Where(x => x.FirmaId == firmaId && x.EingangbuchId > 0)
                    .Filter("zahlungsdatum", Operator.GreaterThanOrEqual, vonText)
                    .Filter("zahlungsdatum", Operator.LessThan, bisText)
                    .Order(x => x.Id, Ordering.Ascending)
                    .Range(start, start + seite - 1)
                    .Get();

                int anzahl = result.Models.Count;
                if (anzahl == 0)
                    break;

                // The wider server window is narrowed to the exact calendar days in memory, so a
                // payment on day 9 or day 21 is dropped here.
                alle.AddRange(
                    result.Models
                        .Where(z => z.EingangbuchId > 0 &&
                                     z.Zahlungsdatum.Date >= vonTag &&
                                     z.Zahlungsdatum.Date <= bisTag)
                        .Select(z => new ZahlungFuerAbgleich(
                            z.Id,
                            z.EingangbuchId,
                            z.Zahlungsdatum,
                            z.Betrag,
                            z.ExternalReferenceKey)));

                start += anzahl;
            }

            // The result is sorted by payment date and then by Id, so payments on the same date
            // keep a fixed order.
            return alle
                .OrderBy(z => z.Zahlungsdatum)
                .ThenBy(z => z.Id)
                .ToList();
        }

        /// <summary>
        /// Übersicht der Zahlungseingänge der Firma mit Beleg-, Dokument- und Benutzerangaben,
        /// nach Zahlungsdatum absteigend.
        /// </summary>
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
            // All filters below add to a query that always starts with the company restriction.
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.FirmenModel.Id;

            var abfrage = databaseSupabase.Client.From<ZahlungseingangModel>()
                .Where(x => x.FirmaId == firmaId);

            if (von.HasValue)
            {
                // Only the date part of von is used, so the range starts at midnight.
                var vonDate = von.Value.Date;
                abfrage = abfrage.Where(x => x.Zahlungsdatum >= vonDate);
            }

            if (bis.HasValue)
            {
                // bis is moved to the last tick of its day, so a bis at any time of day includes
                // every payment on that date.
                var bisDate = bis.Value.Date.AddDays(1).AddTicks(-1);
                abfrage = abfrage.Where(x => x.Zahlungsdatum <= bisDate);
            }

            if (bankverbindungId.HasValue)
            {
                int bankId = bankverbindungId.Value;
                abfrage = abfrage.Where(x => x.FirmaBankverbindungId == bankId);
            }

            if (userId.HasValue)
            {
                var uid = userId.Value;
                abfrage = abfrage.Where(x => x.UserId == uid);
            }

            // A top of 0 or below falls back to 500.
            int limit = top <= 0 ? 500 : top;
            // With skip > 0 the server returns limit + skip rows and the skip happens in memory.
            // For top 50 and skip 100, 150 rows are fetched. The long arithmetic caps the sum at
            // int.MaxValue. The source and search filters run after this limit.
            var result = await abfrage
                .Order("zahlungsdatum", Ordering.Descending)
                .Limit(skip > 0 ? (int)Math.Min((long)limit + skip, int.MaxValue) : limit)
                .Get();

            var zahlungen = result.Models;
            if (zahlungen.Count == 0)
                return new List<ZahlungseingangUebersichtItem>();

            // Receipt ids from payments with EingangbuchId > 0, collected so the receipts can be
            // joined in memory.
            var belegIds = zahlungen
                .Where(z => z.EingangbuchId > 0)
                .Select(z => z.EingangbuchId)
                .Distinct()
                .ToHashSet();
            // Only positive document ids are kept, because a null or 0 DokumentId marks a payment
            // against an incoming receipt.
            var dokIds = zahlungen
                .Where(z => z.DokumentId.HasValue && z.DokumentId > 0)
                .Select(z => z.DokumentId!.Value)
                .Distinct()
                .ToHashSet();
            // Empty Guids are left out, so payments without a recorded user get no name lookup.
            var userIds = zahlungen
                .Select(z => z.UserId)
                .Where(g => g != Guid.Empty)
                .Distinct()
                .ToHashSet();

            var belegMap = new Dictionary<int, BelegModel>();
            // Blocks of 100 keep each `in` filter short.
            foreach (int[] teil in belegIds.Chunk(100))
            {
                // Each block reads only the company's receipts with those ids, and the Contains
                // check keeps only receipts that were asked for.
                var belege = await databaseSupabase.Client.From<BelegModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("id", Operator.In, teil.ToList())
                    .Get();
                foreach (var b in belege.Models.Where(b => belegIds.Contains(b.Id)))
                    belegMap[b.Id] = b;
            }

            var dokMap = new Dictionary<int, Dokument>();
            if (dokIds.Count > 0)
            {
                // Loads every document of the company in one request and keeps only the ids in
                // dokIds, with no in filter.
                var dokumente = await databaseSupabase.Client.From<Dokument>()
                    .Where(x => x.FirmaID == firmaId)
                    .Get();
                dokMap = dokumente.Models
                    .Where(d => dokIds.Contains(d.ID))
                    .ToDictionary(d => d.ID);
            }

            var userMap = new Dictionary<Guid, BenutzerFirma>();
            if (userIds.Count > 0)
            {
                var benutzer = await databaseSupabase.Client.From<BenutzerFirma>()
                    .Where(x => x.Firma_Id == firmaId)
                    .Get();
                // Reads all user links of the company. If a user appears more than once, the first
                // entry wins.
                userMap = benutzer.Models
                    .Where(u => userIds.Contains(u.User_Id))
                    .GroupBy(u => u.User_Id)
                    .ToDictionary(g => g.Key, g => g.First());
            }

            var liste = new List<ZahlungseingangUebersichtItem>(zahlungen.Count);
            foreach (var z in zahlungen)
            {
                // A positive DokumentId marks a payment on an outgoing invoice; everything else
                // counts as an incoming receipt.
                string quelle = z.DokumentId.HasValue && z.DokumentId.Value > 0
                    ? "Ausgangsrechnung"
                    : "Eingangsbeleg";
                string? belegNr = null;
                decimal? rechnungBrutto = null;
                string? partner = null;

                // The document has priority. If a DokumentId is set but not found, the receipt
                // lookup by EingangbuchId is used instead.
                if (z.DokumentId.HasValue && dokMap.TryGetValue(z.DokumentId.Value, out var dok))
                {
                    belegNr = dok.Nr.ToString();
                    rechnungBrutto = dok.Brutto;
                    // The partner is the company name suffix, or else first and last name joined
                    // with blanks skipped; an empty result becomes null.
                    partner = !string.IsNullOrWhiteSpace(dok.FirmenNameZusatz)
                        ? dok.FirmenNameZusatz
                        : string.Join(" ", new[] { dok.KundeVorname, dok.KundeNachname }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    if (string.IsNullOrWhiteSpace(partner))
                        partner = null;
                }
                else if (belegMap.TryGetValue(z.EingangbuchId, out var beleg))
                {
                    belegNr = beleg.BelegNr.ToString();
                    rechnungBrutto = beleg.Brutto;
                    partner = beleg.ZahlungsempfaengerName;
                }

                // The display name is first and last name when either exists, or else the user
                // name. Unknown users keep a null name but their Guid.
                string? erfasstVon = null;
                Guid? erfasstVonUserId = z.UserId == Guid.Empty ? null : z.UserId;
                if (erfasstVonUserId.HasValue && userMap.TryGetValue(erfasstVonUserId.Value, out var benutzerFirma))
                {
                    if (!string.IsNullOrWhiteSpace(benutzerFirma.Vorname) || !string.IsNullOrWhiteSpace(benutzerFirma.Nachname))
                    {
                        erfasstVon = string.Join(" ", new[] { benutzerFirma.Vorname, benutzerFirma.Nachname }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    }
                    else if (!string.IsNullOrWhiteSpace(benutzerFirma.Benutzername))
                    {
                        erfasstVon = benutzerFirma.Benutzername;
                    }
                }

                // EingangbuchId values of 0 or below are stored as null in the overview row.
                liste.Add(new ZahlungseingangUebersichtItem
                {
                    Id = z.Id,
                    Quelle = quelle,
                    DokumentId = z.DokumentId,
                    EingangbuchId = z.EingangbuchId <= 0 ? null : z.EingangbuchId,
                    Zahlungsdatum = z.Zahlungsdatum,
                    Betrag = z.Betrag,
                    Zahlungsart = z.Zahlungsart,
                    Bemerkung = z.Bemerkung,
                    BelegNr = belegNr,
                    Partner = partner,
                    RechnungBrutto = rechnungBrutto,
                    FirmaBankverbindungId = z.FirmaBankverbindungId,
                    PaypalKontoId = z.PaypalKontoId,
                    ErfasstVonUserId = erfasstVonUserId,
                    ErfasstVon = erfasstVon,
                    ErstelltAm = z.ErstelltAm,
                    ExternalReferenceKey = z.ExternalReferenceKey
                });
            }

            IEnumerable<ZahlungseingangUebersichtItem> gefiltert = liste;
            // The source filter ignores case. Any other value, including null, leaves the list
            // unfiltered.
            if (string.Equals(quelleFilter, "Ausgangsrechnung", StringComparison.OrdinalIgnoreCase))
            {
                gefiltert = gefiltert.Where(x => x.DokumentId.HasValue && x.DokumentId.Value > 0);
            }
            else if (string.Equals(quelleFilter, "Eingangsbeleg", StringComparison.OrdinalIgnoreCase))
            {
                // The complement of the check above: payments with no DokumentId or with a
                // non-positive one count as incoming receipts.
                gefiltert = gefiltert.Where(x => !x.DokumentId.HasValue || !(x.DokumentId.Value > 0));
            }
            // The search text matches as in the evaluated payment overview.
            if (!string.IsNullOrWhiteSpace(suchtext))
                gefiltert = gefiltert.Where(x => ZahlungUebersichtAuswertung.Passt(x, new ZahlungUebersichtAbfrage { Suchtext = suchtext }));

            // Skip is applied in memory after the source and search filters, so it counts rows of
            // the filtered list.
            if (skip > 0)
                gefiltert = gefiltert.Skip(skip);

            // The skip from the server limit is applied here, after filtering, so it counts rows
            // of the filtered list.
            return gefiltert.ToList();
        }

        /// <summary>
        /// Kennzahlen zur Zahlungsübersicht. Verrechnungen zählen nicht in Anzahlen und Summen;
        /// der offene Betrag je Rechnung ist Brutto abzüglich Korrekturen und Zahlungen.
        /// </summary>
        public async Task<ZahlungseingangUebersichtKpi> GetZahlungseingaengeUebersichtKpiAsync(
            DateTime? von = null,
            DateTime? bis = null,
            int? bankverbindungId = null,
            Guid? userId = null,
            string? suchtext = null,
            string? quelleFilter = null)
        {
            // Loads every matching payment with top int.MaxValue and skip 0, so the figures cover
            // the whole filtered set.
            var alle = await GetZahlungseingaengeUebersichtAsync(von, bis, bankverbindungId, userId, suchtext, int.MaxValue, quelleFilter, 0);
            var heute = DateTime.Today;
            var monatStart = new DateTime(heute.Year, heute.Month, 1);

            // Offset entries (IstVerrechnung) are left out of the counts and sums below, but
            // AnzahlGesamt and LetzteZahlung still include them.
            var echte = alle.Where(i => !i.IstVerrechnung).ToList();

            var kpi = new ZahlungseingangUebersichtKpi { AnzahlGesamt = alle.Count };
            kpi.AnzahlAusgang = echte.Count(i => i.DokumentId.HasValue);
            kpi.AnzahlEingang = echte.Count(i => !i.DokumentId.HasValue);
            kpi.SummeGesamt = echte.Sum(i => i.Betrag);
            kpi.SummeAusgang = echte.Where(i => i.DokumentId.HasValue).Sum(i => i.Betrag);
            kpi.SummeEingang = echte.Where(i => !i.DokumentId.HasValue).Sum(i => i.Betrag);
            // The month sum starts at the first day of the current month at midnight, by local
            // time.
            kpi.SummeMonat = echte.Where(i => i.Zahlungsdatum >= monatStart).Sum(i => i.Betrag);
            kpi.SummeHeute = echte.Where(i => i.Zahlungsdatum.Date == heute).Sum(i => i.Betrag);
            kpi.LetzteZahlung = alle.Count > 0 ? alle.Max(i => i.Zahlungsdatum) : default(DateTime?);

            // The grouping key has a prefix, D: for documents and B: for receipts, so document 5
            // and receipt 5 are not merged. Offen = gross minus corrections minus payments, never
            // below 0: gross 100, correction −10 and payment 60 give 30.
            var rechnungen = alle
                .Where(i => i.RechnungBrutto.HasValue)
                .GroupBy(i => i.DokumentId.HasValue
                    ? "D:" + i.DokumentId.Value
                    : "B:" + i.EingangbuchId.GetValueOrDefault())
                .Select(g => new
                {
                    Offen = Math.Max(0m,
                        g.First().RechnungBrutto!.Value
                        - g.Where(x => string.Equals(x.Zahlungsart, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase)).Sum(x => -x.Betrag)
                        - g.Where(x => !string.Equals(x.Zahlungsart, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Betrag))
                })
                .ToList();

            kpi.AnzahlBelege = rechnungen.Count;
            kpi.SummeOffen = rechnungen.Sum(b => b.Offen);
            // Amounts of half a cent or less count as paid, so rounding leftovers do not leave an
            // invoice open.
            kpi.AnzahlOffen = rechnungen.Count(b => b.Offen > 0.005m);
            kpi.AnzahlBezahlt = rechnungen.Count(b => b.Offen <= 0.005m);

            return kpi;
        }

        /// <summary>
        /// Ausgewertete Zahlungsübersicht. Ohne Filter und mit nur einer Zeile wird nur der jüngste
        /// Zahlungstag geladen; beim Weiterblättern wird die zuletzt geladene Menge wiederverwendet.
        /// </summary>
        public async Task<ZahlungUebersichtErgebnis> GetZahlungseingaengeUebersichtErgebnisAsync(
            ZahlungUebersichtAbfrage abfrage, int top, int skip, bool mitKennzahlen)
        {
            // A null query object is replaced by a default one, which has no filters and the
            // default sort.
            abfrage ??= new ZahlungUebersichtAbfrage();

            await databaseSupabase.EnsureSessionValidAsync();
            // GetFirmaIdOrThrow makes sure a company is set before any loading or cache check.
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();

            DateTime? von = abfrage.Von?.Date;
            DateTime? bis = abfrage.Bis?.Date;

            // The quick path needs exactly one row, no skip, no figures, no date range, no filter
            // and the default descending sort; only then does it load just the latest payment day
            // instead of the whole set.
            if (top == 1 && skip == 0 && !mitKennzahlen && !von.HasValue && !bis.HasValue
                && !ZahlungUebersichtAuswertung.HatFilter(abfrage)
                && abfrage.Sortierung == default(ZahlungUebersichtSortierung)
                && !abfrage.Aufsteigend)
            {
                var juengsterTag = await LadeJuengstenTagAsync(firmaId);
                // The latest day is evaluated with top 1 and skip 0, matching the conditions that
                // chose this path.
                return ZahlungUebersichtAuswertung.Auswerten(juengsterTag, abfrage, 1, 0, false, DateTime.Today);
            }

            List<ZahlungseingangUebersichtItem> menge;
            // The cache is reused only when paging onward (skip > 0) for the same company and date
            // range within five minutes. Filters in the query are not part of the key because
            // Auswerten applies them to the whole set.
            if (skip > 0
                && _uebersichtMenge is { } gecacht
                && gecacht.Firma == firmaId
                && gecacht.Von == von
                && gecacht.Bis == bis
                && DateTime.UtcNow - gecacht.Zeitpunkt < TimeSpan.FromMinutes(5))
            {
                menge = gecacht.Menge;
            }
            else
            {
                // A first page (skip 0) always reloads and replaces the cache, so paging starts
                // from fresh data.
                menge = await LadeUebersichtMengeAsync(firmaId, von, bis);
                _uebersichtMenge = (firmaId, von, bis, DateTime.UtcNow, menge);
            }

            return ZahlungUebersichtAuswertung.Auswerten(menge, abfrage, top, skip, mitKennzahlen, DateTime.Today);
        }

        /// <summary>
        /// Sums are taken from the loaded set only when there is no date range, because then every
        /// payment is already loaded; with a range they must be loaded separately.
        /// </summary>
        private async Task<List<ZahlungseingangUebersichtItem>> LadeUebersichtMengeAsync(int firmaId, DateTime? von, DateTime? bis)
        {
            var zahlungen = await LadeUebersichtZahlungenAsync(firmaId, von, bis);
            return await BaueUebersichtZeilenAsync(firmaId, zahlungen, !von.HasValue && !bis.HasValue);
        }

        private async Task<List<ZahlungseingangUebersichtItem>> LadeJuengstenTagAsync(int firmaId)
        {
            // One request fetches only the newest payment, whose date decides which day to load.
            var antwort = await databaseSupabase.WithAutoRetryAsync(() =>
                databaseSupabase.Client.From<ZahlungseingangModel>()
                    .Where(x => x.FirmaId == firmaId)
                    .Order(x => x.Zahlungsdatum, Ordering.Descending)
                    .Limit(1)
                    .Get());
            var letzte = antwort.Models.FirstOrDefault();
            if (letzte == null)
                return new List<ZahlungseingangUebersichtItem>();

            // Loads from the day before the newest payment with no upper bound, which also picks
            // up payments from that earlier day.
            var zahlungen = await LadeUebersichtZahlungenAsync(firmaId, letzte.Zahlungsdatum.Date.AddDays(-1), null);
            if (zahlungen.Count == 0)
                return new List<ZahlungseingangUebersichtItem>();

            // Only the latest calendar day in the loaded set is kept. Its sums are loaded
            // separately because the set does not hold every payment per invoice.
            var tag = zahlungen.Max(z => z.Zahlungsdatum.Date);
            return await BaueUebersichtZeilenAsync(
                firmaId,
                zahlungen.Where(z => z.Zahlungsdatum.Date == tag).ToList(),
                false);
        }

        /// <summary>
        /// Zahlungen im Zeitraum, seitenweise geladen. Die Abfrage nimmt einen Tag vorher und
        /// zwei Tage danach mit; gefiltert wird danach genau nach Kalendertag.
        /// </summary>
        private async Task<List<ZahlungseingangModel>> LadeUebersichtZahlungenAsync(int firmaId, DateTime? von, DateTime? bis)
        {
            // The query window is one day wider at the start and two days wider at the end than
            // the requested days; the exact filter comes after the load.
            DateTime? vonRand = von?.AddDays(-1);
            DateTime? bisRand = bis?.AddDays(2);

            // The retry wrapper gets the whole paged load as one operation, not individual pages.
            var alle = await databaseSupabase.WithAutoRetryAsync(() => ExportSeitenLader.LadeAlleAsync(
                async letzteId =>
                {
                    var abfrage = databaseSupabase.Client.From<ZahlungseingangModel>()
                        .Where(x => x.FirmaId == firmaId);
                    if (vonRand.HasValue)
                    {
                        var ab = vonRand.Value;
                        abfrage = abfrage.Where(x => x.Zahlungsdatum >= ab);
                    }
                    if (bisRand.HasValue)
                    {
                        var vor = bisRand.Value;
                        // The upper bound is exclusive. With bis on day 20 the query stops before
                        // day 22.
                        abfrage = abfrage.Where(x => x.Zahlungsdatum < vor);
                    }
                    var seite = await abfrage
                        .Where(x => x.Id > letzteId)
                        .Order(x => x.Id, Ordering.Ascending)
                        .Range(0, 499)
                        .Get();
                    return seite.Models;
                },
                x => x.Id));

            // Narrows to exact calendar days. For von day 10 and bis day 20, the query covers day
            // 9 up to before day 22, but only dates from 10 to 20 are kept.
            return alle
                .Where(z => (!von.HasValue || z.Zahlungsdatum.Date >= von.Value)
                         && (!bis.HasValue || z.Zahlungsdatum.Date <= bis.Value))
                .ToList();
        }

        private async Task<List<ZahlungseingangUebersichtItem>> BaueUebersichtZeilenAsync(
            int firmaId, List<ZahlungseingangModel> zahlungen, bool summenAusMenge)
        {
            // An empty payment list returns an empty list without any further request.
            if (zahlungen.Count == 0)
                return new List<ZahlungseingangUebersichtItem>();

            var dokIds = zahlungen
                .Where(z => z.DokumentId.HasValue && z.DokumentId.Value > 0)
                .Select(z => z.DokumentId!.Value)
                .Distinct()
                .ToList();
            // Receipt ids are taken only from payments without a positive DokumentId, so a payment
            // carrying both is joined through its document.
            var belegIds = zahlungen
                .Where(z => !(z.DokumentId.HasValue && z.DokumentId.Value > 0) && z.EingangbuchId > 0)
                .Select(z => z.EingangbuchId)
                .Distinct()
                .ToList();

            var dokMap = new Dictionary<int, Dokument>();
            // More than UebersichtBlockGrenze ids (400) triggers one keyset scan over all the
            // company's documents, filtered in memory. At 400 or fewer, blocks of 100 are queried
            // with an in filter, so 400 ids take four requests.
            if (dokIds.Count > UebersichtBlockGrenze)
            {
                var gesucht = dokIds.ToHashSet();
                var alleDokumente = await databaseSupabase.WithAutoRetryAsync(() => ExportSeitenLader.LadeAlleAsync(
                    async letzteId =>
                    {
                        var seite = await databaseSupabase.Client.From<Dokument>()
                            .Where(x => x.FirmaID == firmaId)
                            .Where(x => x.ID > letzteId)
                            .Order(x => x.ID, Ordering.Ascending)
                            .Range(0, 499)
                            .Get();
                        return seite.Models;
                    },
                    x => x.ID));
                foreach (var dok in alleDokumente.Where(d => gesucht.Contains(d.ID)))
                    dokMap[dok.ID] = dok;
            }
            else
            {
                // Each block of up to 100 ids is requested separately through the retry wrapper.
                for (int i = 0; i < dokIds.Count; i += 100)
                {
                    var teil = dokIds.Skip(i).Take(100).ToList();
                    var antwort = await databaseSupabase.WithAutoRetryAsync(() =>
                        databaseSupabase.Client.From<Dokument>()
                            .Where(x => x.FirmaID == firmaId)
                            .Filter("id", Operator.In, teil)
                            .Get());
                    foreach (var dok in antwort.Models)
                        dokMap[dok.ID] = dok;
                }
            }

            var belegMap = new Dictionary<int, BelegModel>();
            // Same choice as for documents: above 400 receipt ids the company's receipts are
            // scanned in full, otherwise they are read in blocks of 100.
            if (belegIds.Count > UebersichtBlockGrenze)
            {
                var gesucht = belegIds.ToHashSet();
                var alleBelege = await databaseSupabase.WithAutoRetryAsync(() => ExportSeitenLader.LadeAlleAsync(
                    async letzteId =>
                    {
                        var seite = await databaseSupabase.Client.From<BelegModel>()
                            .Where(x => x.FirmaId == firmaId)
                            .Where(x => x.Id > letzteId)
                            .Order(x => x.Id, Ordering.Ascending)
                            .Range(0, 499)
                            .Get();
                        return seite.Models;
                    },
                    x => x.Id));
                foreach (var beleg in alleBelege.Where(b => gesucht.Contains(b.Id)))
                    belegMap[beleg.Id] = beleg;
            }
            else
            {
                for (int i = 0; i < belegIds.Count; i += 100)
                {
                    var teil = belegIds.Skip(i).Take(100).ToList();
                    var antwort = await databaseSupabase.WithAutoRetryAsync(() =>
                        databaseSupabase.Client.From<BelegModel>()
                            .Where(x => x.FirmaId == firmaId)
                            .Filter("id", Operator.In, teil)
                            .Get());
                    foreach (var beleg in antwort.Models)
                        belegMap[beleg.Id] = beleg;
                }
            }

            Dictionary<int, ZahlungseingangAufteilung> dokSummen;
            Dictionary<int, ZahlungseingangAufteilung> belegSummen;
            // When the loaded payments are complete, the sums are built from them in memory.
            // Otherwise they are fetched per id over all dates.
            if (summenAusMenge)
            {
                dokSummen = UebersichtSummen(
                    zahlungen.Where(z => z.DokumentId.HasValue && z.DokumentId.Value > 0),
                    z => z.DokumentId.GetValueOrDefault());
                belegSummen = UebersichtSummen(
                    zahlungen.Where(z => z.EingangbuchId > 0),
                    z => z.EingangbuchId);
            }
            else
            {
                // The column name and the key selector must refer to the same field, because the
                // server filters on the column while the grouping uses the selector.
                dokSummen = await LadeUebersichtSummenAsync(firmaId, "dokument_id", dokIds, z => z.DokumentId.GetValueOrDefault());
                belegSummen = await LadeUebersichtSummenAsync(firmaId, "eingangbuch_id", belegIds, z => z.EingangbuchId);
            }

            var userIds = zahlungen
                .Select(z => z.UserId)
                .Where(g => g != Guid.Empty)
                .Distinct()
                .ToHashSet();
            var userMap = new Dictionary<Guid, BenutzerFirma>();
            if (userIds.Count > 0)
            {
                var benutzer = await databaseSupabase.WithAutoRetryAsync(() =>
                    databaseSupabase.Client.From<BenutzerFirma>()
                        .Where(x => x.Firma_Id == firmaId)
                        .Get());
                // TryAdd keeps the first user link per Guid, the same rule as GroupBy(...).First()
                // in the older overview.
                foreach (var u in benutzer.Models.Where(u => userIds.Contains(u.User_Id)))
                    userMap.TryAdd(u.User_Id, u);
            }

            // Rows are built from the payments, the lookup maps and the per-invoice sums; this
            // method only supplies the data.
            return ZahlungUebersichtZeilen.Baue(zahlungen, dokMap, belegMap, dokSummen, belegSummen, userMap);
        }

        /// <summary>
        /// Summen je Dokument bzw. Beleg über alle Zahlungen (nicht nur die im Zeitraum),
        /// in Blöcken von 100 Ids geladen.
        /// </summary>
        private async Task<Dictionary<int, ZahlungseingangAufteilung>> LadeUebersichtSummenAsync(
            int firmaId, string spalte, List<int> ids, Func<ZahlungseingangModel, int> schluessel)
        {
            // Covers every payment of each listed document or receipt, whatever its date, so
            // partial payments outside the range count toward the open amount.
            var ergebnis = new Dictionary<int, ZahlungseingangAufteilung>();
            for (int i = 0; i < ids.Count; i += 100)
            {
                var teil = ids.Skip(i).Take(100).ToList();
                // For each block of up to 100 ids, all matching payments are read in keyset pages
                // before the sums are computed.
                var buchungen = await databaseSupabase.WithAutoRetryAsync(() => ExportSeitenLader.LadeAlleAsync(
                    async letzteId =>
                    {
                        var seite = await databaseSupabase.Client.From<ZahlungseingangModel>()
                            .Where(x => x.FirmaId == firmaId)
                            .Filter(spalte, Operator.In, teil)
                            .Where(x => x.Id > letzteId)
                            .Order(x => x.Id, Ordering.Ascending)
                            .Range(0, 499)
                            .Get();
                        return seite.Models;
                    },
                    x => x.Id));
                // Results of the blocks are merged. A key appears in only one block because the
                // ids come in distinct.
                foreach (var (schluesselWert, aufteilung) in UebersichtSummen(buchungen, schluessel))
                    ergebnis[schluesselWert] = aufteilung;
            }

            return ergebnis;
        }

        /// <summary>
        /// Teilt die Buchungen je Schlüssel in Zahlungen und Rechnungskorrekturen auf.
        /// </summary>
        private static Dictionary<int, ZahlungseingangAufteilung> UebersichtSummen(
            IEnumerable<ZahlungseingangModel> buchungen, Func<ZahlungseingangModel, int> schluessel)
        {
            // One entry per key, with the sum of payments and the sum of corrections.
            var summen = new Dictionary<int, ZahlungseingangAufteilung>();
            foreach (var gruppe in buchungen.GroupBy(schluessel))
            {
                decimal bezahlt = 0m;
                decimal korrektur = 0m;
                foreach (var z in gruppe)
                {
                    // The payment type is compared without case. A correction is stored as a
                    // negative amount and added negated, so −15 becomes a correction of 15; every
                    // other type adds its amount to the paid sum.
                    if (string.Equals(z.Zahlungsart, "Rechnungskorrektur", StringComparison.OrdinalIgnoreCase))
                        korrektur += -z.Betrag;
                    else
                        bezahlt += z.Betrag;
                }
                summen[gruppe.Key] = new ZahlungseingangAufteilung(bezahlt, korrektur);
            }

            return summen;
        }

        /// <summary>
        /// Belege, zu denen Zahlungen über die Bankverbindung gebucht sind, nach Rechnungsdatum absteigend.
        /// </summary>
        public async Task<IReadOnlyList<BelegModel>> GetBelegeByBankverbindungAsync(int bankverbindungId)
        {
            // The company id is read once and used for both queries.
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.FirmenModel.Id;

            var zahlungen = await databaseSupabase.Client.From<ZahlungseingangModel>()
                .Where(x => x.FirmaId == firmaId && x.FirmaBankverbindungId == bankverbindungId)
                .Get();
            // Only positive receipt ids are kept, without duplicates, from all payments booked on
            // the bank account.
            var ids = zahlungen.Models
                .Select(z => z.EingangbuchId)
                .Where(i => i > 0)
                .Distinct()
                .ToList();

            if (ids.Count == 0)
            {
                return new List<BelegModel>();
            }

            // Reads all the company's receipts in a single request and then keeps those linked to
            // the account, sorted by invoice date and then Id, both newest first.
            var abfrage = PostgrestLesen.Tabelle<BelegModel>(databaseSupabase.Client.Postgrest)
                .Where(x => x.FirmaId == firmaId)
                .Get();
            var result = await abfrage;
            return result.Models
                .Where(b => ids.Contains(b.Id))
                .OrderByDescending(b => b.Rechnungsdatum)
                .ThenByDescending(b => b.Id)
                .ToList();
        }

        /// <summary>
        /// Alle Zahlungen einer Bankverbindung, optional auf den Zeitraum "von" bis "bis"
        /// (Zahlungsdatum) eingeschränkt.
        /// </summary>
        public async Task<IReadOnlyList<ZahlungseingangModel>> GetZahlungenByBankverbindungAsync(
            int bankverbindungId,
            DateTime? von = null,
            DateTime? bis = null)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The company id is read once and used as the server filter together with the bank
            // account.
            int firmaId = databaseSupabase.FirmenModel.Id;

            var result = await databaseSupabase.Client.From<ZahlungseingangModel>()
                .Where(x => x.FirmaId == firmaId && x.FirmaBankverbindungId == bankverbindungId)
                .Order("zahlungsdatum", Ordering.Descending)
                .Get();

            // The server sorts by payment date, newest first. The optional range is applied
            // afterwards in memory to this full list.
            var zahlungen = result.Models.AsEnumerable();

            if (von.HasValue)
                zahlungen = zahlungen.Where(z => z.Zahlungsdatum >= von.Value.Date);

            if (bis.HasValue)
                zahlungen = zahlungen.Where(z => z.Zahlungsdatum <= bis.Value.Date);

            return zahlungen.ToList();
        }

        /// <summary>
        /// Kennzahlen einer Bankverbindung: gezahlte Summe, letzte Zahlung, Summe im laufenden Monat
        /// sowie offene und überfällige Beträge der zugehörigen Belege.
        /// </summary>
        public async Task<BankkontoUebersichtKpi> GetBankverbindungKpisAsync(int bankverbindungId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Today's local date sets the month start and the overdue cut-off.
            int firmaId = databaseSupabase.FirmenModel.Id;
            var heute = DateTime.Today;
            var monatStart = new DateTime(heute.Year, heute.Month, 1);

            var kpi = new BankkontoUebersichtKpi { BankverbindungId = bankverbindungId };

            var alle = await databaseSupabase.Client.From<ZahlungseingangModel>()
                .Where(x => x.FirmaId == firmaId && x.FirmaBankverbindungId == bankverbindungId)
                .Get();
            // Sums every payment booked on the account without any filter by payment type.
            kpi.SummeBezahlt = alle.Models.Sum(p => p.Betrag);
            kpi.LetzteZahlung = alle.Models.Count > 0 ? alle.Models.Max(p => p.Zahlungsdatum) : default(DateTime?);
            kpi.SummeZahlungenLaufenderMonat = alle.Models
                .Where(p => p.Zahlungsdatum >= monatStart)
                .Sum(p => p.Betrag);

            // Only positive receipt ids count; the set is used both for chunking and for the check
            // in the filter.
            var ids = alle.Models.Select(p => p.EingangbuchId).Where(i => i > 0).Distinct().ToHashSet();
            if (ids.Count > 0)
            {
                // Blocks of 100 keep each `in` filter short.
                var belege = new List<BelegModel>();
                // Blocks of 100 ids are read with an in filter, and each result is checked against
                // the id set.
                foreach (int[] teil in ids.Chunk(100))
                    belege.AddRange((await PostgrestLesen.Tabelle<BelegModel>(databaseSupabase.Client.Postgrest)
                        .Where(x => x.FirmaId == firmaId)
                        .Filter("id", Operator.In, teil.ToList()).Get()).Models.Where(b => ids.Contains(b.Id)));
                kpi.AnzahlRechnungen = belege.Count;
                kpi.SummeOffen = belege.Where(b => !b.Bezahlt).Sum(b => b.OffenerBetrag);
                // A receipt is overdue if it is unpaid and has a real due date (not
                // DateTime.MinValue) earlier than today.
                var ueberfaellig = belege.Where(b => !b.Bezahlt && b.FaelligAm != DateTime.MinValue && b.FaelligAm < heute).ToList();
                kpi.AnzahlUeberfaellig = ueberfaellig.Count;
                kpi.SummeUeberfaellig = ueberfaellig.Sum(b => b.OffenerBetrag);
            }

            return kpi;
        }

        /// <summary>
        /// Each history entry is stamped with the active company before it is inserted.
        /// </summary>
        public async Task<FreigabeVerlaufModel> AddFreigabeVerlaufAsync(FreigabeVerlaufModel eintrag)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            eintrag.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<FreigabeVerlaufModel>()
                .Insert(eintrag);

            return response.Model;
        }
        /// <summary>
        /// Filtered by receipt and company and ordered by erstellt_am ascending, so the oldest step
        /// comes first.
        /// </summary>
        public async Task<ObservableCollection<FreigabeVerlaufModel>> GetFreigabeVerlaufByBelegIdAsync(int eingangbuchId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<FreigabeVerlaufModel>()
                .Where(x => x.EingangbuchId == eingangbuchId)
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("erstellt_am", Supabase.Postgrest.Constants.Ordering.Ascending)
                .Get();

            return new ObservableCollection<FreigabeVerlaufModel>(response.Models);
        }
    }
}
