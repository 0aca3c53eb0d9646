/*
 * Reads and writes customers (Kunde), their contacts (KundenAnsprechpartner) and their delivery
 * addresses (KundeLieferadresse) in Supabase through the Postgrest client held by the shared
 * DatabaseSupabase instance. Methods that send a request first await EnsureSessionValidAsync. Most
 * customer queries are limited to the active company, taken from GetFirmaIdOrThrow or FirmenModel.
 * A few methods take firma_id as a parameter instead. Full exports go through
 * ExportSeitenLader.LadeAlleAsync, passing a lambda that fetches the next 1000-row slice after the
 * last seen ID. Searching, counting and paging share one filter builder, so a page and its total
 * always describe the same set of rows.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Net;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Responses;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public class KundenRepository : IKundenRepository, IVersandKundenZugriff
    {
        /// <summary>
        /// The shared connection state for every method here: it supplies Client, Session,
        /// FirmenModel and the active company id.
        /// </summary>
        private readonly DatabaseSupabase databaseSupabase;
        // Kunden haben eine sequenzielle Postgres-ID. Positionsbasiertes Paging wird bei Einfügungen
        // oder Löschungen im Ladezeitpunkt inkonsistent und verlangt teure Count-Abfragen.
        // Deshalb folgt der Client den indexierten id-Werten in großen Slices fortlaufend.
        private const int KundenSeite = 1000;

        public KundenRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>
        /// Returns every customer of the active company. The company id is read once and reused by
        /// every slice request.
        /// </summary>
        public async Task<ObservableCollection<Kunde>> GetKundenAsync()
        {
            // Firmenfilter zuerst bestimmen, um firmenübergreifenden Datenzugriff zu verhindern.
            await databaseSupabase.EnsureSessionValidAsync();
            var firmenId = databaseSupabase.GetFirmaIdOrThrow();

            // Each call of the lambda asks for rows 0 to 999 of the customers whose ID is above
            // letzteId, in ascending ID order. Because the window always starts at 0 after the
            // last key, rows inserted or deleted between slices do not shift later slices.
            var list = await ExportSeitenLader.LadeAlleAsync(async letzteId => (await databaseSupabase.Client
                .From<Kunde>()
                .Where(x => x.FirmaID == firmenId)
                .Where(x => x.ID > letzteId)
                .Order(x => x.ID, Ordering.Ascending)
                .Range(0, KundenSeite - 1)
                .Get()).Models, x => x.ID);

            return new ObservableCollection<Kunde>(list);
        }

        /// <summary>
        /// The timestamps are stored as local-time strings in the current culture's format.
        /// Guid.Parse throws if the session user id is not a GUID. The null-forgiving accesses
        /// throw if there is no session or no FirmenModel.
        /// </summary>
        public async Task<Kunde> AddKundeAsync(Kunde kunde)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            kunde.Erstelldatum = DateTime.Now.ToString();
            kunde.Aenderungsdatum = DateTime.Now.ToString();
            kunde.User_Id = Guid.Parse(databaseSupabase.Session!.User!.Id!);
            kunde.FirmaID = databaseSupabase.FirmenModel!.Id;

            // The method returns the model from the insert response rather than the object that
            // was passed in.
            var result = await databaseSupabase.Client.From<Kunde>().Insert(kunde);
            return result.Model!;
        }

        /// <summary>
        /// Both the ID and the active company must match. The result is true only for HTTP 200 with
        /// at least one returned row, so a customer of another company yields false and nothing
        /// changes.
        /// </summary>
        public async Task<bool> UpdateKundeASync(Kunde kunde)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            kunde.Aenderungsdatum = DateTime.Now.ToString();
            var firmenId = databaseSupabase.GetFirmaIdOrThrow();

            var result = await databaseSupabase.Client.From<Kunde>()
                .Where(x => x.ID == kunde.ID)
                .Where(x => x.FirmaID == firmenId)
                .Update(kunde);
            return result.ResponseMessage.StatusCode == HttpStatusCode.OK && result.Models.Count > 0;
        }

        /// <summary>
        /// Only kunde.ID is read. The method returns true once the request has completed without an
        /// exception, including when the filters matched no row.
        /// </summary>
        public async Task<bool> DeleteKundeAsync(Kunde kunde)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmenId = databaseSupabase.GetFirmaIdOrThrow();

            await databaseSupabase.Client.From<Kunde>()
                .Where(x => x.ID == kunde.ID)
                .Where(x => x.FirmaID == firmenId)
                .Delete();
            return true;
        }

        /// <summary>
        /// The result is null (despite the non-nullable signature) when no customer with this id
        /// exists in the active company.
        /// </summary>
        public async Task<Kunde> GetKundeByIdAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmenId = databaseSupabase.GetFirmaIdOrThrow();

            var result = await databaseSupabase.Client.From<Kunde>()
                .Where(x => x.ID == id)
                .Filter("id", Operator.Equals, id)
                .Where(x => x.FirmaID == firmenId)
                .Get();
            return result.Model!;
        }

        /// <summary>
        /// Only id and Aenderungsdatum are selected, so the other properties of the returned
        /// customers are not filled from the database.
        /// </summary>
        public async Task<IEnumerable<Kunde>> GetKundenIDAndAenderungsdatumAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmenId = databaseSupabase.FirmenModel!.Id;
            return await ExportSeitenLader.LadeAlleAsync(async letzteId => (await databaseSupabase.Client
                .From<Kunde>()
                .Select("id, Aenderungsdatum")
                .Where(x => x.FirmaID == firmenId)
                .Where(x => x.ID > letzteId)
                .Order(x => x.ID, Ordering.Ascending)
                .Range(0, KundenSeite - 1)
                .Get()).Models, x => x.ID);
        }

        /// <summary>
        /// Same paging without a search text.
        /// </summary>
        public Task<List<Kunde>> GetPagedKundenAsync(int page, int pageSize)
        {
            return GetPagedKundenAsync(page, pageSize, null);
        }

        /// <summary>
        /// Fetches specific customers of the active company in a single request.
        /// </summary>
        public async Task<IReadOnlyList<Kunde>> GetKundenByIdsAsync(
            IReadOnlyCollection<int> ids)
        {
            // LEISTUNG: Das gezielte Nachladen ist auf 100 IDs pro Request begrenzt.
            ArgumentNullException.ThrowIfNull(ids);
            // Duplicates are removed before validation. For example, [5, 5, 7] becomes [5, 7] and
            // counts as two ids.
            var idListe = ids.Distinct().ToArray();
            // Any zero or negative id, or more than 100 distinct ids, rejects the whole call
            // before any request is sent.
            if (idListe.Any(id => id <= 0) || idListe.Length > 100)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(ids),
                    "Es dürfen höchstens 100 positive Kunden-IDs geladen werden.");
            }

            // An empty list returns at once, without checking the session or the company.
            if (idListe.Length == 0)
            {
                return Array.Empty<Kunde>();
            }

            await databaseSupabase.EnsureSessionValidAsync();
            // Unlike GetFirmaIdOrThrow elsewhere, this throws InvalidOperationException here when
            // no company is selected.
            var firmenId = databaseSupabase.FirmenModel?.Id ??
                throw new InvalidOperationException(
                    "Es ist keine aktive Firma ausgewählt.");
            // Builds a single id IN (...) filter. The limit equals the number of distinct ids, and
            // ids that belong to another company are simply missing from the result.
            var result = await databaseSupabase.Client.From<Kunde>()
                .Where(x => x.FirmaID == firmenId)
                .Filter("id", Operator.In,
                    idListe.Select(id => (object)id).ToList())
                .Limit(idListe.Length)
                .Get();

            return result.Models;
        }

        /// <summary>
        /// Returns one page of the active company's customers, optionally narrowed by
        /// KundenSuchfilter, ordered by id.
        /// </summary>
        public async Task<List<Kunde>> GetPagedKundenAsync(int page, int pageSize, string? search = null)
        {
            var firmenId = databaseSupabase.GetFirmaIdOrThrow();
            await databaseSupabase.EnsureSessionValidAsync();

            // Invalid input is corrected rather than rejected: a page below 1 becomes 1, and a
            // non-positive size becomes 50.
            if (page < 1) page = 1;
            if (pageSize <= 0) pageSize = 50;
            // Range takes inclusive bounds. For example, page 3 with pageSize 50 gives offset 100
            // and limit 149, which is 50 rows.
            int offset = (page - 1) * pageSize;
            int limit = offset + pageSize - 1;

            var query = databaseSupabase.Client
                .From<Kunde>()
                .Where(x => x.FirmaID == firmenId)
                .Select("*");

            // Or joins the ten field filters, and the result is ANDed with the company filter, so
            // a row matches if any single field contains the text.
            if (!string.IsNullOrWhiteSpace(search))
                query = query.Or(KundenSuchfilter(search));

            var result = await query
                .Order("id", Ordering.Ascending)
                .Range(offset, limit)
                .Get();
            return result.Models;
        }

        // Die zuletzt angelegten Kunden, absteigend nach ID abgerufen.
        public async Task<List<Kunde>> GetNeuesteKundenAsync(int max)
        {
            // A non-positive max falls back to 5 rows.
            if (max <= 0) max = 5;
            await databaseSupabase.EnsureSessionValidAsync();
            var firmenId = databaseSupabase.GetFirmaIdOrThrow();
            var result = await databaseSupabase.Client
                .From<Kunde>()
                .Where(x => x.FirmaID == firmenId)
                .Select("*")
                .Order("id", Ordering.Descending)
                .Limit(max)
                .Get();
            return result.Models;
        }

        /// <summary>
        /// Builds one ILIKE filter per listed column, using the trimmed search text wrapped in % on
        /// both sides. Any % or _ inside the search text also acts as a wildcard.
        /// </summary>
        private static List<IPostgrestQueryFilter> KundenSuchfilter(string search)
        {
            // Der Suchtext wird in allen Suchfeldern ohne Beachtung der Groß-/Kleinschreibung gesucht.
            return new[]
            {
                "Vorname", "Nachname", "FirmaNameZusatz", "KundenNr", "Ort", "PLZ",
                "Email", "EmailRechnung", "EmailERechnung", "EmailZusatz"
            }.Select(feld => (IPostgrestQueryFilter)new QueryFilter(
                feld, Operator.ILike, $"%{search.Trim()}%")).ToList();
        }

        /// <summary>
        /// Counts all customers of the active company.
        /// </summary>
        public Task<int> GetKundenCountAsync()
        {
            return GetKundenCountAsync(null);
        }

        /// <summary>
        /// Applies the same company and search filters as GetPagedKundenAsync, so the count matches
        /// the total number of rows across its pages.
        /// </summary>
        public async Task<int> GetKundenCountAsync(string? search)
        {
            var firmenId = databaseSupabase.GetFirmaIdOrThrow();
            await databaseSupabase.EnsureSessionValidAsync();

            var query = databaseSupabase.Client
                .From<Kunde>()
                .Where(x => x.FirmaID == firmenId)
                .Select("id");

            if (!string.IsNullOrWhiteSpace(search))
                query = query.Or(KundenSuchfilter(search));

            // The exact count type makes the server count every matching row.
            return await query.Count(global::Supabase.Postgrest.Constants.CountType.Exact);
        }

        /// <summary>
        /// Uses the firma_id argument rather than the active company. The server first narrows the
        /// candidates by the surname core, then KundenNamensDublette.Gleich picks the first exact
        /// match. Null is returned when no candidate matches.
        /// </summary>
        public async Task<Kunde> GetKundenByNameAsync(string vorname, string nachname, string anrede, int firma_id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Der exakte Vergleich ist erst clientseitig nach Normalisierung möglich.
            var query = databaseSupabase.Client.From<Kunde>().Select("*");
            query = query.Filter("firma_id", Operator.Equals, firma_id);
            var nachnameKern = KundenNamensDublette.Kern(nachname);
            // If the surname core is empty, every customer of that company is loaded and compared
            // on the client.
            if (nachnameKern.Length > 0)
            {
                query = query.Filter("Nachname", Operator.ILike, $"%{nachnameKern}%");
            }

            var result = await query.Get();
            return result.Models.FirstOrDefault(
                kandidat => KundenNamensDublette.Gleich(kandidat, vorname, nachname, anrede))!;
        }

        /// <summary>Kunde nach KundenNr in der Firma – für den Import.</summary>
        public async Task<Kunde?> GetKundeByKundenNrAsync(string kundenNr, int firma_id)
        {
            // A blank number returns null without a request.
            if (string.IsNullOrWhiteSpace(kundenNr)) return null;
            await databaseSupabase.EnsureSessionValidAsync();
            // The number is compared exactly after trimming. If several rows share the number,
            // Limit(1) returns only one of them.
            var query = databaseSupabase.Client
                .From<Kunde>()
                .Select("*")
                .Filter("firma_id", Operator.Equals, firma_id)
                .Filter("KundenNr", Operator.Equals, kundenNr.Trim())
                .Limit(1);
            var result = await query.Get();
            return result.Models.FirstOrDefault();
        }

        /// <summary>
        /// Loads the id and KundenNr of every customer in the company and returns the highest
        /// numeric number plus one.
        /// </summary>
        public async Task<string> GetNextKundenNrAsync(int firma_id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var result = await ExportSeitenLader.LadeAlleAsync(async letzteId => (await databaseSupabase.Client
                .From<Kunde>()
                .Select("id, KundenNr")
                .Filter("firma_id", Operator.Equals, firma_id)
                .Where(x => x.ID > letzteId)
                .Order(x => x.ID, Ordering.Ascending)
                .Range(0, KundenSeite - 1)
                .Get()).Models, x => x.ID);

            int maxKundenNr = 0;
            foreach (var kunde in result)
            {
                // Numbers that are not integers are skipped. For example, "7", "12" and "A5" give
                // a maximum of 12 and a result of "13".
                if (int.TryParse(kunde.KundenNr, out int nr))
                {
                    if (nr > maxKundenNr) maxKundenNr = nr;
                }
            }

            // Returns "1" when no customer has a numeric number.
            return (maxKundenNr + 1).ToString();
        }

        /// <summary>
        /// Each non-blank argument adds a contains-match, and the conditions are ANDed. The name
        /// may match either Vorname or Nachname. If every argument is blank, all customers of
        /// firma_id are returned.
        /// </summary>
        public async Task<ObservableCollection<Kunde>> FindSimilarKundenAsync(int firma_id, string name, string strasse, string plz, string stadt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var query = databaseSupabase.Client
                .From<Kunde>()
                .Select("*")
                .Filter("firma_id", Operator.Equals, firma_id);

            if (!string.IsNullOrWhiteSpace(name))
            {
                query = query.Or(new List<IPostgrestQueryFilter>
                {
                    new QueryFilter("Vorname", Operator.ILike, $"%{name}%"),
                    new QueryFilter("Nachname", Operator.ILike, $"%{name}%")
                });
            }

            if (!string.IsNullOrWhiteSpace(strasse))
            {
                query = query.Filter("Strasse", Operator.ILike, $"%{strasse}%");
            }

            if (!string.IsNullOrWhiteSpace(plz))
            {
                query = query.Filter("PLZ", Operator.ILike, $"%{plz}%");
            }

            if (!string.IsNullOrWhiteSpace(stadt))
            {
                query = query.Filter("Ort", Operator.ILike, $"%{stadt}%");
            }

            var result = await query.Get();
            return new ObservableCollection<Kunde>(result.Models);
        }

        /// <summary>
        /// An ID of zero or below means an insert; any other ID means an update. The bool from
        /// UpdateKundeASync is not passed on.
        /// </summary>
        public async Task InsertOrUpdateAsync(Kunde kunde)
        {
            if (kunde == null) throw new ArgumentNullException(nameof(kunde));

            // If ID <= 0, it's an Insert
            if (kunde.ID <= 0)
            {
                await AddKundeAsync(kunde);
            }
            else
            {
                // Otherwise, it's an Update
                await UpdateKundeASync(kunde);
            }
        }

        public async Task DeleteAsync(int kundeId)
        {
            // Non-positive ids are ignored without a request.
            if (kundeId <= 0) return;

            // Create a lightweight Kunde object with just the ID to satisfy DeleteKundeAsync signature
            var kunde = new Kunde { ID = kundeId };
            // DeleteKundeAsync reads only ID, so the otherwise empty object is enough.
            await DeleteKundeAsync(kunde);
        }

        /// <summary>
        /// Loads just id and Kundengruppe for every customer of the active company and maps them to
        /// KundengruppeZuordnung pairs.
        /// </summary>
        public async Task<IReadOnlyList<KundengruppeZuordnung>> GetKundengruppenZuordnungAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmenId = databaseSupabase.GetFirmaIdOrThrow();
            var kunden = await ExportSeitenLader.LadeAlleAsync(async letzteId => (await databaseSupabase.Client
                .From<Kunde>()
                .Select("id,Kundengruppe")
                .Where(x => x.FirmaID == firmenId)
                .Where(x => x.ID > letzteId)
                .Order(x => x.ID, Ordering.Ascending)
                .Range(0, KundenSeite - 1)
                .Get()).Models, x => x.ID);
            return kunden.Select(k => new KundengruppeZuordnung(k.ID, k.Kundengruppe)).ToList();
        }

        /// <summary>
        /// Sets the group and the change timestamp for the given customers. It returns how many
        /// rows the server reports as updated. A null or empty list returns 0 without a request.
        /// </summary>
        public async Task<int> UpdateKundengruppeAsync(
            IReadOnlyCollection<int> kundenIds, string kundengruppe)
        {
            if (kundenIds == null || kundenIds.Count == 0) return 0;

            await databaseSupabase.EnsureSessionValidAsync();
            var firmenId = databaseSupabase.GetFirmaIdOrThrow();
            int geaendert = 0;
            // Ids are de-duplicated and then sent in batches of 200. For example, 450 ids become
            // three update requests of 200, 200 and 50.
            foreach (var chunk in kundenIds.Distinct().Chunk(200))
            {
                var ergebnis = await databaseSupabase.Client.From<Kunde>()
                    .Where(x => x.FirmaID == firmenId)
                    .Filter("id", Operator.In, chunk.Select(i => (object)i).ToList())
                    .Set(x => x.Kundengruppe, kundengruppe)
                    .Set(x => x.Aenderungsdatum, DateTime.Now.ToString())
                    .Update();
                // Ids of other companies are excluded by the filter, so they are not counted.
                geaendert += ergebnis.Models.Count;
            }
            return geaendert;
        }

        public async Task<bool> UpdateMahnstoppBemerkungAsync(int kundeId, string? bemerkung)
        {
            if (kundeId <= 0) return false;
            await databaseSupabase.EnsureSessionValidAsync();
            var firmenId = databaseSupabase.GetFirmaIdOrThrow();

            // A blank remark is stored as null, which clears it. Other text is trimmed.
            var wert = string.IsNullOrWhiteSpace(bemerkung) ? null : bemerkung.Trim();
            // Text longer than 500 characters is cut to 500 and then trimmed again, so the stored
            // value may be shorter than 500.
            if (wert != null && wert.Length > 500)
            {
                wert = wert[..500].TrimEnd();
            }

            try
            {
                var antwort = await databaseSupabase.Client.From<Kunde>()
                    .Where(x => x.ID == kundeId)
                    .Where(x => x.FirmaID == firmenId)
                    .Set(x => x.MahnstoppBemerkung, wert)
                    .Set(x => x.Aenderungsdatum, DateTime.Now.ToString())
                    .Update();
                // Returns false when no row of the active company has this id.
                return antwort.Models.Count > 0;
            }
            catch (Exception ex)
                when (KundeMahnstoppBemerkungNichtVerfuegbarException.IstFehlend(ex))
            {
                throw new KundeMahnstoppBemerkungNichtVerfuegbarException(ex);
            }
        }

        /// <summary>
        /// Filters by customer id only. Descending order on IstStandard puts the default contact
        /// (true) ahead of the others.
        /// </summary>
        public async Task<List<KundenAnsprechpartner>> GetAnsprechpartnerAsync(int kundeId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var result = await databaseSupabase.Client
                .From<KundenAnsprechpartner>()
                .Where(x => x.KundeId == kundeId)
                .Order(x => x.IstStandard, Ordering.Descending)
                .Get();
            return result.Models;
        }

        /// <summary>
        /// Loads every contact of the active company in 1000-row slices keyed by Id, the same way
        /// GetKundenAsync loads customers.
        /// </summary>
        public async Task<List<KundenAnsprechpartner>> GetAlleAnsprechpartnerAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmenId = databaseSupabase.FirmenModel!.Id;
            return await ExportSeitenLader.LadeAlleAsync(async letzteId => (await databaseSupabase.Client
                .From<KundenAnsprechpartner>()
                .Where(x => x.FirmaId == firmenId)
                .Where(x => x.Id > letzteId)
                .Order(x => x.Id, Ordering.Ascending)
                .Range(0, KundenSeite - 1)
                .Get()).Models, x => x.Id);
        }

        public async Task<KundenAnsprechpartner> AddAnsprechpartnerAsync(KundenAnsprechpartner kontakt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The company is always taken from the active session, overwriting any FirmaId already
            // set on the contact.
            kontakt.FirmaId = databaseSupabase.FirmenModel!.Id;
            var result = await databaseSupabase.Client
                .From<KundenAnsprechpartner>()
                .Insert(kontakt);
            return result.Model!;
        }

        public async Task<KundenAnsprechpartner> UpdateAnsprechpartnerAsync(KundenAnsprechpartner kontakt)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The row is matched by Id alone.
            var result = await databaseSupabase.Client
                .From<KundenAnsprechpartner>()
                .Where(x => x.Id == kontakt.Id)
                .Update(kontakt);
            return result.Model!;
        }

        public async Task DeleteAnsprechpartnerAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The row is matched by Id alone.
            await databaseSupabase.Client
                .From<KundenAnsprechpartner>()
                .Where(x => x.Id == id)
                .Delete();
        }

        /// <summary>
        /// Same ordering as for contacts: the default address comes first.
        /// </summary>
        public async Task<List<KundeLieferadresse>> GetLieferadressenAsync(int kundeId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var result = await databaseSupabase.Client
                .From<KundeLieferadresse>()
                .Where(x => x.KundeId == kundeId)
                .Order(x => x.IstStandard, Ordering.Descending)
                .Get();
            return result.Models;
        }

        /// <summary>
        /// Unlike customers, addresses carry UTC DateTime values. Erstelldatum keeps any value it
        /// already has, while Aenderungsdatum is always overwritten.
        /// </summary>
        public async Task<KundeLieferadresse> AddLieferadresseAsync(KundeLieferadresse adresse)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            adresse.FirmaId = databaseSupabase.FirmenModel!.Id;
            adresse.Erstelldatum ??= DateTime.UtcNow;
            adresse.Aenderungsdatum = DateTime.UtcNow;
            var result = await databaseSupabase.Client
                .From<KundeLieferadresse>()
                .Insert(adresse);
            return result.Model!;
        }

        public async Task<KundeLieferadresse> UpdateLieferadresseAsync(KundeLieferadresse adresse)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            adresse.Aenderungsdatum = DateTime.UtcNow;
            // The row is matched by Id alone, and the new UTC change time is written with the rest
            // of the object.
            var result = await databaseSupabase.Client
                .From<KundeLieferadresse>()
                .Where(x => x.Id == adresse.Id)
                .Update(adresse);
            return result.Model!;
        }

        public async Task DeleteLieferadresseAsync(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The row is matched by Id alone.
            await databaseSupabase.Client
                .From<KundeLieferadresse>()
                .Where(x => x.Id == id)
                .Delete();
        }
    }
}
