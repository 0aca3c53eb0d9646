/*
 * Reads and writes customer rows, plus their contact persons and delivery addresses, through the
 * Supabase Postgrest client held by the injected DatabaseSupabase. Each method that sends a
 * request first awaits EnsureSessionValidAsync and only then builds its query on the shared
 * Client. Customer queries are scoped to a firm, taken from GetFirmaIdOrThrow, from FirmenModel
 * directly, or from a firma_id argument. The localized aliases delegate to AddKundeAsync,
 * UpdateKundeASync and DeleteKundeAsync. The name and number lookups finish their matching or
 * arithmetic in memory after the rows are loaded.
 */
using BribeRio.SharedModels;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using System.Collections.ObjectModel;
using System.Net;

namespace BribeRio.Database
{
    public class KundenRepository : IKundenRepository
    {
        /// <summary>
        /// Shared holder of the Postgrest client, the current session and the selected firm
        /// (FirmenModel); every request in this class goes through it.
        /// </summary>
        private readonly DatabaseSupabase databaseSupabase;

        public KundenRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        public async Task<ObservableCollection<Kunde>> GetKundenAsync()
        {
            // The session is validated before the query is built, so the request runs with the
            // session state that EnsureSessionValidAsync leaves behind.
            await databaseSupabase.EnsureSessionValidAsync();
            var kunden = new ObservableCollection<Kunde>();

            // The firm ID is resolved before the query, and the filter on it limits the result to
            // that firm's customers.
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();

            var response = await databaseSupabase.Client.From<Kunde>().Where(x => x.FirmaID == firmaId).Get();

            kunden = new ObservableCollection<Kunde>(response.Models);
            return kunden;
        }

        public async Task<Kunde> AddKundeAsync(Kunde kunde)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Both timestamps are stored as local-time strings from DateTime.Now.ToString().
            // Delivery addresses below use DateTime.UtcNow values instead.
            kunde.Erstelldatum = DateTime.Now.ToString();
            kunde.Aenderungsdatum = DateTime.Now.ToString();
            // Owner and firm are always overwritten from the session and the selected firm, so any
            // values the caller set on these fields are ignored.
            kunde.User_Id = Guid.Parse(databaseSupabase.Session.User.Id);
            kunde.FirmaID = databaseSupabase.FirmenModel.Id;
            var r = await databaseSupabase.Client.From<Kunde>().Insert(kunde);

            return r.Model;
        }

        public async Task<bool> UpdateKundeASync(Kunde kunde)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Only the change date is refreshed here; Erstelldatum and the owner fields are sent
            // as they are on the object.
            kunde.Aenderungsdatum = DateTime.Now.ToString();
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();
            // Matching on both ID and firm means a customer of another firm is not touched, even
            // if its ID is passed.
            var response = await databaseSupabase.Client.From<Kunde>()
                .Where(x => x.ID == kunde.ID)
                .Where(x => x.FirmaID == firmaId)
                .Update(kunde);
            // Returns true only when the server answers OK and returns at least one updated row; a
            // request whose filters match no row gives false.
            if (response.ResponseMessage.StatusCode == HttpStatusCode.OK && response.Models.Count > 0)
                return true;
            else
                return false;
        }

        public async Task<bool> DeleteKundeAsync(Kunde kunde)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();
            // Rows are matched by ID and firm only, so a Kunde carrying just an ID is enough
            // (DeleteAsync relies on this). The result is true whenever the call completes without
            // throwing; the response is not examined.
            await databaseSupabase.Client
                .From<Kunde>()
                .Where(x => x.ID == kunde.ID)
                .Where(x => x.FirmaID == firmaId)
                .Delete();

            return true;
        }

        public async Task<Kunde> GetKundeByIdAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();
            // Filters on ID and firm; the single Model of the response is returned, or null when
            // no row matches.
            var kunde = await databaseSupabase.Client.From<Kunde>().Where(x => x.ID == id).Filter("id", Constants.Operator.Equals, id).Where(x => x.FirmaID == firmaId).Get();

            return kunde.Model;
        }

        public async Task<IEnumerable<Kunde>> GetKundenIDAndAenderungsdatumAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Only id and Aenderungsdatum are selected, so the other properties of the returned
            // Kunde objects are left at their defaults.
            var kunden = await databaseSupabase.Client.From<Kunde>().Select("id, Aenderungsdatum").Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id).Get();
            return kunden.Models;
        }

        public async Task<List<Kunde>> GetPagedKundenAsync(int page, int pageSize)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();
            // Range is inclusive on both ends, so page 3 with pageSize 20 gives from 40 and to 59,
            // which is exactly 20 rows. Page numbering starts at 1.
            int from = (page - 1) * pageSize;
            int to = from + pageSize - 1;
            var result = await databaseSupabase.Client
                .From<Kunde>()
                .Where(x => x.FirmaID == firmaId)
                .Select("*")
                .Range(from, to)
                .Get();
            return result.Models;
        }

        /// <summary>
        /// Batched optionaler Lookup: lädt alle Kunden aus <paramref name="ids"/> in einem
        /// einzelnen Round-Trip zurück. Nicht gefundene IDs fehlen im Ergebnis — der
        /// Aufrufer muss also unbekannte Kunden erkennen können, ohne dass eine Exception fliegt.
        /// </summary>
        /// <param name="ids">Kunden-IDs. Duplikate werden dedupliziert, leere Liste liefert leeres Ergebnis.</param>
        public async Task<IReadOnlyList<Kunde>> GetKundenByIdsAsync(IReadOnlyCollection<int> ids)
        {
            // Validation runs before any network call. An empty list passes the check (no ID is <=
            // 0 and the length is 0) and returns an empty array without touching the session.
            ArgumentNullException.ThrowIfNull(ids);

            // Duplicates are removed first, so {5, 5, 9} becomes [5, 9]. The 100-ID limit and the
            // later Limit(2) both apply to the de-duplicated count.
            var dedup = ids.Distinct().ToArray();
            if (dedup.Any(id => id <= 0) || dedup.Length > 100)
                throw new ArgumentOutOfRangeException(nameof(ids), "Es dürfen höchstens 100 positive Kunden-IDs geladen werden.");
            if (dedup.Length == 0) return Array.Empty<Kunde>();

            await databaseSupabase.EnsureSessionValidAsync();
            // Unlike GetFirmaIdOrThrow, this line reads FirmenModel itself and throws
            // InvalidOperationException when no firm is selected.
            int firmaId = (databaseSupabase.FirmenModel ?? throw new InvalidOperationException("Es ist keine aktive Firma ausgewählt.")).Id;

            var result = await databaseSupabase.Client
                .From<Kunde>()
                .Where(x => x.FirmaID == firmaId)
                .Filter("id", Constants.Operator.In, dedup.Select(id => (object)id).ToList())
                .Limit(dedup.Length)
                .Get();

            return result.Models;
        }

        public async Task<List<Kunde>> GetPagedKundenAsync(int page, int pageSize, string search = null)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();
            int from = (page - 1) * pageSize;
            int to = from + pageSize - 1;

            var query = databaseSupabase.Client
                .From<Kunde>()
                .Where(x => x.FirmaID == firmaId)
                .Select("*");

            // Without a search term this returns the same page as the two-argument overload.
            if (!string.IsNullOrWhiteSpace(search))
            {
                // Each ILike pattern wraps the term in %, giving a case-insensitive substring
                // match on any of the three columns. % or _ inside the term act as wildcards. The
                // Or group is combined with the firm filter, so matches stay within the firm.
                query = query.Or(new List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
                {
                    new Supabase.Postgrest.QueryFilter("Vorname", Constants.Operator.ILike, $"%{search}%"),
                    new Supabase.Postgrest.QueryFilter("Nachname", Constants.Operator.ILike, $"%{search}%"),
                    new Supabase.Postgrest.QueryFilter("FirmaNameZusatz", Constants.Operator.ILike, $"%{search}%")
                });
            }

            var result = await query.Range(from, to).Get();

            return result.Models;
        }


        public async Task<List<Kunde>> GetNeuesteKundenAsync(int max)
        {
            // A zero or negative max falls back to 5.
            if (max <= 0) max = 5;
            // Die N zuletzt angelegten Kunden: Sortierung nach Kunden-ID absteigend + Limit.
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();
            // Newest is judged by descending id, not by Erstelldatum, so it relies on IDs growing
            // with each insert.
            var kunden = await databaseSupabase.Client
                .From<Kunde>()
                .Where(x => x.FirmaID == firmaId)
                .Select("*")
                .Order("id", Ordering.Descending)
                .Limit(max)
                .Get();
            return kunden.Models;

        }

        public async Task<int> GetKundenCountAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.GetFirmaIdOrThrow();
            var count = await databaseSupabase.Client
                .From<Kunde>()
                .Where(x => x.FirmaID == firmaId)
                .Select("*").Count(CountType.Exact);
            return count;
        }
        #region Neu im LS

        public async Task<Kunde> GetKundenByNameAsync(string vorname, string nachname, string anrede, int firma_id)

        {
            await databaseSupabase.EnsureSessionValidAsync();
            var query = databaseSupabase.Client
                .From<Kunde>()
                .Select("*");


            // The firm comes from the argument here, not from the selected FirmenModel.
            query = query.Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firma_id);




            // The server-side filter is only a coarse pre-selection on whatever Kern returns for
            // the surname. When Kern returns an empty string, every customer of the firm is
            // loaded.
            var kern = KundenNamensDublette.Kern(nachname);
            if (kern.Length > 0)
            {
                query = query.Filter("Nachname", Constants.Operator.ILike, $"%{kern}%");
            }



            var result = await query.Get();

            // The final decision is made in memory by KundenNamensDublette.Gleich. The first
            // matching row wins, and null is returned when none matches.
            return result.Models.FirstOrDefault(k => KundenNamensDublette.Gleich(k, vorname, nachname, anrede));
        }

        public async Task<Kunde> GetKundeByKundenNrAsync(string kundenNr, int firma_id)
        {
            // A blank number returns null without a request. Otherwise the value is trimmed, so "
            // 1001 " is looked up as "1001".
            if (string.IsNullOrWhiteSpace(kundenNr)) return null;
            await databaseSupabase.EnsureSessionValidAsync();

            var query = databaseSupabase.Client
                .From<Kunde>()
                .Select("*")
                .Filter("firma_id", Constants.Operator.Equals, firma_id)
                .Filter("KundenNr", Constants.Operator.Equals, kundenNr.Trim())
                .Limit(1);

            var result = await query.Get();
            return result.Models.FirstOrDefault();
        }

        /// <summary>
        /// Nächste freie Kundennummer = höchste numerische KundenNr + 1.
        /// Nicht numerische KundenNr werden nicht berücksichtigt.
        /// </summary>
        public async Task<string> GetNextKundenNrAsync(int firma_id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Each page fetches up to 1000 rows (Range 0..999 is inclusive) with ID greater than
            // letzteId, in ascending ID order, selecting only id and KundenNr. The ID selector
            // tells LadeAlleAsync which value to use as the next letzteId.
            var kunden = await ExportSeitenLader.LadeAlleAsync(async letzteId => (await databaseSupabase.Client
                .From<Kunde>()
                .Select("id,KundenNr")
                .Filter("firma_id", Constants.Operator.Equals, firma_id)
                .Where(x => x.ID > letzteId)
                .Order(x => x.ID, Ordering.Ascending)
                .Range(0, 999)
                .Get()).Models, x => x.ID);

            int max = 0;
            foreach (var k in kunden)
            {
                // Values that are not integers are skipped. For "7", "12" and "A3" the maximum is
                // 12 and the result is "13"; with no numeric number at all the result is "1".
                if (int.TryParse(k.KundenNr, out int n) && n > max) max = n;
            }
            return (max + 1).ToString();
        }
        #endregion

        #region LS Find LSdokPlus24 Neu
        public async Task<ObservableCollection<Kunde>> FindSimilarKundenAsync(int firma_id, string name, string strasse, string plz, string stadt)
        {
            await databaseSupabase.EnsureSessionValidAsync();



            // Every filter added below is ANDed onto the firm filter; if all inputs are blank, all
            // customers of the firm are returned.
            var query = databaseSupabase.Client.From<Kunde>().Select("*")
                .Filter("firma_id", Supabase.Postgrest.Constants.Operator.Equals, firma_id);

            // Name Suche (Unscharf) - Sucht in Vorname ODER Nachname
            if (!string.IsNullOrWhiteSpace(name))
            {
                // The name term may match either the first or the last name, but it must then also
                // satisfy the street, PLZ and Ort filters that are present.
                query = query.Or(new List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
                {
                    new Supabase.Postgrest.QueryFilter("Vorname", Supabase.Postgrest.Constants.Operator.ILike, $"%{name}%"),
                    new Supabase.Postgrest.QueryFilter("Nachname", Supabase.Postgrest.Constants.Operator.ILike, $"%{name}%")
                });
            }

            // 2. Strasse hinzufügen (falls vorhanden)
            if (!string.IsNullOrWhiteSpace(strasse))
            {
                query = query.Filter("Strasse", Constants.Operator.ILike, $"%{strasse}%");
            }

            // 3. PLZ hinzufügen (falls vorhanden)
            if (!string.IsNullOrWhiteSpace(plz))
            {
                query = query.Filter("PLZ", Constants.Operator.ILike, $"%{plz}%");
            }

            // 4. Ort hinzufügen (falls vorhanden)
            if (!string.IsNullOrWhiteSpace(stadt))
            {
                query = query.Filter("Ort", Constants.Operator.ILike, $"%{stadt}%");
            }

            var response = await query.Get();
            return new ObservableCollection<Kunde>(response.Models);
        }
        #endregion

        #region Lokalisierte Aliasse
        // Sie reichen an die bestehenden deutschen Methoden weiter — kein zweiter Code-Pfad.

        /// <summary>
        /// Upsert: ID &lt;= 0 ⇒ neuer Kunde; sonst Update.
        /// </summary>
        public async Task InsertOrUpdateAsync(Kunde kunde)
        {
            ArgumentNullException.ThrowIfNull(kunde);
            // New versus existing is decided only by ID: 0 or negative inserts, anything else
            // updates. The bool from the update is discarded, so a failed match is not reported.
            if (kunde.ID <= 0)
                await AddKundeAsync(kunde);
            else
                await UpdateKundeASync(kunde);
        }

        /// <summary>Löschen per ID.</summary>
        public async Task DeleteAsync(int kundeId)
        {
            // Non-positive IDs are ignored silently instead of sending a delete.
            if (kundeId <= 0) return;
            await DeleteKundeAsync(new Kunde { ID = kundeId });
        }
        #endregion

        #region Ansprechpartner / Lieferadressen

        public async Task<List<KundenAnsprechpartner>> GetAnsprechpartnerAsync(int kundeId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<KundenAnsprechpartner>()
                .Where(x => x.KundeId == kundeId)
                .Order(x => x.IstStandard, Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<List<KundenAnsprechpartner>> GetAlleAnsprechpartnerAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // FirmenModel.Id is read directly here, without the GetFirmaIdOrThrow call used by the
            // customer queries.
            int firmaId = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client
                .From<KundenAnsprechpartner>()
                .Where(x => x.FirmaId == firmaId)
                .Get();
            return response.Models;
        }

        public async Task<KundenAnsprechpartner> AddAnsprechpartnerAsync(KundenAnsprechpartner kontakt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The firm is always taken from the selected firm, overriding whatever the caller set.
            kontakt.FirmaId = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client.From<KundenAnsprechpartner>().Insert(kontakt);
            return response.Model;
        }

        public async Task<KundenAnsprechpartner> UpdateAnsprechpartnerAsync(KundenAnsprechpartner kontakt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<KundenAnsprechpartner>()
                .Where(x => x.Id == kontakt.Id)
                .Update(kontakt);
            return response.Model;
        }

        public async Task DeleteAnsprechpartnerAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Deletes by Id with no firm filter and no result check.
            await databaseSupabase.Client.From<KundenAnsprechpartner>().Where(x => x.Id == id).Delete();
        }

        public async Task<List<KundeLieferadresse>> GetLieferadressenAsync(int kundeId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<KundeLieferadresse>()
                .Where(x => x.KundeId == kundeId)
                .Order(x => x.IstStandard, Ordering.Descending)
                .Get();
            return response.Models;
        }

        public async Task<KundeLieferadresse> AddLieferadresseAsync(KundeLieferadresse adresse)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            adresse.FirmaId = databaseSupabase.FirmenModel.Id;
            // An existing creation time is kept, and only a missing one is set. The change date is
            // always refreshed, both in UTC.
            adresse.Erstelldatum ??= DateTime.UtcNow;
            adresse.Aenderungsdatum = DateTime.UtcNow;
            var response = await databaseSupabase.Client.From<KundeLieferadresse>().Insert(adresse);
            return response.Model;
        }

        public async Task<KundeLieferadresse> UpdateLieferadresseAsync(KundeLieferadresse adresse)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Only the change date is stamped; FirmaId and Erstelldatum are sent as they are on
            // the object.
            adresse.Aenderungsdatum = DateTime.UtcNow;
            var response = await databaseSupabase.Client
                .From<KundeLieferadresse>()
                .Where(x => x.Id == adresse.Id)
                .Update(adresse);
            return response.Model;
        }

        public async Task DeleteLieferadresseAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Deletes by Id only; nothing is returned or checked.
            await databaseSupabase.Client.From<KundeLieferadresse>().Where(x => x.Id == id).Delete();
        }
        #endregion
    }

}
