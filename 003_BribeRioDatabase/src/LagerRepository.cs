/*
 * Reads and writes warehouse data through the Supabase Postgrest client held by one shared
 * DatabaseSupabase object. The data covers stock rows, storage locations, movements, location QR
 * codes, location history and favourites, stocktaking heads and positions, and stocktaking
 * campaigns with their places, sessions, people, assignments, valuations and log entries. Most
 * methods first await EnsureSessionValidAsync and then limit the query to one company id, usually
 * FirmenModel.Id of the session. Stock bookings, stock-field maintenance, stocktaking closure,
 * campaign session start, campaign reopening and document returns are sent as a single order
 * object to a backend RPC, and a formatter class parses the reply. Large reads page by ascending
 * id in blocks of 500 or split id lists into chunks for IN filters, and campaign calls run inside
 * wrappers that turn backend errors about missing tables or columns into dedicated "not available"
 * exceptions.
 */
using Newtonsoft.Json.Linq;
using BribeRio.Database.Lager;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager;
using BribeRio.SharedModels.Lager.Inventur;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using BribeRio.SharedModels.Lager.Reservierung;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    /// <summary>
    /// Supabase-Repository für Lagerbestände, Lagerorte, Lagerbewegungen,
    /// Lagerplatzcodes und Inventuren.
    ///
    /// Alle Daten-Operationen laufen gegen den Supabase-Client (databaseSupabase.Client).
    /// </summary>
    public class LagerRepository : 
        ILagerRepository, 
        IInventurRepository,
        IEbayLagerRepository,
        IInventurMobileZaehlRepository,
        ILagerBuchungAtomarRepository,
        Lager.ILagerBestandPflegeRepository,
        Lager.IInventurKampagnenStartRepository,
        Lager.IBelegLagerRuecknahmeRepository,
        Lager.ILagerRepositoryMitFaehigkeiten
    {
        /// <summary>
        /// Holds the Postgrest client, the current session with its user id, and the company model
        /// whose Id limits the queries. Each method awaits EnsureSessionValidAsync before it reads
        /// the company id or uses the client.
        /// </summary>
        private readonly DatabaseSupabase databaseSupabase;

        /// <summary>
        /// Receives the shared connection object; the repository keeps no other state, so all
        /// methods see the same client, session and company.
        /// </summary>
        public LagerRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>
        /// Loads every stock row of the session company. The page function returns up to 500 rows
        /// (Range 0..499 counts both ends) whose id is greater than the cursor, in ascending id
        /// order, and the loader receives b.Id to take the next cursor from the rows. For example,
        /// a cursor of 500 asks for ids 501 upward, so no row in id order is read twice or passed
        /// over.
        /// </summary>
        public async Task<ObservableCollection<Lagerbestand>> GetLagerbestandAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The company id is read once into a local, so every page query filters on the same
            // company.
            var firmaId = databaseSupabase.FirmenModel.Id;

            // Seitenweise laden, damit das Standardlimit des Backends die Liste nicht kappt.
            var lagerbestaende = await ExportSeitenLader.LadeAlleAsync(async letzteId =>
                (await databaseSupabase.Client
                    .From<Lagerbestand>()
                    .Where(b => b.FirmaId == firmaId)
                    .Where(b => b.Id > letzteId)
                    .Order(b => b.Id, Ordering.Ascending)
                    .Range(0, 499)
                    .Get()).Models,
                b => b.Id);

            return new ObservableCollection<Lagerbestand>(lagerbestaende);
        }

        /// <summary>
        /// Expects exactly one row for the company, product and location triple and reads it with
        /// Single. TryGetLagerbestandAsync is the variant that returns null when the row does not
        /// exist.
        /// </summary>
        public async Task<Lagerbestand> GetLagerbestandAsync(int firma_id, int produktId, int lagerOrtId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            return await databaseSupabase.Client
                .From<Lagerbestand>()
                .Where(x => x.FirmaId == firma_id)
                .Where(x => x.ProduktId == produktId)
                .Where(x => x.LagerOrtId == lagerOrtId)
                .Single();
        }

        /// <summary>
        /// Gibt den Bestand zu (firmaId, produktId, lagerOrtId) zurück,
        /// oder <c>null</c> wenn kein Eintrag existiert. Wirft keine Exception
        /// bei „keine Zeilen".
        /// </summary>
        public async Task<Lagerbestand?> TryGetLagerbestandAsync(
            int firma_id, int produktId, int lagerOrtId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Get is used instead of Single, so zero rows give an empty model list and
            // FirstOrDefault turns that into null. If several rows match, the first one in server
            // order is returned.
            var liste = (await databaseSupabase.Client
                .From<Lagerbestand>()
                .Select("*")
                .Where(x => x.FirmaId == firma_id)
                .Where(x => x.ProduktId == produktId)
                .Where(x => x.LagerOrtId == lagerOrtId)
                .Get())
                .Models;

            return liste?.FirstOrDefault();
        }

        /// <summary>Bestand einer Firma für ein Produkt.</summary>
        public async Task<Lagerbestand> GetLagerbestandAsync(int firma_id, int produktId)
        {
            // Only company and product are filtered and no location. GetLagerbestaendeAsync
            // returns every row for the same pair as a collection.
            await databaseSupabase.EnsureSessionValidAsync();
            return await databaseSupabase.Client
                .From<Lagerbestand>()
                .Where(x => x.FirmaId == firma_id)
                .Where(x => x.ProduktId == produktId)
                .Single();
        }

        public async Task<Lagerbewegung> AddBewegungAsync(Lagerbewegung bev)
        {
            // Writes only the movement row through a plain Insert, unlike
            // BucheLagerbewegungAtomarAsync, which hands a movement to the booking RPC. The
            // returned Model is the backend echo, including values the backend sets on insert.
            await databaseSupabase.EnsureSessionValidAsync();

            var result = await databaseSupabase.Client.From<Lagerbewegung>().Insert(bev);
            return result.Model;
        }

        /// <summary>
        /// Löscht eine einzelne Bewegung anhand ihrer DB-ID.
        /// </summary>
        public async Task DeleteBewegungAsync(int id)
        {
            // A non-positive id cannot name a stored row, so the method returns without a request.
            // Both id and company must match, and a delete that matches nothing raises no error.
            if (id <= 0) return;

            await databaseSupabase.EnsureSessionValidAsync();
            await databaseSupabase.Client
                .From<Lagerbewegung>()
                .Where(x => x.Id == id
                         && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Delete();
        }

        /// <summary>
        /// Loads all locations of the session company with the same 500-row id cursor as
        /// GetLagerbestandAsync. GetLagerorteAsync reads the same data for a given company in one
        /// request without paging.
        /// </summary>
        public async Task<ObservableCollection<LagerOrt>> GetLagerorte()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;

            var result = await ExportSeitenLader.LadeAlleAsync(async letzteId =>
                (await databaseSupabase.Client.From<LagerOrt>()
                    .Where(o => o.FirmaId == firmaId)
                    .Where(o => o.Id > letzteId)
                    .Order(o => o.Id, Ordering.Ascending)
                    .Range(0, 499)
                    .Get()).Models,
                o => o.Id);
            
            return new ObservableCollection<LagerOrt>(result);
        }

        public async Task<Lagerbestand> UpdateLagerbestandAsync(Lagerbestand item)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The update response is discarded and the caller gets back the object it passed in.
            // Values the backend changes on write therefore do not show up here.
            await databaseSupabase.Client.From<Lagerbestand>().Update(item);
            return item;
        }

        public async Task<Lagerbestand> InsertLagerbestandAsync(Lagerbestand item)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The insert echo is discarded, so the returned object keeps whatever Id it had
            // before, and a backend-generated id is not copied into it. AddOrUpdateAsync uses the
            // echo instead.
            await databaseSupabase.Client.From<Lagerbestand>().Insert(item);
            return item;
        }

        public async Task<LagerOrt> UpdateLagerort(LagerOrt ort)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Returns the backend echo of the updated location instead of the passed object.
            var result = await databaseSupabase.Client.From<LagerOrt>().Update(ort);
            return result.Model;
        }

        public async Task<LagerOrt> InsertLagerort(LagerOrt ort)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Returns the backend echo of the inserted location, which carries the id assigned by
            // the backend.
            var result = await databaseSupabase.Client.From<LagerOrt>().Insert(ort);
            return result.Model;
        }

        public async Task DeleteLagerort(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Deletes the location by id alone. Deleting an id that matches nothing raises no
            // error.
            await databaseSupabase.Client.From<LagerOrt>()
                .Where(x => x.Id == id)
                .Delete();
        }

        public async Task<List<Lagerbewegung>> GetLagerbewegungenAsync(int limit)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Returns the most recent movements of the session company ordered by the datum
            // column, newest first, with at most limit rows.
            var result = await databaseSupabase.Client
                .From<Lagerbewegung>()
                .Select("*")
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("datum", Ordering.Descending)
                .Limit(limit)
                .Get();
            return result.Models;
        }

        public async Task DeleteLagerbestandAsync(int produktID)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Removes every stock row of the given product, whatever its location, in one request.
            await databaseSupabase.Client.From<Lagerbestand>()
                .Where(x => x.ProduktId == produktID)
                .Delete();
        }

        /// <summary>
        /// Entfernt eine bewusst geprüfte leere Lagerposition. Nur Positionen
        /// ohne Bestand und ohne Reservierung werden gelöscht.
        /// </summary>
        public async Task DeleteLagerbestandByIdAsync(int lagerbestandId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // GetFirmaIdOrThrow is used here instead of FirmenModel.Id, so a missing company
            // aborts the delete before any request is sent.
            var firmaId = databaseSupabase.GetFirmaIdOrThrow();

            // Zusätzliche Prädikate erzwingen die in der Vorprüfung gelesene
            // Nullbestandssituation im Backend. Eine zwischenzeitlich gebuchte
            // oder reservierte Position wird dann nicht blind gelöscht.
            await databaseSupabase.Client.From<Lagerbestand>()
                .Where(x => x.FirmaId == firmaId && x.Id == lagerbestandId)
                .Where(x => x.BestandMenge == 0 && x.ReserviertMenge == 0)
                .Delete();

            // A Delete that matches zero rows raises no error, so the row is read back. If it
            // still exists, the zero-stock and zero-reservation predicates blocked the delete, and
            // the caller is asked to reload. If the row is already gone, the read finds nothing
            // and the method returns normally.
            var verbliebene = await databaseSupabase.Client.From<Lagerbestand>()
                .Where(x => x.FirmaId == firmaId && x.Id == lagerbestandId)
                .Get();
            if (verbliebene.Models.Count > 0)
            {
                throw new InvalidOperationException(
                    "Die Lagerposition ist nicht mehr leer. Bitte den Bestand neu laden.");
            }
        }

        /// <summary>
        /// Aktuelle Bestandszeile für eine Pflege-Vorprüfung. Null bedeutet:
        /// die ausgewählte Position ist inzwischen nicht mehr vorhanden.
        /// </summary>
        public async Task<Lagerbestand?> TryGetLagerbestandByIdAsync(int lagerbestandId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Filters by id only, with no company predicate. PflegeBestandsfelderAtomarAsync uses
            // this read to return the row as it stands after its RPC, and null means the row no
            // longer exists.
            var liste = (await databaseSupabase.Client.From<Lagerbestand>()
                .Select("*")
                .Where(x => x.Id == lagerbestandId)
                .Get()).Models;
            return liste?.FirstOrDefault();
        }

        public async Task<List<Lagerbewegung>> GetLagerbewegungenAsync(
            DateTime fromdate, DateTime bisDate)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Both bounds are inclusive. Results come newest first by datum. There is no Range or
            // Limit, so the whole span is asked for in a single request.
            var result = await databaseSupabase.Client
                .From<Lagerbewegung>()
                .Select("*")
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Where(x => x.Datum >= fromdate)
                .Where(x => x.Datum <= bisDate)
                .Order("datum", Ordering.Descending)
                .Get();
            return result.Models;
        }

        public async Task<Lagerbestand> AddOrUpdateAsync(Lagerbestand lagerbestand)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Looks up the row by company, product and location. If one exists, its Id goes into
            // the passed object and the whole object is written over that row. Example: the triple
            // (1, 7, 3) already exists with id 42, so the passed object gets Id 42 and updates row
            // 42.
            var existing = await TryGetLagerbestandAsync(
                lagerbestand.FirmaId, lagerbestand.ProduktId, lagerbestand.LagerOrtId);

            if (existing != null)
            {
                lagerbestand.Id = existing.Id;
                await databaseSupabase.Client.From<Lagerbestand>().Update(lagerbestand);
            }
            else
            {
                // When no row exists, the insert echo replaces the passed object, so the caller
                // receives the id assigned by the backend. The null-forgiving operator assumes the
                // insert returns a model.
                var inserted = await databaseSupabase.Client
                    .From<Lagerbestand>().Insert(lagerbestand);
                lagerbestand = inserted.Model!;
            }

            return lagerbestand;
        }
    
        public async Task<ObservableCollection<Lagerbestand>> GetLagerbestaendeAsync(int firma_id, int produktId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Returns every location row of one product for the given company, in one request
            // without paging.
            var result = await databaseSupabase.Client
                .From<Lagerbestand>()
                .Where(x => x.FirmaId == firma_id)
                .Where(x => x.ProduktId == produktId)
                .Get();
            return new ObservableCollection<Lagerbestand>(result.Models);
        }

        public async Task<ObservableCollection<LagerOrt>> GetLagerorteAsync(int firmaId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Reads the locations of an explicit company in one request. Unlike GetLagerorte, it
            // does not page, so it relies on a single response covering all rows.
            var result = await databaseSupabase.Client
                .From<LagerOrt>()
                .Where(x => x.FirmaId == firmaId)
                .Get();
            return new ObservableCollection<LagerOrt>(result.Models);
        }

        /// <summary>
        /// Prüft, ob ein Artikel Varianten besitzt (mindestens ein
        /// Produkt mit VaterProduktId = produktId).
        /// </summary>
        public async Task<bool> HatKindArtikelAsync(int produktId)
        {
            // A non-positive id cannot be a parent, so the method answers false without a request.
            if (produktId <= 0)
                return false;

            await databaseSupabase.EnsureSessionValidAsync();
            // The column is named by nameof, so the backend column must carry the same name as the
            // property. Limit(1) is used because only the existence of one variant matters.
            var result = await databaseSupabase.Client
                .From<Produkt>()
                .Filter<int>(nameof(Produkt.VaterProduktId), Operator.Equals, produktId)
                .Limit(1)
                .Get();

            return result.Models.Count > 0;
        }

        /// <summary>
        /// Wirft eine InvalidOperationException, wenn der Artikel ein
        /// Vater-Artikel mit Varianten ist.
        /// </summary>
        private async Task ThrowWennVaterArtikelAsync(int produktId)
        {
            // Uses the same existence check and raises the blocking message from
            // LagerVaterArtikelGuard when the product has at least one variant.
            if (await HatKindArtikelAsync(produktId))
                throw new InvalidOperationException(LagerVaterArtikelGuard.BuchungGesperrtMeldung());
        }

        // ----------------------------------------------------
        // Bestands- und Lagerortbuchungen ohne direkte Bestandsüberschreibung
        // ----------------------------------------------------
        // Die Buchung selbst wird atomar im Backend ausgeführt
        // (RPC 'lager_buchen_atomar'); zurück kommt der neue Bestand.
        // ----------------------------------------------------

        /// <summary>
        /// Bucht <paramref name="menge"/> von einem Lagerort in einen
        /// anderen Lagerort und schreibt eine Lagerbewegung.
        /// </summary>
        public async Task UmbuchenAsync(
            int firmaId,
            int produktId,
            int vonLagerOrtId,
            int nachLagerOrtId,
            int menge,
            string referenz,
            string notiz,
            Guid userId,
            DateTime? buchungsdatum = null)
        {
            // Transfer mode "um" with both source and target location. The new stock figure from
            // BuchenAtomarAsync is discarded here, and the optional booking date is passed through
            // unchanged.
            await BuchenAtomarAsync(
                firmaId, produktId, "um", menge, vonLagerOrtId, nachLagerOrtId,
                referenz, notiz, userId, buchungsdatum);
        }

        /// <summary>
        /// Erhoeht den Bestand eines Artikels in einem Lagerort
        /// um <paramref name="menge"/>. Schreibt eine Lagerbewegung.
        /// </summary>
        public Task<int> EinbuchenAsync(
            int firmaId,
            int produktId,
            int lagerortId,
            int menge,
            string notiz,
            Guid userId)
        {
            // Receipt mode "ein" with no source and only a target location. The reference is sent
            // as an empty string and no booking date is given. The resulting stock count is
            // returned.
            return BuchenAtomarAsync(
                firmaId, produktId, "ein", menge, null, lagerortId,
                referenz: "", notiz, userId);
        }

        /// <summary>
        /// Verringert den Bestand eines Artikels in einem Lagerort
        /// um <paramref name="menge"/>. Schreibt eine Lagerbewegung.
        /// </summary>
        public Task<int> AusbuchenAsync(
            int firmaId,
            int produktId,
            int lagerortId,
            int menge,
            string notiz,
            Guid userId)
        {
            // Issue mode "aus" with only a source location and no target. The reference is sent as
            // an empty string. The stock count after the booking is returned.
            return BuchenAtomarAsync(
                firmaId, produktId, "aus", menge, lagerortId, null,
                referenz: "", notiz, userId);
        }

        /// <summary>
        /// Bucht eine vorbereitete Lagerbewegung atomar über das Backend.
        /// </summary>
        public Task<int> BucheLagerbewegungAtomarAsync(Lagerbewegung bewegung)
        {
            // The direction comes from Modus(bewegung) and the two location ids, so the quantity
            // is sent as its absolute value: a MengeDelta of -5 goes out as 5. Math.Abs throws
            // OverflowException for int.MinValue. A delta of 0 passes only if Modus yields "kor";
            // otherwise BuchenAtomarAsync rejects it. Batch, serial number, best-before date and
            // the before/after stock figures are passed through.
            return BuchenAtomarAsync(
                bewegung.FirmaId, bewegung.ProduktId, Lager.LagerBuchungsFormat.Modus(bewegung),
                Math.Abs(bewegung.MengeDelta), bewegung.LagerOrtVonId, bewegung.LagerOrtNachId,
                bewegung.Referenz, bewegung.Notiz, bewegung.UserId, bewegung.Datum,
                bewegung.Charge, bewegung.Seriennummer, bewegung.Mhd,
                bewegung.BestandVorher, bewegung.BestandNachher);
        }

        public async Task<Lager.LagerBestandPflegeergebnis> PflegeBestandsfelderAtomarAsync(
            Lager.LagerBestandPflegeauftrag auftrag)
        {
            // Rejects a null order before any session work.
            ArgumentNullException.ThrowIfNull(auftrag);

            await databaseSupabase.EnsureSessionValidAsync();
            // The session user id must parse as a non-empty Guid. A missing session, user or id,
            // or Guid.Empty, stops the method before anything is written.
            if (!Guid.TryParse(databaseSupabase.Session?.User?.Id, out var userId) || userId == Guid.Empty)
                throw new InvalidOperationException(
                    "Für die Bestandsbearbeitung fehlt eine gültige Anmeldung.");

            // The order object receives the logged-in company from GetFirmaIdOrThrow and the
            // parsed user id, so the caller supplies neither.
            var parameter = new Dictionary<string, object?>
            {
                ["p_auftrag"] = auftrag.Json(databaseSupabase.GetFirmaIdOrThrow(), userId)
            };
            var response = await databaseSupabase.Client.Rpc(
                "lager_bestandsfelder_pflegen", parameter);
            // LiesBestand reads the stock figure after maintenance from the raw RPC content.
            var bestandNachher = Lager.LagerBuchungsFormat.LiesBestand(response.Content);
            // The row is read back by auftrag.Id after the RPC, so the result combines the
            // reported stock figure with the stored row. The row is null if the position no longer
            // exists.
            var bestand = await TryGetLagerbestandByIdAsync(auftrag.Id);
            return new Lager.LagerBestandPflegeergebnis(bestandNachher, bestand);
        }

        private async Task<int> BuchenAtomarAsync(
            int firmaId,
            int produktId,
            string modus,
            int menge,
            int? von,
            int? nach,
            string? referenz,
            string notiz,
            Guid userId,
            DateTime? buchungsdatum = null,
            string? charge = null,
            string? seriennummer = null,
            DateTime? mhd = null,
            int? bestandVorher = null,
            int? bestandNachher = null)
        {
            // The quantity is checked before the session: negative values are always rejected, and
            // zero is allowed only in mode "kor". Example: menge 0 with "ein" throws
            // ArgumentOutOfRangeException, while menge 0 with "kor" goes on to the RPC.
            if (menge < 0 || (menge == 0 && modus != "kor"))
                throw new ArgumentOutOfRangeException(nameof(menge));
            await databaseSupabase.EnsureSessionValidAsync();

            // Both the company and the user of the session must be valid before any id comparison.
            var firmaIdAngemeldet = databaseSupabase.GetFirmaIdOrThrow();
            if (!Guid.TryParse(databaseSupabase.Session?.User?.Id, out var benutzerIdAngemeldet) || benutzerIdAngemeldet == Guid.Empty)
                throw new InvalidOperationException(
                    "Für die Lagerbuchung fehlt eine gültige Anmeldung.");

            // A firmaId of zero or less falls back to the session company, and Guid.Empty falls
            // back to the session user. Example: logged-in company 7 and firmaId 0 becomes 7,
            // whereas firmaId 8 fails the check below.
            if (firmaId <= 0)
                firmaId = firmaIdAngemeldet;
            if (userId == Guid.Empty)
                userId = benutzerIdAngemeldet;

            // After the fallbacks, any explicit company or user that differs from the session is
            // rejected. Every booking that reaches the RPC therefore carries the logged-in company
            // and user.
            if (firmaId != firmaIdAngemeldet || userId != benutzerIdAngemeldet)
                throw new InvalidOperationException(
                    "Die Lagerbuchung gehört nicht zur angemeldeten Firma oder zum Benutzer.");

            // Erstelle packs all booking fields into one order object, which is sent as the only
            // RPC parameter p_auftrag.
            var buchung = Lager.LagerBuchungsFormat.Erstelle(firmaId, produktId, modus,
                menge, von, nach, referenz, notiz, userId, buchungsdatum, charge,
                seriennummer, mhd, bestandVorher, bestandNachher);
            var parameter = new Dictionary<string, object?>
            {
                ["p_auftrag"] = buchung
            };
            var response = await databaseSupabase.Client.Rpc("lager_buchen_atomar", parameter);
            // The RPC answers with the new stock figure, which LiesBestand extracts from the raw
            // response content.
            return Lager.LagerBuchungsFormat.LiesBestand(response.Content);
        }

        // ----------------------------------------------------
        // Lagerbewegungen je Artikel (für Verkaufspreis-Dialog)
        // ----------------------------------------------------
       
        /// <summary>
        /// Lagerbewegungen für einen bestimmten Artikel lesen –
        /// die neuesten zuerst, begrenzt auf <paramref name="limit"/>.
        /// Die Abfrage ist bewusst als Cursor über die technische ID
        /// aufgebaut und vermeidet OFFSET. Das verhindert sowohl
        /// doppelte/ausgelassene Zeilen bei Datumsgleichheit als auch
        /// wachsende Lesekosten in tiefen Historienseiten.
        /// </summary>
        public async Task<List<Lagerbewegung>> GetLagerbewegungenByProduktIdAsync(
            int firmaId,
            int produktId,
            int limit = 50)
        {
            // Non-positive company, product or limit values return an empty list without a
            // request.
            if (firmaId <= 0 || produktId <= 0 || limit <= 0)
                return new List<Lagerbewegung>();

            await databaseSupabase.EnsureSessionValidAsync();

            // The page function treats a null cursor as the first page with no id bound, and
            // otherwise keeps only ids below the cursor. Range(0, anzahl - 1) asks for anzahl
            // rows; for example, anzahl 50 gives Range(0, 49). The loader receives b.Id and the
            // overall limit.
            return await ExportSeitenLader.LadeNeuesteAsync(async (vorId, anzahl) =>
            {
                var abfrage = databaseSupabase.Client.From<Lagerbewegung>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.ProduktId == produktId);
                if (vorId is { } cursorId)
                    abfrage = abfrage.Where(x => x.Id < cursorId);

                // Descending id order makes the newest movements come first and keeps the "id
                // below cursor" step gap-free.
                return (await abfrage
                    .Order(x => x.Id, Ordering.Descending)
                    .Range(0, anzahl - 1)
                    .Get()).Models;
            }, b => b.Id, limit);
        }

        /// <summary>
        /// Originalbewegungen zu konkreten Belegreferenzen lesen. Die
        /// Vollrücknahme braucht eine vollständige Referenzabdeckung der
        /// angezeigten Artikelzeilen; deshalb wird nicht über Limit oder
        /// Offset, sondern gezielt per Firma und Referenz gesucht.
        /// </summary>
        public async Task<List<Lagerbewegung>> GetLagerbewegungenByReferenzenAsync(
            int firmaId,
            IReadOnlyCollection<string> referenzen)
        {
            var ergebnis = new List<Lagerbewegung>();
            // Blank references are dropped, the others are trimmed, and duplicates are removed
            // ignoring case, keeping the first spelling. Example: [" A1", "a1", "", "B2"] becomes
            // ["A1", "B2"]. A null collection is treated as empty.
            var refs = (referenzen ?? Array.Empty<string>())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // With an invalid company or no usable reference, the empty list is returned without a
            // request.
            if (firmaId <= 0 || refs.Count == 0)
                return ergebnis;

            await databaseSupabase.EnsureSessionValidAsync();
            // References go in chunks of 40 into an IN filter; for example, 95 references make
            // requests of 40, 40 and 15. Each chunk is sorted by datum on its own, so the combined
            // list is in ascending order only within each chunk.
            foreach (var seite in refs.Chunk(40))
            {
                var response = await databaseSupabase.Client.From<Lagerbewegung>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("referenz", Operator.In, seite.Select(r => (object)r).ToList())
                    .Order("datum", Ordering.Ascending)
                    .Get();
                ergebnis.AddRange(response.Models);
            }
            return ergebnis;
        }

        /// <summary>
        /// Sucht den Lagerort der Firma anhand seiner technischen ID.
        /// </summary>
        public async Task<LagerOrt?> GetLagerortByTechnischeIdAsync(string? technischeId)
        {
            // A blank id returns null without a request. Otherwise the first location of the
            // session company whose technische_id equals the value exactly is returned.
            if (string.IsNullOrWhiteSpace(technischeId))
                return null;

            await databaseSupabase.EnsureSessionValidAsync();
            var result = await databaseSupabase.Client.From<LagerOrt>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("technische_id", Operator.Equals, technischeId)
                .Limit(1)
                .Get();

            return result.Models.FirstOrDefault();
        }

        /// <summary>
        /// Lagerort anhand des QR-Codes oder der technischen ID finden.
        /// </summary>
        public async Task<LagerOrt?> GetLagerortByQrCodeAsync(string qrCode)
        {
            if (string.IsNullOrWhiteSpace(qrCode))
                return null;

            await databaseSupabase.EnsureSessionValidAsync();

            // The Or filter matches a location whose qr_code or technische_id equals the scanned
            // text. No Order is set, so if several rows match, the backend decides which single
            // row Limit(1) returns.
            var q = databaseSupabase.Client.From<LagerOrt>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Or(new List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
                {
                    new QueryFilter("qr_code", Operator.Equals, qrCode),
                    new QueryFilter("technische_id", Operator.Equals, qrCode)
                })
                .Limit(1);

            var result = await q.Get();
            return result.Models.FirstOrDefault();
        }

        /// <summary>
        /// Sucht Lagerorte nach Name / technische ID / Kurzcode und weiteren Feldern.
        /// Liefert max. <paramref name="limit"/> Vorschläge.
        /// </summary>
        public async Task<List<LagerOrt>> SearchLagerorteAsync(string suchbegriff, int limit = 50)
        {
            if (string.IsNullOrWhiteSpace(suchbegriff))
                return new List<LagerOrt>();

            await databaseSupabase.EnsureSessionValidAsync();

            // The term is trimmed and wrapped in % on both sides. ILIKE matches without regard to
            // case, and any % or _ typed into the term also acts as a wildcard.
            var patt = "%" + suchbegriff.Trim() + "%";
            // A location matches if any one of the twelve text columns contains the term. Results
            // are sorted by name and capped at limit.
            var q = databaseSupabase.Client.From<LagerOrt>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Or(new List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
                {
                    new QueryFilter("name",          Operator.ILike, patt),
                    new QueryFilter("technische_id", Operator.ILike, patt),
                    new QueryFilter("kurzcode",      Operator.ILike, patt),
                    new QueryFilter("anzeigename",   Operator.ILike, patt),
                    new QueryFilter("qr_code",       Operator.ILike, patt),
                    new QueryFilter("gebaeude",      Operator.ILike, patt),
                    new QueryFilter("regal",         Operator.ILike, patt),
                    new QueryFilter("platz",         Operator.ILike, patt),
                    new QueryFilter("bereich",       Operator.ILike, patt),
                    new QueryFilter("untereinheit",  Operator.ILike, patt),
                    new QueryFilter("feinposition",  Operator.ILike, patt),
                    new QueryFilter("bemerkungen",   Operator.ILike, patt)
                })
                .Order("name", Ordering.Ascending)
                .Limit(limit);

            var result = await q.Get();
            return result.Models;
        }
        
        /// <summary>
        /// Erzeugt <paramref name="anzahl"/> neue Lagerplatzcodes mit Status Neu
        /// und speichert sie blockweise zu je 500 Datensätzen.
        /// </summary>
        public async Task<List<LagerplatzQrCode>> GenerateQrCodesAsync(
            int anzahl, EtikettenFormat format)
        {
            // The count is checked against 1..10,000 before any session work, so an out-of-range
            // value never reaches the backend.
            if (anzahl <= 0 || anzahl > 10_000)
                throw new ArgumentOutOfRangeException(nameof(anzahl),
                    "Anzahl muss zwischen 1 und 10.000 liegen.");

            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            // The user id is parsed directly here, without the TryParse checks used elsewhere. A
            // missing session or user therefore shows up as an exception from the member access or
            // from Guid.Parse.
            var userId = Guid.Parse(databaseSupabase.Session!.User!.Id!);
            // One timestamp is shared by all codes of this call.
            var now    = DateTime.UtcNow;

            var results = new List<LagerplatzQrCode>();
            // All codes are built in memory first, each with its own GenerateCode value, status
            // Neu, the chosen label format and the session company.
            var neu = Enumerable.Range(0, anzahl)
                .Select(_ => new LagerplatzQrCode
                {
                    FirmaId       = firmaId,
                    Code          = LagerplatzQrCode.GenerateCode(),
                    Status        = QrCodeStatus.Neu,
                    EtikettenFormat = format,
                    Erstelldatum  = now,
                    ErstelltVon   = userId
                }).ToList();

            // Codes are inserted in blocks of 500; for example, 1,200 codes make blocks of 500,
            // 500 and 200. Each block is its own request, so blocks written before a failing one
            // remain stored.
            for (int start = 0; start < neu.Count; start += 500)
            {
                var block = neu.Skip(start).Take(500).ToList();
                var response = await databaseSupabase.Client.From<LagerplatzQrCode>()
                    .Insert(block);
                // If the echo has as many rows as the block, the echoed rows with backend ids are
                // kept. Otherwise the local objects of that block are returned without
                // backend-assigned values.
                results.AddRange(response.Models.Count == block.Count ? response.Models : block);
            }

            return results;
        }

        /// <summary>
        /// Liefert alle Lagerplatzcodes der Firma, die neuesten zuerst.
        /// </summary>
        public async Task<ObservableCollection<LagerplatzQrCode>> GetQrCodesAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Returns all codes of the company newest first by erstelldatum, in one request
            // without paging.
            var q = databaseSupabase.Client.From<LagerplatzQrCode>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("erstelldatum", Ordering.Descending);

            var result = await q.Get();
            return new ObservableCollection<LagerplatzQrCode>(result.Models);
        }

        /// <summary>
        /// Lagerplatzcodes ohne Lagerort-Zuordnung, die noch nicht
        /// zugeordnet sind.
        /// </summary>
        public async Task<List<LagerplatzQrCode>> GetUnzugeordneteQrCodesAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // A code counts as unassigned when lagerort_id IS NULL and its status is one of the
            // listed integers: raw 0, Neu or Gedruckt.
            var q = databaseSupabase.Client.From<LagerplatzQrCode>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("lagerort_id", Operator.Is, (int?)null)
                .Filter("status", Operator.In, new List<int>
                {
                    0,
                    (int)QrCodeStatus.Neu,
                    (int)QrCodeStatus.Gedruckt
                })
                .Order("erstelldatum", Ordering.Descending);

            var result = await q.Get();
            return result.Models;
        }

        /// <summary>
        /// Sucht einen Lagerplatzcode über den exakten Code.
        /// </summary>
        public async Task<LagerplatzQrCode?> GetQrCodeByCodeAsync(string code)
        {
            // A blank code returns null without a request. Otherwise the code must match exactly
            // within the session company.
            if (string.IsNullOrWhiteSpace(code))
                return null;

            await databaseSupabase.EnsureSessionValidAsync();

            var q = databaseSupabase.Client.From<LagerplatzQrCode>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("code", Operator.Equals, code)
                .Limit(1);

            var result = await q.Get();
            return result.Models.FirstOrDefault();
        }

        /// <summary>
        /// Aktualisiert einen Lagerplatzcode (Status, LagerortId, Etikettenformat, …).
        /// </summary>
        public async Task<LagerplatzQrCode?> UpdateQrCodeAsync(LagerplatzQrCode qrCode)
        {
            if (qrCode == null) throw new ArgumentNullException(nameof(qrCode));
            await databaseSupabase.EnsureSessionValidAsync();
            // The company id is overwritten with the session company before writing. The row is
            // matched by Id alone, and the first echo row is returned, or the passed object if
            // there is no echo.
            qrCode.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client.From<LagerplatzQrCode>()
                .Where(x => x.Id == qrCode.Id)
                .Update(qrCode);
            return response.Models.FirstOrDefault() ?? qrCode;
        }

        /// <summary>
        /// Ordnet einen QR-Code einem Lagerort zu (Status → Zugeordnet).
        /// </summary>
        public async Task ZuordneQrCodeAsync(int qrCodeId, int lagerortId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Sets location, status Zugeordnet and a UTC assignment time in one update, matched by
            // code id and session company. If nothing matches, no error is raised.
            await databaseSupabase.Client.From<LagerplatzQrCode>()
                .Where(x => x.Id == qrCodeId && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Set(x => x.LagerortId, lagerortId)
                .Set(x => x.StatusInt, (int)QrCodeStatus.Zugeordnet)
                .Set(x => x.ZuordnungDatum, DateTime.UtcNow)
                .Update();
        }

        /// <summary>
        /// Markiert die übergebenen Lagerplatzcodes als „Gedruckt",
        /// seitenweise zu je 200 Codes.
        /// </summary>
        public async Task MarkQrCodesAlsGedrucktAsync(IEnumerable<int> qrCodeIds)
        {
            // The ids are materialised once. A null or empty input returns without a session check
            // or request.
            var ids = qrCodeIds?.ToList();
            if (ids == null || ids.Count == 0) return;

            await databaseSupabase.EnsureSessionValidAsync();
            // Every page uses the same print timestamp.
            var now = DateTime.UtcNow;

            // Updates run in pages of 200 ids; for example, 450 ids make pages of 200, 200 and 50.
            // Each page is a separate request limited to the session company.
            for (int start = 0; start < ids.Count; start += 200)
            {
                var seite = ids.Skip(start).Take(200).ToList();
                await databaseSupabase.Client.From<LagerplatzQrCode>()
                    .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                    .Filter("id", Operator.In, seite)
                    .Set(x => x.StatusInt, (int)QrCodeStatus.Gedruckt)
                    .Set(x => x.DruckDatum, now)
                    .Update();
            }
        }

        // ----------------------------------------------------
        // Lagerplatz-Historie & Favoriten (mobiles Annahme-Modul)
        // ----------------------------------------------------

        public async Task<LagerplatzHistorie> AddHistorieAsync(LagerplatzHistorie historie)
        {
            if (historie == null) throw new ArgumentNullException(nameof(historie));
            await databaseSupabase.EnsureSessionValidAsync();
            // The company is always set from the session, and a default timestamp is replaced with
            // the current UTC time before the insert. The echo is returned if present, otherwise
            // the passed object.
            historie.FirmaId = databaseSupabase.FirmenModel.Id;
            if (historie.Zeitstempel == default)
                historie.Zeitstempel = DateTime.UtcNow;
            var response = await databaseSupabase.Client.From<LagerplatzHistorie>().Insert(historie);
            return response.Models.FirstOrDefault() ?? historie;
        }

        public async Task<List<LagerplatzHistorie>> GetHistorieByLagerortAsync(int lagerortId, int limit = 100)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Returns entries for one location, newest first, capped at limit (default 100).
            var response = await databaseSupabase.Client.From<LagerplatzHistorie>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("lagerort_id", Operator.Equals, lagerortId)
                .Order("zeitstempel", Ordering.Descending)
                .Limit(limit)
                .Get();
            return response.Models;
        }

        public async Task<List<LagerplatzHistorie>> GetHistorieByProduktAsync(int produktId, int limit = 100)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Returns entries for one product within the session company, newest first, capped at
            // limit.
            var response = await databaseSupabase.Client.From<LagerplatzHistorie>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("produkt_id", Operator.Equals, produktId)
                .Order("zeitstempel", Ordering.Descending)
                .Limit(limit)
                .Get();
            return response.Models;
        }

        public async Task<ObservableCollection<LagerplatzFavorit>> GetFavoritenAsync(Guid benutzerId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Returns the favourites of one user in the session company, ordered by sort_order and
            // then by erstelldatum for equal sort values.
            var response = await databaseSupabase.Client.From<LagerplatzFavorit>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Where(x => x.BenutzerId == benutzerId)
                .Order("sort_order", Ordering.Ascending)
                .Order("erstelldatum", Ordering.Ascending)
                .Get();
            return new ObservableCollection<LagerplatzFavorit>(response.Models);
        }

        public async Task<LagerplatzFavorit> AddFavoritAsync(LagerplatzFavorit favorit)
        {
            if (favorit == null) throw new ArgumentNullException(nameof(favorit));
            await databaseSupabase.EnsureSessionValidAsync();
            // The company is taken from the session, and a default creation date becomes the
            // current UTC time. The method returns the echo, or the passed object if there is no
            // echo.
            favorit.FirmaId = databaseSupabase.FirmenModel.Id;
            if (favorit.Erstelldatum == default)
                favorit.Erstelldatum = DateTime.UtcNow;
            var response = await databaseSupabase.Client.From<LagerplatzFavorit>().Insert(favorit);
            return response.Models.FirstOrDefault() ?? favorit;
        }

        public async Task DeleteFavoritAsync(int favoritId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Requires both favourite id and session company to match, so an id of another company
            // deletes nothing.
            await databaseSupabase.Client.From<LagerplatzFavorit>()
                .Where(x => x.Id == favoritId && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Delete();
        }

        // ----------------------------------------------------
        // Inventur (Kopf + Positionen)
        // ----------------------------------------------------

        /// <summary>
        /// Legt einen neuen Inventurkopf an. Liefert das „Model"-Echo zurück
        /// (inkl. serverseitig vergebener ID); ohne Echo den übergebenen Kopf.
        /// </summary>
        public async Task<LagerplatzInventur> InsertInventurAsync(LagerplatzInventur inventur)
        {
            if (inventur == null) throw new ArgumentNullException(nameof(inventur));
            await databaseSupabase.EnsureSessionValidAsync();
            // The company comes from the session. The echo passes through
            // InventurZeitNormalisierung.Kopf; if there is no echo, the passed head is returned as
            // it was, without that normalisation.
            inventur.FirmaId = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client.From<LagerplatzInventur>().Insert(inventur);
            return InventurZeitNormalisierung.Kopf(
                response.Models.FirstOrDefault()) ?? inventur;
        }

        /// <summary>
        /// Aktualisiert einen Inventurkopf (Build-/Status-Updates). Liefert
        /// das Backend-Echo zurück; ohne Echo den übergebenen Kopf.
        /// </summary>
        public async Task<LagerplatzInventur?> UpdateInventurAsync(LagerplatzInventur inventur)
        {
            if (inventur == null) throw new ArgumentNullException(nameof(inventur));
            await databaseSupabase.EnsureSessionValidAsync();
            inventur.FirmaId = databaseSupabase.FirmenModel.Id;
            // Matched by id and session company. Because the fallback is the non-null input, this
            // method in effect never returns null despite its nullable type.
            var response = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Where(x => x.Id == inventur.Id && x.FirmaId == inventur.FirmaId)
                .Update(inventur);
            return InventurZeitNormalisierung.Kopf(response.Models.FirstOrDefault()) ?? inventur;
        }

        public async Task<LagerplatzInventur?> GetInventurAsync(int inventurId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Reads one head of the session company by id and passes the first row, or its
            // absence, through Kopf, as the other head reads here do.
            var response = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Where(x => x.Id == inventurId && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Limit(1)
                .Get();
            return InventurZeitNormalisierung.Kopf(response.Models.FirstOrDefault());
        }

        public async Task<List<LagerplatzInventur>> GetInventurenByLagerortAsync(int lagerortId, int limit = 20)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Returns the heads of one location with the most recently started first, capped at
            // limit (default 20), normalised through Koepfe.
            var response = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Where(x => x.LagerortId == lagerortId)
                .Order("gestartet_am", Ordering.Descending)
                .Limit(limit)
                .Get();
            return InventurZeitNormalisierung.Koepfe(response.Models);
        }

        /// <summary>
        /// Aktualisiert Zaehlkennzahlen nur, solange der Backend-Kopf noch im
        /// erwarteten Ausgangs- oder bereits im Zielstatus ist. Das atomare
        /// Predicate verhindert, dass ein älterer Snapshot einen bereits
        /// abgeschlossenen oder verworfenen Kopf überschreibt.
        /// </summary>
        public async Task<bool> UpdateInventurKopfzahlenAsync(
            int inventurId, InventurStatus erwarteterStatus,
            InventurStatus neuerStatus, int positionenGesamt, int positionenGezaehlt,
            int positionenMitAbweichung)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            // The status must be either the expected or the new value, so a repeated call after a
            // successful first write still matches, because the row already holds the new status.
            // A head moved by another writer to any other status, such as Abgeschlossen, matches
            // neither, nothing is written and false is returned.
            var erlaubteStatuswerte = new List<object>
            {
                (int)erwarteterStatus,
                (int)neuerStatus
            };
            var response = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Where(x => x.Id == inventurId)
                .Where(x => x.FirmaId == firmaId)
                .Filter("status", Operator.In, erlaubteStatuswerte)
                .Set(x => x.PositionenGesamt, positionenGesamt)
                .Set(x => x.PositionenGezaehlt, positionenGezaehlt)
                .Set(x => x.PositionenMitAbweichung, positionenMitAbweichung)
                .Set(x => x.StatusInt, (int)neuerStatus)
                .Update();
            // Success means at least one row came back from the update.
            return response.Models.Count > 0;
        }

        /// <summary>
        /// Alle weder abgeschlossenen noch verworfenen Inventuren – Standard-Filter
        /// für die Inventurliste / das Mobile-Verlaufsportal.
        /// </summary>
        public async Task<List<LagerplatzInventur>> GetOffeneInventurenAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The two NotEqual filters combine with AND, so heads in status Abgeschlossen or
            // Storniert are both left out. Results come newest start first.
            var response = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("status", Operator.NotEqual,
                        (int)InventurStatus.Abgeschlossen)
                .Filter("status", Operator.NotEqual,
                        (int)InventurStatus.Storniert)
                .Order("gestartet_am", Ordering.Descending)
                .Get();
            return InventurZeitNormalisierung.Koepfe(response.Models);
        }

        public async Task<InventurPosition> InsertInventurPositionAsync(InventurPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));
            await databaseSupabase.EnsureSessionValidAsync();
            // The company is set from the session. The echo is normalised through Position;
            // without an echo, the passed position is returned.
            position.FirmaId = databaseSupabase.FirmenModel.Id;
            var response = await databaseSupabase.Client.From<InventurPosition>().Insert(position);
            return InventurZeitNormalisierung.Position(
                response.Models.FirstOrDefault()) ?? position;
        }

        public async Task<InventurPosition> UpdateInventurPositionAsync(InventurPosition position)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));

            // The position's own SeriennummernJson serves as the expected stored value, so the
            // write goes through only while the stored serial-number JSON equals it. Otherwise
            // InvalidOperationException asks for a reload. The passed object is returned, not the
            // echo.
            if (!await TryUpdateInventurPositionAsync(position, position.SeriennummernJson))
                throw new InvalidOperationException(
                    "Die Seriennummern wurden zwischenzeitlich geändert. Bitte die Position neu laden.");

            return position;
        }

        /// <summary>
        /// Desktop variant: the check on the serial-number JSON only, with no source-time
        /// condition.
        /// </summary>
        public Task<bool> TryUpdateInventurPositionAsync(
            InventurPosition position, string? erwarteteSeriennummernJson)
            => TryUpdateInventurPositionInternAsync(position, erwarteteSeriennummernJson, mobil: false);

        /// <summary>
        /// Mobile variant: in addition, the position's MobileQuellzeitUtc must be newer than the
        /// stored one.
        /// </summary>
        public Task<bool> TryUpdateInventurPositionMobilAsync(
            InventurPosition position, string? erwarteteSeriennummernJson)
            => TryUpdateInventurPositionInternAsync(position, erwarteteSeriennummernJson, mobil: true);

        private async Task<bool> TryUpdateInventurPositionInternAsync(
            InventurPosition position, string? erwarteteSeriennummernJson, bool mobil)
        {
            if (position == null) throw new ArgumentNullException(nameof(position));

            await databaseSupabase.EnsureSessionValidAsync();
            // The company is set from the session before it is used as a filter and written with
            // the row.
            position.FirmaId = databaseSupabase.FirmenModel.Id;

            // Optimistic check: id, company and stored seriennummern_json must all match. A null
            // expected value is compared as an empty string.
            var abfrage = databaseSupabase.Client.From<InventurPosition>()
                .Where(x => x.Id == position.Id && x.FirmaId == position.FirmaId)
                .Filter("seriennummern_json", Operator.Equals,
                        erwarteteSeriennummernJson ?? "");
            if (mobil)
            {
                // A mobile write without a source time fails with ArgumentException before any
                // request. The time is sent as round-trip ISO 8601 text ("O", invariant culture)
                // for the LessThan comparison. Example: stored 10:00 and new 09:00 matches neither
                // branch, so false is returned.
                var quellzeit = position.MobileQuellzeitUtc
                    ?? throw new ArgumentException("Mobiler Quellzeitpunkt fehlt.", nameof(position));
                // Nur schreiben, wenn der gespeicherte mobile Quellzeitpunkt fehlt
                // oder älter als der neue ist.
                abfrage = abfrage.Or(new List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
                {
                    new QueryFilter("mobile_quellzeit_utc", Operator.Is, "null"),
                    new QueryFilter("mobile_quellzeit_utc", Operator.LessThan,
                        quellzeit.ToString("O", CultureInfo.InvariantCulture))
                });
            }
            var response = await abfrage.Update(position);
            // Exactly one updated row means success. Zero rows means the serial numbers or the
            // mobile source time no longer matched.
            return response.Models.Count == 1;
        }

        public async Task<InventurPosition?> GetInventurPositionAsync(int positionId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Reads one position by id and session company, normalised through Position.
            var response = await databaseSupabase.Client.From<InventurPosition>()
                .Where(x => x.Id == positionId && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Limit(1)
                .Get();
            return InventurZeitNormalisierung.Position(response.Models.FirstOrDefault());
        }

        public async Task<List<InventurPosition>> GetInventurPositionenAsync(int inventurId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // All positions of the inventory are read with the 500-row id cursor. They are then
            // re-sorted in memory by product and by id for equal products, and normalised.
            var firmaId = databaseSupabase.FirmenModel.Id;

            // Standardlimit darf die Positionsliste nicht verdecken; stabile
            // Artikel-Reihenfolge bleibt für Zählung und Portale unverändert.
            var response = await ExportSeitenLader.LadeAlleAsync(async letzteId =>
                (await databaseSupabase.Client.From<InventurPosition>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.InventurId == inventurId)
                    .Where(x => x.Id > letzteId)
                    .Order(x => x.Id, Ordering.Ascending)
                    .Range(0, 499)
                    .Get()).Models,
                p => p.Id);
            return InventurZeitNormalisierung.Positionen(response
                .OrderBy(p => p.ProduktId)
                .ThenBy(p => p.Id)
                .ToList());
        }

        public async Task<List<LagerplatzInventur>> GetInventurenAsync(int limit = 200)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // A limit of zero or less falls back to 200. Heads come newest start first.
            var response = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("gestartet_am", Ordering.Descending)
                .Limit(limit <= 0 ? 200 : limit)
                .Get();
            return InventurZeitNormalisierung.Koepfe(response.Models);
        }

        /// <summary>
        /// Liefert die Inventurnummern aller Inventuren, deren Nummer das
        /// angegebene Kalenderjahr enthält.
        /// </summary>
        public async Task<List<string>> GetInventurNummernAsync(int jahr)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The year is padded to four digits; for example, jahr 5 gives "%-0005-%". Only
            // numbers containing that dash-framed segment anywhere match. Blank numbers are
            // dropped from the result.
            var response = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("inventur_nummer", Operator.Like, $"%-{jahr:D4}-%")
                .Get();
            return response.Models
                .Select(m => m.InventurNummer)
                .Where(n => !String.IsNullOrWhiteSpace(n))
                .ToList();
        }

        /// <summary>
        /// Legt eine Lagerplatzinventur nur an, wenn für den Lagerort noch keine
        /// aktive Inventur besteht. Rückgabe: neu angelegt / bestehende Inventur.
        /// </summary>
        public async Task<(LagerplatzInventur, LagerplatzInventur?)>
            InsertInventurExklusivAsync(LagerplatzInventur inventur)
        {
            // The returned tuple holds either (new head, null) or (null, existing active head).
            // The first item is null whenever nothing was inserted.
            if (inventur is null) throw new ArgumentNullException(nameof(inventur));
            await databaseSupabase.EnsureSessionValidAsync();
            inventur.FirmaId = databaseSupabase.FirmenModel.Id;

            // An active head here is one in neither Abgeschlossen nor Storniert for the same
            // location. The highest id wins if there are several, and finding one skips the
            // insert.
            var vorhanden = (await databaseSupabase.Client.From<LagerplatzInventur>()
                .Where(x => x.FirmaId == inventur.FirmaId && x.LagerortId == inventur.LagerortId)
                .Filter("status", Operator.NotEqual,
                        (int)InventurStatus.Abgeschlossen)
                .Filter("status", Operator.NotEqual,
                        (int)InventurStatus.Storniert)
                .Order("id", Ordering.Descending)
                .Limit(1).Get()).Models;
            var bestehende = InventurZeitNormalisierung.Kopf(vorhanden.FirstOrDefault());
            if (bestehende is not null)
                return (null!, bestehende);

            try
            {
                // The check and the insert are separate requests. An insert that fails because
                // another writer created an active head in between is caught below.
                var eingefuegt = await databaseSupabase.Client.From<LagerplatzInventur>().Insert(inventur);
                return (InventurZeitNormalisierung.Kopf(eingefuegt.Models.FirstOrDefault())
                       ?? inventur, null);
            }
            catch (Exception ex) when (ex.Message is { } m &&
                (m.IndexOf("ux_lagerplatz_inventuren_aktiv", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 m.IndexOf("duplicate key", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // Only errors whose message names ux_lagerplatz_inventuren_aktiv or "duplicate
                // key" land here. The active head is read again and returned as the existing one;
                // if that read finds nothing, both items are null. All other exceptions propagate.
                var konkurrierend = (await databaseSupabase.Client.From<LagerplatzInventur>()
                    .Where(x => x.FirmaId == inventur.FirmaId && x.LagerortId == inventur.LagerortId)
                    .Filter("status", Operator.NotEqual,
                            (int)InventurStatus.Abgeschlossen)
                    .Filter("status", Operator.NotEqual,
                            (int)InventurStatus.Storniert)
                    .Order("id", Ordering.Descending)
                    .Limit(1).Get()).Models;
                return (null!, InventurZeitNormalisierung.Kopf(konkurrierend.FirstOrDefault()));
            }
        }

        // ----------------------------------------------------
        // Kampagnen-Inventur
        // ----------------------------------------------------

        private static async Task<T> KampagnenTabellen<T>(Func<Task<T>> aufruf)
        {
            // Runs the call. An exception whose text, obtained through Fehlertext, counts as a
            // missing table is rethrown as InventurKampagnenNichtVerfuegbarException built from
            // the original. Exceptions already of that type pass unchanged, so nested wrapped
            // calls such as InsertInventurKampagnePlaetzeAsync calling
            // GetInventurKampagnePlaetzeAsync are not wrapped twice. Any other exception
            // propagates as it is.
            try { return await aufruf(); }
            catch (Exception ex) when (!(ex is InventurKampagnenNichtVerfuegbarException) &&
                InventurKampagnenNichtVerfuegbarException.IstFehlendeTabelle(
                    InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                throw new InventurKampagnenNichtVerfuegbarException(ex);
            }
        }

        private static Task KampagnenTabellen(Func<Task> aufruf)
        {
            // Adapts a call without a result to the generic wrapper by returning a dummy true.
            return KampagnenTabellen<bool>(async () =>
            {
                await aufruf();
                return true;
            });
        }

        public Task<List<InventurKampagne>> GetInventurKampagnenAsync()
        {
            return KampagnenTabellen(async () =>
            {
                await databaseSupabase.EnsureSessionValidAsync();
                // Campaigns of the session company come newest reference date first, with id
                // descending as the tie breaker.
                var response = await databaseSupabase.Client.From<InventurKampagne>()
                    .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                    .Order("stichtag", Ordering.Descending)
                    .Order("id", Ordering.Descending)
                    .Get();
                return response.Models;
            });
        }

        public Task<InventurKampagne?> GetInventurKampagneAsync(int kampagneId)
        {
            return KampagnenTabellen(async () =>
            {
                await databaseSupabase.EnsureSessionValidAsync();
                // Returns one campaign by id and session company, or null.
                var response = await databaseSupabase.Client.From<InventurKampagne>()
                    .Where(x => x.Id == kampagneId && x.FirmaId == databaseSupabase.FirmenModel.Id)
                    .Limit(1)
                    .Get();
                return response.Models.FirstOrDefault();
            });
        }

        public Task<InventurKampagne> InsertInventurKampagneAsync(InventurKampagne kampagne)
        {
            return KampagnenTabellen(async () =>
            {
                // The null check runs inside the async wrapper, so the ArgumentNullException is
                // carried by the returned task rather than thrown at the call. Because it is not a
                // missing-table error, it is not converted.
                if (kampagne is null) throw new ArgumentNullException(nameof(kampagne));
                await databaseSupabase.EnsureSessionValidAsync();
                kampagne.FirmaId = databaseSupabase.FirmenModel.Id;
                var response = await databaseSupabase.Client.From<InventurKampagne>().Insert(kampagne);
                // Only the Id is copied from the echo into the passed campaign. Other values the
                // backend sets are not reflected.
                var erzeugt = response.Models.FirstOrDefault();
                if (erzeugt is not null)
                    kampagne.Id = erzeugt.Id;
                return kampagne;
            });
        }

        /// <summary>
        /// Ändert den Kampagnenstatus nur, falls der Datensatz noch den
        /// erwarteten Status besitzt.
        /// </summary>
        public Task<bool> UpdateInventurKampagneStatusAsync(
            int kampagneId, InventurKampagneStatus erwartet,
            InventurKampagneStatus neu, DateTime? abgeschlossenAm,
            Guid? abgeschlossenVon, string? abgeschlossenVonName, string? bemerkung)
        {
            return KampagnenTabellen(async () =>
            {
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                // Compare-and-set: the status filter makes the update apply only while the row
                // still holds the expected status.
                var abfrage = databaseSupabase.Client.From<InventurKampagne>()
                    .Where(x => x.Id == kampagneId)
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("status", Operator.Equals, (int)erwartet)
                    .Set(x => x.StatusInt, (int)neu);
                // Optional fields are set only when a value is given, so null leaves the column
                // unchanged; this method cannot clear them.
                if (abgeschlossenAm.HasValue)
                    abfrage = abfrage.Set(x => x.AbgeschlossenAm, abgeschlossenAm.Value);
                if (abgeschlossenVon.HasValue)
                    abfrage = abfrage.Set(x => x.AbgeschlossenVon, abgeschlossenVon.Value);
                if (abgeschlossenVonName != null)
                    abfrage = abfrage.Set(x => x.AbgeschlossenVonName, abgeschlossenVonName);
                if (bemerkung != null)
                    abfrage = abfrage.Set(x => x.Bemerkung, bemerkung);
                var response = await abfrage.Update();
                // True when at least one row matched and was updated.
                return response.Models.Count > 0;
            });
        }

        public Task<List<InventurKampagnePlatz>> GetInventurKampagnePlaetzeAsync(
            IEnumerable<int> kampagneIds)
        {
            return KampagnenTabellen(async () =>
            {
                // Ids are deduplicated. An empty or null input returns an empty list without a
                // session check or request.
                var ids = (kampagneIds ?? Array.Empty<int>()).Distinct().ToList();
                var liste = new List<InventurKampagnePlatz>();
                if (ids.Count == 0) return liste;
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                // Requests go in chunks of 200 campaign ids; for example, 450 ids make requests of
                // 200, 200 and 50. The result is sorted by campaign and then location.
                foreach (var chunk in ids.Chunk(200))
                {
                    var response = await databaseSupabase.Client.From<InventurKampagnePlatz>()
                        .Where(x => x.FirmaId == firmaId)
                        .Filter("kampagne_id", Operator.In, chunk.Select(i => (object)i).ToList())
                        .Get();
                    liste.AddRange(response.Models);
                }
                return liste.OrderBy(p => p.KampagneId).ThenBy(p => p.LagerortId).ToList();
            });
        }

        public Task InsertInventurKampagnePlaetzeAsync(
            IEnumerable<InventurKampagnePlatz> plaetze)
        {
            return KampagnenTabellen(async () =>
            {
                // Null entries are dropped. An empty remainder returns without a request.
                var liste = (plaetze ?? Array.Empty<InventurKampagnePlatz>())
                    .Where(p => p != null)
                    .ToList();
                if (liste.Count == 0) return;
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                foreach (var platz in liste)
                {
                    // Every place gets the session company, and a missing intake time becomes the
                    // current UTC time, before the duplicate check.
                    platz.FirmaId = firmaId;
                    if (platz.AufgenommenAm == default)
                        platz.AufgenommenAm = DateTime.UtcNow;
                }

                // Bereits vorhandene Plätze und Doppelungen im Aufruf werden nicht erneut eingefügt.
                var bestehende = await GetInventurKampagnePlaetzeAsync(liste.Select(p => p.KampagneId));
                // Pairs already stored and repeated pairs in the input are filtered out, and the
                // first entry of each repeated pair wins. Example: input (1,10), (1,10), (1,11)
                // with (1,11) stored inserts only one (1,10).
                var vorhanden = bestehende.Select(p => (p.KampagneId, p.LagerortId)).ToHashSet();
                var neu = liste
                    .Where(p => !vorhanden.Contains((p.KampagneId, p.LagerortId)))
                    .GroupBy(p => (p.KampagneId, p.LagerortId))
                    .Select(g => g.First())
                    .ToList();
                // New places are inserted in chunks of 200. Each chunk is its own request, so
                // earlier chunks stay if a later one fails.
                foreach (var chunk in neu.Chunk(200))
                {
                    await databaseSupabase.Client.From<InventurKampagnePlatz>()
                        .Insert(chunk.ToList());
                }
            });
        }

        public Task<int> DeleteInventurKampagnePlaetzeAsync(
            int kampagneId, IEnumerable<int> lagerortIds)
        {
            return KampagnenTabellen(async () =>
            {
                // Location ids are deduplicated. An empty list returns 0 without a request.
                var ids = (lagerortIds ?? Array.Empty<int>()).Distinct().ToList();
                if (ids.Count == 0) return 0;
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                var gesucht = ids.ToHashSet();
                // The return value is the number of matching places read before the delete, not a
                // count reported by the delete. Example: ids [5, 5, 6] where only 5 is a place of
                // the campaign gives 1.
                var vorher = (await GetInventurKampagnePlaetzeAsync(new[] { kampagneId }))
                    .Count(p => gesucht.Contains(p.LagerortId));
                // Deletes in chunks of 200 location ids, limited to the session company and the
                // campaign.
                foreach (var chunk in ids.Chunk(200))
                {
                    await databaseSupabase.Client.From<InventurKampagnePlatz>()
                        .Where(x => x.FirmaId == firmaId && x.KampagneId == kampagneId)
                        .Filter("lagerort_id", Operator.In, chunk.Select(i => (object)i).ToList())
                        .Delete();
                }
                return vorher;
            });
        }

        public Task<List<InventurKampagneSitzung>> GetInventurKampagneSitzungenAsync(
            IEnumerable<int> kampagneIds)
            => KampagnenSitzungenLesen(kampagneIds, "kampagne_id");

        public Task<List<InventurKampagneSitzung>> GetInventurKampagneSitzungenFuerInventurenAsync(
            IEnumerable<int> inventurIds)
            => KampagnenSitzungenLesen(inventurIds, "inventur_id");

        /// <summary>
        /// Shared reader for both session lookups: the spalte argument picks which column the IN
        /// filter uses (kampagne_id or inventur_id).
        /// </summary>
        private Task<List<InventurKampagneSitzung>> KampagnenSitzungenLesen(
            IEnumerable<int> werte, string spalte)
        {
            return KampagnenTabellen(async () =>
            {
                // Ids are deduplicated and an empty input returns an empty list without a request.
                // Chunks of 200 are read and the result is sorted by campaign and then inventory.
                var ids = (werte ?? Array.Empty<int>()).Distinct().ToList();
                var liste = new List<InventurKampagneSitzung>();
                if (ids.Count == 0) return liste;
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                foreach (var chunk in ids.Chunk(200))
                {
                    var response = await databaseSupabase.Client.From<InventurKampagneSitzung>()
                        .Where(x => x.FirmaId == firmaId)
                        .Filter(spalte, Operator.In, chunk.Select(i => (object)i).ToList())
                        .Get();
                    liste.AddRange(response.Models);
                }
                return liste.OrderBy(z => z.KampagneId).ThenBy(z => z.InventurId).ToList();
            });
        }

        public Task<(InventurKampagneSitzung? angelegt, InventurKampagneSitzung? konflikt)>
            InsertInventurKampagneSitzungExklusivAsync(InventurKampagneSitzung zuordnung)
        {
            // Same tuple convention as InsertInventurExklusivAsync: (created, null) or (null,
            // existing). The return type's element names differ from the declared method result,
            // but tuple names do not affect conversion.
            return KampagnenTabellen<(InventurKampagneSitzung? Zuordnung, InventurKampagneSitzung? BestehendeZuordnung)>(async () =>
            {
                if (zuordnung is null)
                    throw new ArgumentNullException(nameof(zuordnung));
                await databaseSupabase.EnsureSessionValidAsync();
                zuordnung.FirmaId = databaseSupabase.FirmenModel.Id;
                // The company comes from the session, and a missing assignment time becomes the
                // current UTC time.
                if (zuordnung.ZugeordnetAm == default)
                    zuordnung.ZugeordnetAm = DateTime.UtcNow;
                // Any existing session row for the same inventory id stops the insert, and that
                // row is returned as the conflict.
                var vorhanden = (await GetInventurKampagneSitzungenFuerInventurenAsync(new[] { zuordnung.InventurId }))
                    .FirstOrDefault();
                if (vorhanden is not null)
                    return (null, vorhanden);
                try
                {
                    var eingefuegt = await databaseSupabase.Client.From<InventurKampagneSitzung>()
                        .Insert(zuordnung);
                    var erzeugt = eingefuegt.Models.FirstOrDefault();
                    // Only the Id is copied from the echo into the passed assignment.
                    if (erzeugt is not null)
                        zuordnung.Id = erzeugt.Id;
                    return (zuordnung, null);
                }
                catch (Exception ex) when (ex.Message is { } m &&
                    (m.IndexOf("ux_inventur_kampagne_sitzungen_inventur",
                               StringComparison.OrdinalIgnoreCase) >= 0 ||
                     m.IndexOf("duplicate key", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // Reached only when the insert error names
                    // ux_inventur_kampagne_sitzungen_inventur or "duplicate key". The row stored
                    // meanwhile is read again and returned as the conflict, or null if that read
                    // finds nothing.
                    var konkurrierend = (await GetInventurKampagneSitzungenFuerInventurenAsync(new[] { zuordnung.InventurId }))
                        .FirstOrDefault();
                    return (null, konkurrierend);
                }
            });
        }

        /// <summary>
        /// Inventuren mit Stichtag im Zeitraum sowie Inventuren ohne Stichtag,
        /// deren Start im Zeitraum liegt; das Ende ist exklusiv.
        /// </summary>
        public async Task<List<LagerplatzInventur>> GetInventurenNachStichtagAsync(
            DateTime von, DateTime bisExklusiv)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            // Both bounds are formatted as yyyy-MM-dd, so any time of day is dropped and the range
            // runs from the start of the von day to before the start of the bisExklusiv day.
            var vonText = von.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var bisText = bisExklusiv.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // Heads with a reference date in [von, bis).
            var mitStichtag = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("stichtag", Operator.GreaterThanOrEqual, vonText)
                .Filter("stichtag", Operator.LessThan, bisText)
                .Get();
            // Heads without a reference date are selected by start time instead. Because
            // gestartet_am is compared against date text, a start anywhere on the bis day is
            // excluded.
            var ohneStichtag = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("stichtag", Operator.Is, "null")
                .Filter("gestartet_am", Operator.GreaterThanOrEqual, vonText)
                .Filter("gestartet_am", Operator.LessThan, bisText)
                .Get();

            // The two lists are merged, a head appearing in both is kept once by Id, and the
            // result is sorted by start time and then id, both descending.
            return InventurZeitNormalisierung.Koepfe(mitStichtag.Models
                .Concat(ohneStichtag.Models)
                .GroupBy(s => s.Id)
                .Select(g => g.First())
                .OrderByDescending(s => s.GestartetAm)
                .ThenByDescending(s => s.Id)
                .ToList());
        }

        public async Task<List<int>> GetInventurJahreAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Only id, stichtag and gestartet_am are read. The year comes from the reference date
            // when present, otherwise from the start time, and the years are returned distinct and
            // descending.
            var response = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Select("id,stichtag,gestartet_am")
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Get();
            return response.Models
                .Select(s => (s.Stichtag ?? s.GestartetAm).Year)
                .Distinct()
                .OrderByDescending(j => j)
                .ToList();
        }

        public async Task<List<InventurPosition>> GetInventurPositionenFuerInventurenAsync(
            IEnumerable<int> inventurIds)
        {
            // Ids are deduplicated and an empty input returns an empty list. Chunks of 100
            // inventories are read, each chunk is normalised, and the whole list is sorted by
            // inventory and then product.
            var ids = (inventurIds ?? Array.Empty<int>()).Distinct().ToList();
            var liste = new List<InventurPosition>();
            if (ids.Count == 0) return liste;
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            foreach (var chunk in ids.Chunk(100))
            {
                var response = await databaseSupabase.Client.From<InventurPosition>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("inventur_id", Operator.In, chunk.Select(i => (object)i).ToList())
                    .Get();
                liste.AddRange(InventurZeitNormalisierung.Positionen(response.Models));
            }
            return liste.OrderBy(p => p.InventurId).ThenBy(p => p.ProduktId).ToList();
        }

        // ---- Kampagnen-Zuständigkeit ---------------------------------

        private static async Task<T> ZustaendigkeitsTabellen<T>(Func<Task<T>> aufruf)
        {
            // Two filters are tried in order. An error showing missing person or assignment
            // structures becomes InventurZustaendigkeitenNichtVerfuegbarException; failing that, a
            // missing campaign table becomes InventurKampagnenNichtVerfuegbarException. Both
            // dedicated types pass unchanged, so nested calls such as
            // UpdateInventurKampagneZuweisungAsync reading persons are not wrapped again. Other
            // exceptions propagate.
            try { return await aufruf(); }
            catch (Exception ex) when (!(ex is InventurZustaendigkeitenNichtVerfuegbarException) &&
                !(ex is InventurKampagnenNichtVerfuegbarException) &&
                InventurZustaendigkeitenNichtVerfuegbarException.IstFehlend(
                    InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                throw new InventurZustaendigkeitenNichtVerfuegbarException(ex);
            }
            catch (Exception ex) when (!(ex is InventurZustaendigkeitenNichtVerfuegbarException) &&
                !(ex is InventurKampagnenNichtVerfuegbarException) &&
                InventurKampagnenNichtVerfuegbarException.IstFehlendeTabelle(
                    InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                throw new InventurKampagnenNichtVerfuegbarException(ex);
            }
        }

        public Task<List<InventurKampagnePerson>> GetInventurKampagnePersonenAsync(int kampagneId)
        {
            return ZustaendigkeitsTabellen(async () =>
            {
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                // Only the listed columns are read. Persons are ordered by id, so the creation
                // order stays stable.
                var response = await databaseSupabase.Client.From<InventurKampagnePerson>()
                    .Select("id,firma_id,kampagne_id,name,benutzer_id,angelegt_am")
                    .Where(x => x.FirmaId == firmaId).Where(x => x.KampagneId == kampagneId)
                    .Order("id", Ordering.Ascending)
                    .Get();
                return response.Models;
            });
        }

        public Task<InventurKampagnePerson> InsertInventurKampagnePersonAsync(
            InventurKampagnePerson person)
        {
            return ZustaendigkeitsTabellen(async () =>
            {
                if (person is null) throw new ArgumentNullException(nameof(person));
                await databaseSupabase.EnsureSessionValidAsync();
                // The company comes from the session, and a missing creation time becomes the
                // current UTC time. Only the Id is taken from the echo.
                person.FirmaId = databaseSupabase.FirmenModel.Id;
                if (person.AngelegtAm == default) person.AngelegtAm = DateTime.UtcNow;
                var response = await databaseSupabase.Client.From<InventurKampagnePerson>()
                    .Insert(person);
                var erzeugt = response.Models.FirstOrDefault();
                if (erzeugt is not null)
                    person.Id = erzeugt.Id;
                return person;
            });
        }

        public Task<bool> UpdateInventurKampagnePersonNameAsync(int kampagneId, int personId, string name)
        {
            return ZustaendigkeitsTabellen(async () =>
            {
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                // Person id, company and campaign must all match. A null name is stored as an
                // empty string, and true means a row was updated.
                var response = await databaseSupabase.Client.From<InventurKampagnePerson>()
                    .Where(x => x.Id == personId).Where(x => x.FirmaId == firmaId)
                    .Where(x => x.KampagneId == kampagneId).Set(x => x.Name, name ?? "").Update();
                return response.Models.Count > 0;
            });
        }

        public Task<bool> DeleteInventurKampagnePersonAsync(int kampagneId, int personId)
        {
            return ZustaendigkeitsTabellen(async () =>
            {
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                // Eine Person mit zugewiesenen Lagerplätzen wird nicht gelöscht;
                // eine Fremdschlüsselverletzung (23503) gilt ebenfalls als belegt.
                var zuweisungen = (await databaseSupabase.Client.From<InventurKampagnePlatzZuweisung>()
                    .Select("id,firma_id,kampagne_id,lagerort_id,person_id")
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("person_id", Operator.Equals, personId)
                    .Get()).Models;
                // Any assignment row of the person blocks deletion, across all campaigns of the
                // company, because only company and person id are filtered.
                if (zuweisungen.Count > 0) return false;
                // A person not listed under the given campaign is not deleted, and false is
                // returned.
                var personen = await GetInventurKampagnePersonenAsync(kampagneId);
                if (!personen.Any(p => p.Id == personId)) return false;
                // A foreign-key violation (PostgreSQL code 23503) during the delete also returns
                // false, as a person still in use.
                try
                {
                    await databaseSupabase.Client.From<InventurKampagnePerson>()
                        .Where(x => x.Id == personId).Where(x => x.FirmaId == firmaId)
                        .Where(x => x.KampagneId == kampagneId).Delete();
                }
                catch (Exception ex) when (InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)
                    .Contains("23503", StringComparison.Ordinal))
                {
                    return false;
                }
                return true;
            });
        }

        public Task<List<InventurKampagnePlatzZuweisung>> GetInventurKampagneZuweisungenAsync(int kampagneId)
        {
            return ZustaendigkeitsTabellen(async () =>
            {
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                // Assignments of the campaign come back sorted by location id.
                return (await databaseSupabase.Client.From<InventurKampagnePlatzZuweisung>()
                    .Select("id,firma_id,kampagne_id,lagerort_id,person_id")
                    .Where(x => x.FirmaId == firmaId).Where(x => x.KampagneId == kampagneId)
                    .Get()).Models.OrderBy(z => z.LagerortId).ToList();
            });
        }

        public Task<int> UpdateInventurKampagneZuweisungAsync(
            int kampagneId, IEnumerable<int> lagerortIds, int? personId)
        {
            return ZustaendigkeitsTabellen(async () =>
            {
                // Location ids are deduplicated and an empty list returns 0. A null personId
                // writes NULL into person_id, which clears the assignment, and skips the
                // membership check below.
                var ids = (lagerortIds ?? Array.Empty<int>()).Distinct().ToList();
                if (ids.Count == 0) return 0;
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                // Defense-in-depth neben der Vor-Validierung: niemals fremde/unbekannte Person direkt schreiben.
                if (personId.HasValue)
                {
                    // A given person must belong to the campaign; otherwise 0 is returned and
                    // nothing is written.
                    var id = personId.Value;
                    if (!(await GetInventurKampagnePersonenAsync(kampagneId)).Any(p => p.Id == id))
                        return 0;
                }
                int geschrieben = 0;
                foreach (var chunk in ids.Chunk(200))
                {
                    try
                    {
                        // Only existing assignment rows are updated, in chunks of 200. The count
                        // sums the echoed rows, so locations without an assignment row add
                        // nothing.
                        var response = await databaseSupabase.Client.From<InventurKampagnePlatzZuweisung>()
                            .Where(x => x.FirmaId == firmaId).Where(x => x.KampagneId == kampagneId)
                            .Filter("lagerort_id", Operator.In,
                                chunk.Select(i => (object)i).ToList())
                            .Set(x => x.PersonId, personId).Update();
                        geschrieben += response.Models.Count;
                    }
                    catch (Exception ex) when (personId.HasValue &&
                        InventurKampagnenNichtVerfuegbarException.Fehlertext(ex).Contains("23503"))
                    {
                        // On a foreign-key violation while setting a person, the count written so
                        // far is returned. Earlier chunks remain written.
                        return geschrieben;
                    }
                }
                return geschrieben;
            });
        }

        public Task<bool> UpdateInventurKampagneVerantwortlichAsync(
            int kampagneId, Guid verantwortlichVon, string? verantwortlichVonName)
        {
            return KampagnenTabellen(async () =>
            {
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                // The responsible person changes only while the campaign is in Vorbereitung or
                // Laufend, and a null name is stored as an empty string. True means a row was
                // updated.
                var response = await databaseSupabase.Client.From<InventurKampagne>()
                    .Where(x => x.Id == kampagneId).Where(x => x.FirmaId == firmaId)
                    .Filter("status", Operator.In,
                        new List<object> { (int)InventurKampagneStatus.Vorbereitung,
                                           (int)InventurKampagneStatus.Laufend })
                    .Set(x => x.VerantwortlichVon, verantwortlichVon)
                    .Set(x => x.VerantwortlichVonName, verantwortlichVonName ?? "")
                    .Update();
                return response.Models.Count > 0;
            });
        }

        public async Task<Dictionary<int, DateTime>> GetLetzteZaehlungJeInventurAsync(IEnumerable<int> inventurIds)
        {
            // Ids are deduplicated and an empty input returns an empty dictionary without a
            // request.
            var ids = (inventurIds ?? Array.Empty<int>()).Distinct().ToList();
            var ergebnis = new Dictionary<int, DateTime>();
            if (ids.Count == 0) return ergebnis;
            await databaseSupabase.EnsureSessionValidAsync();
            var firmaId = databaseSupabase.FirmenModel.Id;
            // For each chunk of 100 inventories, only inventur_id and gezaehlt_am of counted
            // positions are read.
            foreach (var chunk in ids.Chunk(100))
            {
                // Kandidatenmenge: nur bereits gezählte Positionen. Das Maximum wird hier
                // in C# gebildet.
                var positionen = (await databaseSupabase.Client.From<InventurPosition>()
                    .Select("inventur_id,gezaehlt_am")
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("inventur_id", Operator.In, chunk.Select(i => (object)i).ToList())
                    .Not<string>("gezaehlt_am", Operator.Is, "null")
                    .Get()).Models;
                // After normalisation, the latest count time per inventory is kept. Example:
                // counts at 08:00 and 09:30 give 09:30. Inventories without a counted position do
                // not appear in the dictionary.
                foreach (var p in InventurZeitNormalisierung.Positionen(positionen))
                {
                    if (p.GezaehltAm is not DateTime zeitpunkt) continue;
                    if (!ergebnis.TryGetValue(p.InventurId, out var vorhanden) || zeitpunkt > vorhanden)
                        ergebnis[p.InventurId] = zeitpunkt;
                }
            }
            return ergebnis;
        }

        private static async Task<T> BewertungsSpalten<T>(Func<Task<T>> aufruf)
        {
            // Rethrows errors that show missing valuation structures as
            // InventurBewertungNichtVerfuegbarException, reading the error text through the
            // campaign exception's Fehlertext. An already-wrapped exception of that type passes
            // unchanged.
            try { return await aufruf(); }
            catch (Exception ex) when (!(ex is InventurBewertungNichtVerfuegbarException) &&
                InventurBewertungNichtVerfuegbarException.IstFehlend(
                    InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                throw new InventurBewertungNichtVerfuegbarException(ex);
            }
        }
        public Task<List<InventurPositionBewertung>> GetInventurPositionBewertungenAsync(IEnumerable<int> inventurIds)
        {
            return BewertungsSpalten(async () =>
            {
                // Ids are deduplicated, empty input returns an empty list, and chunks of 100 are
                // read.
                var ids = (inventurIds ?? Array.Empty<int>()).Distinct().ToList();
                var liste = new List<InventurPositionBewertung>();
                if (ids.Count == 0) return liste;
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                foreach (var chunk in ids.Chunk(100))
                {
                    // Only rows with a booked net purchase price are read, with just five columns.
                    // The result is sorted by inventory and then id.
                    var response = await databaseSupabase.Client.From<InventurPositionBewertung>()
                        .Select("id,firma_id,inventur_id,produkt_id,ek_netto_gebucht")
                        .Where(x => x.FirmaId == firmaId)
                        .Filter("inventur_id", Operator.In,
                            chunk.Select(i => (object)i).ToList())
                        .Not<string>("ek_netto_gebucht", Operator.Is, "null")
                        .Get();
                    liste.AddRange(response.Models);
                }
                return liste.OrderBy(b => b.InventurId).ThenBy(b => b.Id).ToList();
            });
        }
        /// <summary>Kleines finales Update nur des gesperrten EK-Snapshots.</summary>
        public Task<bool> UpdateInventurPositionBewertungAsync(int positionId, decimal? ekNetto)
        {
            return BewertungsSpalten(async () =>
            {
                // Writes only ek_netto_gebucht, where a null value stores NULL. True means a row
                // of the session company matched.
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                var response = await databaseSupabase.Client.From<InventurPositionBewertung>()
                    .Where(x => x.FirmaId == firmaId).Where(x => x.Id == positionId)
                    .Set(x => x.EkNettoGebucht, ekNetto).Update();
                return response.Models.Count > 0;
            });
        }

        private static async Task<T> ProtokollTabellen<T>(Func<Task<T>> aufruf)
        {
            // Same two-step conversion as ZustaendigkeitsTabellen: missing log structures first
            // become InventurProtokollNichtVerfuegbarException, then a missing campaign table
            // becomes InventurKampagnenNichtVerfuegbarException. Both dedicated types pass
            // unchanged.
            try { return await aufruf(); }
            catch (Exception ex) when (!(ex is InventurProtokollNichtVerfuegbarException) &&
                !(ex is InventurKampagnenNichtVerfuegbarException) &&
                InventurProtokollNichtVerfuegbarException.IstFehlend(
                    InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                throw new InventurProtokollNichtVerfuegbarException(ex);
            }
            catch (Exception ex) when (!(ex is InventurProtokollNichtVerfuegbarException) &&
                !(ex is InventurKampagnenNichtVerfuegbarException) &&
                InventurKampagnenNichtVerfuegbarException.IstFehlendeTabelle(
                    InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                throw new InventurKampagnenNichtVerfuegbarException(ex);
            }
        }

        public Task<List<InventurKampagneProtokollEintrag>> GetInventurKampagneProtokollAsync(int kampagneId)
        {
            return ProtokollTabellen(async () =>
            {
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaId = databaseSupabase.FirmenModel.Id;
                // Log entries come newest time first, with id descending for equal times.
                var response = await databaseSupabase.Client.From<InventurKampagneProtokollEintrag>()
                    .Where(x => x.FirmaId == firmaId).Where(x => x.KampagneId == kampagneId)
                    .Order("zeitpunkt", Ordering.Descending)
                    .Order("id", Ordering.Descending)
                    .Get();
                return response.Models;
            });
        }

        public Task<InventurKampagneProtokollEintrag> InsertInventurKampagneProtokollAsync(
            InventurKampagneProtokollEintrag eintrag)
        {
            return ProtokollTabellen(async () =>
            {
                if (eintrag is null) throw new ArgumentNullException(nameof(eintrag));
                await databaseSupabase.EnsureSessionValidAsync();
                // The company comes from the session, and only the Id is copied from the echo into
                // the passed entry.
                eintrag.FirmaId = databaseSupabase.FirmenModel.Id;
                var response = await databaseSupabase.Client
                    .From<InventurKampagneProtokollEintrag>().Insert(eintrag);
                var erzeugt = response.Models.FirstOrDefault();
                if (erzeugt is not null)
                    eintrag.Id = erzeugt.Id;
                return eintrag;
            });
        }

        public Task<bool> UpdateInventurKampagneWiederOeffnenAsync(
            int kampagneId, InventurKampagneProtokollEintrag eintrag)
        {
            return ProtokollTabellen(async () =>
            {
                if (eintrag is null) throw new ArgumentNullException(nameof(eintrag));
                await databaseSupabase.EnsureSessionValidAsync();
                // An Unspecified time is taken as UTC unchanged, while a Local time is converted.
                // Example: an Unspecified 14:00 is sent as 14:00Z in round-trip ISO 8601 text.
                var zeitpunkt = eintrag.Zeitpunkt.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(eintrag.Zeitpunkt, DateTimeKind.Utc)
                    : eintrag.Zeitpunkt.ToUniversalTime();
                // The company id comes from the session. A null reason or user name is sent as an
                // empty string.
                var parameter = new Dictionary<string, object?>
                {
                    ["p_kampagne_id"] = kampagneId,
                    ["p_firma_id"] = databaseSupabase.FirmenModel.Id,
                    ["p_begruendung"] = eintrag.Begruendung ?? "",
                    ["p_benutzer_name"] = eintrag.BenutzerName ?? "",
                    ["p_zeitpunkt"] = zeitpunkt.ToString("o", CultureInfo.InvariantCulture)
                };
                var response = await databaseSupabase.Client.Rpc("inventur_kampagne_wieder_oeffnen", parameter);
                // The RPC reply is parsed as a boolean, ignoring case and surrounding whitespace.
                // A null, empty or non-boolean reply counts as not applied.
                return Boolean.TryParse(response?.Content?.Trim(), out var angewendet) && angewendet;
            });
        }

        /// <summary>
        /// Bucht die Inventurdifferenzen atomar im Backend und liefert dessen Ergebnis.
        /// </summary>
        public async Task<InventurBuchungsErgebnis> BucheInventurdifferenzenAsync(InventurBuchungsAuftrag auftrag)
        {
            // Only a null order throws. Every later failure, including session, RPC and parse
            // errors, is returned as a failed result with warAtomar set.
            if (auftrag is null) throw new ArgumentNullException(nameof(auftrag));
            try
            {
                await databaseSupabase.EnsureSessionValidAsync();
                var firmaIdAngemeldet = databaseSupabase.GetFirmaIdOrThrow();
                // Without a valid session user the method returns a failure result instead of
                // throwing.
                if (!Guid.TryParse(databaseSupabase.Session?.User?.Id, out var benutzerIdAngemeldet) ||
                    benutzerIdAngemeldet == Guid.Empty)
                {
                    return InventurBuchungsErgebnis.Fehlgeschlagen(
                        "Für den Inventurabschluss fehlt eine gültige Anmeldung.", warAtomar: true);
                }

                // A company id of zero or an empty user id is accepted. Only a non-zero company or
                // non-empty user that differs from the session is refused.
                if ((auftrag.FirmaId > 0 && auftrag.FirmaId != firmaIdAngemeldet) ||
                    (auftrag.BenutzerId != Guid.Empty && auftrag.BenutzerId != benutzerIdAngemeldet))
                {
                    return InventurBuchungsErgebnis.Fehlgeschlagen(
                        "Die Inventur gehört nicht zur angemeldeten Firma oder zum Benutzer.", warAtomar: true);
                }

                // The logged-in company and user go into the order, so the backend always receives
                // the session values.
                var buchung = Lager.InventurBuchungsFormat.Erstelle(auftrag, firmaIdAngemeldet, benutzerIdAngemeldet);
                var parameter = new Dictionary<string, object?>
                {
                    ["p_auftrag"] = buchung
                };
                var response = await databaseSupabase.Client.Rpc("inventur_abschliessen_atomar", parameter);
                return Lager.InventurBuchungsFormat.LiesErgebnis(response.Content);
            }
            catch (Exception ex)
            {
                // The exception message becomes the failure text of the result.
                return InventurBuchungsErgebnis.Fehlgeschlagen(ex.Message, warAtomar: true);
            }
        }

        public async Task<(LagerplatzInventur, LagerplatzInventur?)>
            InsertKampagnenInventurExklusivAsync(LagerplatzInventur kopf, int kampagneId)
        {
            // The head must not be null, and the session user must parse as a non-empty Guid,
            // before the order is built with the session company.
            ArgumentNullException.ThrowIfNull(kopf);
            await databaseSupabase.EnsureSessionValidAsync();
            if (!Guid.TryParse(databaseSupabase.Session?.User?.Id, out var benutzerId) || benutzerId == Guid.Empty)
                throw new InvalidOperationException("Inventur: angemeldeter Benutzer fehlt.");

            var auftrag = Lager.InventurKampagnenStartFormat.Auftrag(
                kopf, kampagneId, databaseSupabase.FirmenModel.Id, benutzerId);
            var datenbankergebnis = await databaseSupabase.Client.Rpc(
                "inventur_kampagne_sitzung_anlegen",
                new Dictionary<string, object?> { ["p_auftrag"] = auftrag });
            // A null reply throws. Otherwise the reply is read as a JSON object with an "id" and
            // an "angelegt" flag.
            var ergebnis = JObject.Parse(datenbankergebnis.Content ?? throw new InvalidOperationException(
                "Inventuranlage wurde nicht bestätigt."));
            var inventurId = ergebnis.Value<int>("id");
            // The confirmed head is loaded again by id. If it cannot be found, the method throws
            // instead of returning an empty tuple.
            var inventur = await GetInventurAsync(inventurId) ?? throw new InvalidOperationException(
                "Der bestätigte Inventurkopf konnte nicht geladen werden.");
            // Same tuple convention as InsertInventurExklusivAsync: angelegt true gives (new head,
            // null), otherwise (null, existing head).
            return ergebnis.Value<bool>("angelegt")
                ? (inventur, null)
                : (null, inventur);
        }

        public async Task<VerkaufsBuchungsErgebnis> BucheBelegRuecknahmeAtomarAsync(VerkaufsBuchungsAuftrag auftrag)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The session user must parse as a non-empty Guid before anything is sent.
            if (!Guid.TryParse(databaseSupabase.Session?.User?.Id, out var benutzerId) || benutzerId == Guid.Empty)
                throw new InvalidOperationException("Lagerrücknahme: angemeldeter Benutzer fehlt.");

            // The sale order is built by BaueVerkauf. firma_id and benutzer_id are then set from
            // the session, so values already in the built object are replaced.
            var objekt = AuftragsReservierungFormat.BaueVerkauf(auftrag);
            objekt["firma_id"] = databaseSupabase.FirmenModel.Id;
            objekt["benutzer_id"] = benutzerId.ToString();
            var antwort = await databaseSupabase.Client.Rpc("lager_beleg_ruecknahme",
                new Dictionary<string, object?> { ["p_auftrag"] = objekt });
            return AuftragsReservierungFormat.LiesVerkauf(antwort.Content);
        }

        // ----------------------------------------------------
        // Mobile Inventur – Portal- und Artikelzählung
        // ----------------------------------------------------

        /// <summary>
        /// Lagerbestände eines Lagerplatzes mit Bestand &gt; 0, sortiert nach
        /// Produkt. Bestände mit 0 sind bewusst ausgeschlossen.
        /// </summary>
        public async Task<List<Lagerbestand>> GetLagerbestaendeByLagerortAsync(int firmaId, int lagerortId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Only rows with stock above zero are read with the 500-row id cursor. They are then
            // re-sorted by product and by id for equal products.
            var response = await ExportSeitenLader.LadeAlleAsync(async letzteId =>
                (await databaseSupabase.Client.From<Lagerbestand>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.LagerOrtId == lagerortId)
                    .Where(x => x.BestandMenge > 0)
                    .Where(x => x.Id > letzteId)
                    .Order(x => x.Id, Ordering.Ascending)
                    .Range(0, 499)
                    .Get()).Models,
                b => b.Id);
            return response
                .OrderBy(b => b.ProduktId)
                .ThenBy(b => b.Id)
                .ToList();
        }

        /// <summary>
        /// Alle Bestände eines Lagerortes – auch die mit Bestand = 0.
        /// </summary>
        public async Task<List<Lagerbestand>> GetAlleLagerbestaendeByLagerortAsync(int firmaId, int lagerortId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Same cursor read without the stock filter, so empty positions are included. The rows
            // stay in ascending id order.
            var response = await ExportSeitenLader.LadeAlleAsync(async letzteId =>
                (await databaseSupabase.Client.From<Lagerbestand>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.LagerOrtId == lagerortId)
                    .Where(x => x.Id > letzteId)
                    .Order(x => x.Id, Ordering.Ascending)
                    .Range(0, 499)
                    .Get()).Models,
                b => b.Id);
            return response.ToList();
        }

        /// <summary>
        /// Anzahl Artikelpositionen mit Bestand &gt; 0 je Lagerplatz. Dient nur
        /// zur Auswahlübersicht; der maßgebliche Inventurzustand bleibt in der Datenbank.
        /// </summary>
        public async Task<Dictionary<int, int>> GetInventurPositionenJeLagerortAsync(int firmaId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Reads only four columns of rows with stock above zero and a set location, using the
            // 500-row id cursor.
            var bestand = await ExportSeitenLader.LadeAlleAsync(async letzteId =>
                (await databaseSupabase.Client.From<Lagerbestand>()
                    .Select("id,lagerort_id,produkt_id,bestand_menge")
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.BestandMenge > 0)
                    .Not<string>("lagerort_id", Operator.Is, "null")
                    .Where(x => x.Id > letzteId)
                    .Order(x => x.Id, Ordering.Ascending)
                    .Range(0, 499)
                    .Get()).Models,
                b => b.Id);
            // Only the id and parent-id columns are read, for every product that has a parent. The
            // parent ids go with the stock rows into the per-location count.
            var vaeter = await ExportSeitenLader.LadeAlleAsync(async letzteId =>
                (await databaseSupabase.Client.From<Produkt>()
                    .Select("id," + nameof(Produkt.VaterProduktId))
                    .Not<string>(nameof(Produkt.VaterProduktId), Operator.Is, "null")
                    .Filter("id", Operator.GreaterThan, letzteId)
                    .Order("id", Ordering.Ascending)
                    .Range(0, 499)
                    .Get()).Models,
                p => p.ProduktID ?? 0);
            // Products without an id map to a cursor of 0. JeLagerort receives the stock rows
            // together with the non-null parent ids.
            return InventurPositionsZaehlung.JeLagerort(bestand,
                vaeter.Select(p => p.VaterProduktId).OfType<int>());
        }

        /// <summary>
        /// Alle nicht verworfenen Inventurköpfe einer Firma (ohne Positionen).
        /// Für das Verlaufsportal ist GetOffeneInventurenAsync die bessere Wahl.
        /// </summary>
        public async Task<List<LagerplatzInventur>> GetInventurKoepfeFuerStandAsync(int firmaId)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Only the listed head columns are read, so other properties keep their defaults. Only
            // Storniert is excluded, so closed heads are included.
            var response = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Select("id,firma_id,lagerort_id,status,inventur_nummer,gestartet_am,abgeschlossen_am,zur_pruefung_am,positionen_gesamt,positionen_gezaehlt,positionen_mit_abweichung,abschluss_fehler")
                .Where(x => x.FirmaId == firmaId)
                .Filter("status", Operator.NotEqual,
                        (int)InventurStatus.Storniert)
                .Get();
            return InventurZeitNormalisierung.Koepfe(response.Models);
        }

        /// <summary>
        /// Liefert Bestandszeilen der Firma mit Bestand &gt; 0 zu Artikeln, deren Artikelnummer,
        /// Bezeichnung, Hersteller, Herstellernummer, EAN oder Barcode den Suchbegriff enthält,
        /// höchstens <paramref name="limit"/> Zeilen.
        /// </summary>
        public async Task<List<Lagerbestand>> SearchArtikelLagerorteAsync(int firmaId, string suchbegriff, int limit = 100)
        {
            // A blank term returns an empty list without a request.
            if (string.IsNullOrWhiteSpace(suchbegriff))
                return new List<Lagerbestand>();

            await databaseSupabase.EnsureSessionValidAsync();

            // The matching articles are looked up first, so the limit applies to their stock rows only.
            var patt = "%" + suchbegriff.Trim() + "%";
            var produktIds = (await databaseSupabase.Client.From<Produkt>()
                .Select("id")
                .Where(x => x.FirmaID == firmaId)
                .Or(new List<Supabase.Postgrest.Interfaces.IPostgrestQueryFilter>
                {
                    new QueryFilter("ArtikelNr", Operator.ILike, patt),
                    new QueryFilter("Bezeichnung", Operator.ILike, patt),
                    new QueryFilter("Hersteller", Operator.ILike, patt),
                    new QueryFilter("HerstellerNummer", Operator.ILike, patt),
                    new QueryFilter("EAN", Operator.ILike, patt),
                    new QueryFilter("Barcode", Operator.ILike, patt)
                })
                .Get()).Models.Select(p => (object)p.Id).ToList();

            // Stock rows are limited to the matched product ids, the company and stock above zero,
            // and capped at limit. The product lookup itself has no cap.
            var response = await databaseSupabase.Client.From<Lagerbestand>()
                .Where(x => x.FirmaId == firmaId && x.BestandMenge > 0)
                .Filter("produkt_id", Operator.In, produktIds)
                .Limit(limit)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Entfernt keine Zeilen; liefert immer (0, 0).
        /// </summary>
        public Task<(int dubletten, long mengeKorrektur)> CleanupJtlLagerDuplikateAsync(
            int firmaId,
            bool alleBestaendeWerdenNeuGeschrieben = false,
            System.Threading.CancellationToken ct = default)
        {
            // All parameters, including the cancellation token, are ignored, and the task is
            // already completed when returned.
            return Task.FromResult((0, 0L));
        }

        /// <summary>
        /// Entfernt keine Zeilen; liefert immer 0.
        /// </summary>
        public Task<long> DeduplicateLagerbestandAsync(
            int firmaId, System.Threading.CancellationToken ct = default)
        {
            // The company id and the cancellation token are ignored, and an already completed task
            // is returned.
            return Task.FromResult(0L);
        }
    }
}
