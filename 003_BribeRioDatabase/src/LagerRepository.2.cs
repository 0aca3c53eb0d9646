/*
 * Reads and writes warehouse data for the active firm through the Supabase Postgrest client. It
 * covers stock rows per product and location, stock movements, storage locations with their QR
 * codes, history and favorites, stocktakes with their positions, stocktake campaigns with their
 * locations, sessions, people, assignments, valuation and protocol, and the booking of counted
 * differences. Most public methods first await EnsureSessionValidAsync, then scope the query by
 * the firm id taken from databaseSupabase.FirmenModel. The booking workflows run reads, row
 * creation, delta updates and movement inserts as separate requests in a fixed order. Campaign,
 * responsibility, valuation and protocol calls run inside wrapper methods that turn "table
 * missing" errors into dedicated exceptions, and long id lists are split into chunks so each
 * request stays small.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Lager;
using BribeRio.SharedModels.Lager.Inventur;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using Supabase.Postgrest.Interfaces;
using Supabase;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Responses;

namespace BribeRio.Database
{
    /// <summary>
    /// The repository keeps no state of its own besides the injected DatabaseSupabase. Client,
    /// session and active firm are read from that object on every call, so a change of FirmenModel
    /// takes effect on the next request without rebuilding the repository.
    /// </summary>
    public class LagerRepository : ILagerRepository
    {
        /// <summary>
        /// Shared source of the Postgrest client, the current session and FirmenModel. Every method
        /// reaches the database only through this object.
        /// </summary>
        private readonly DatabaseSupabase databaseSupabase;

        /// <summary>
        /// Stores the shared database object without a null check. A null argument only fails
        /// later, on the first call that uses it.
        /// </summary>
        public LagerRepository(DatabaseSupabase databaseSupabase)
        {
            this.databaseSupabase = databaseSupabase;
        }

        /// <summary>
        /// Loads every stock row of the active firm, whatever its location or quantity. The page
        /// function asks for at most 500 rows whose Id is greater than the id it receives, in
        /// ascending Id order. The second argument b =&gt; b.Id tells ExportSeitenLader which key
        /// to continue from.
        /// </summary>
        public async Task<ObservableCollection<Lagerbestand>> GetLagerbestandAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // The firm id is copied into a local once, so every page request filters on the same
            // firm even if FirmenModel changes while the pages load.
            int firmaId = databaseSupabase.FirmenModel.Id;
            // Inkrementell nach Id statt nach .Range(): der Bestand waechst durch Umbuchungen
            // und Inventur-Korrekturen laufend, und ein OFFSET kann je nach Sortierstabilitaet
            // Zeilen ueberspringen.
            IReadOnlyList<Lagerbestand> alle = await ExportSeitenLader.LadeAlleAsync(
                async letzteId =>
                    (await databaseSupabase.Client.From<Lagerbestand>()
                        .Where(b => b.FirmaId == firmaId)
                        .Where(b => b.Id > letzteId)
                        .Order(b => b.Id, Ordering.Ascending)
                        .Range(0, 500 - 1)
                        .Get()).Models,
                b => b.Id);
            // The loaded list is copied into an ObservableCollection, so a UI binding sees a fresh
            // collection on each call rather than a live view of the database.
            return new ObservableCollection<Lagerbestand>(alle);
        }

        /// <summary>
        /// Looks up the one row of a (firm, product, location) triple through Single(). Inside this
        /// class it is reached through GetLagerbestandByOrtAsync and UpdateBestandDeltaAsync.
        /// Callers that cannot be sure a row exists use TryGetLagerbestandAsync instead.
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
        /// Liefert den Lagerbestand eines (Artikel,Lagerort)-Paars oder <c>null</c>
        /// wenn fuer die Kombination noch kein Datensatz existiert.
        /// </summary>
        public async Task<Lagerbestand?> TryGetLagerbestandAsync(int firma_id, int produktId, int lagerOrtId)
        {
            // The session check comes first, because EnsureBestandRowExistsAsync and
            // AddOrUpdateAsync call this method directly and rely on it to refresh the session.
            await databaseSupabase.EnsureSessionValidAsync();
            // Uses Get() instead of Single(), so a missing triple yields an empty model list
            // instead of a single-row request.
            ModeledResponse<Lagerbestand> response = await databaseSupabase.Client
                .From<Lagerbestand>()
                .Select("*")
                .Where(x => x.FirmaId == firma_id)
                .Where(x => x.ProduktId == produktId)
                .Where(x => x.LagerOrtId == lagerOrtId)
                .Get();
            // Models?. guards against a null list. If duplicate rows exist for the triple, the
            // first one returned by the server wins, and the query has no ordering.
            return response.Models?.FirstOrDefault();
        }

        /// <summary>
        /// Legacy-Helper fuer die alte 1:1 Bestand-Tabelle. Nur noch fuer historische Calls.
        /// Neue Code-Pfade sollen <see cref="TryGetLagerbestandAsync(int, int, int)"/> nutzen.
        /// </summary>
        public async Task<Lagerbestand?> GetLagerbestandAsync(int firma_id, int produktId)
        {
            // Filters only by firm and product, without a location. For a product stocked at
            // several locations the filter matches several rows, and Single() is still asked for
            // one.
            await databaseSupabase.EnsureSessionValidAsync();

            return await databaseSupabase.Client
                .From<Lagerbestand>()
                .Where(x => x.FirmaId == firma_id)
                .Where(x => x.ProduktId == produktId)
                .Single();
        }

        /// <summary>
        /// Returns response.Model, the inserted row as the server sends it back.
        /// BucheInventurdifferenzenAsync reads its Id to report the movement.
        /// </summary>
        public async Task<Lagerbewegung> AddBewegungAsync(Lagerbewegung bev)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<Lagerbewegung>()
                .Insert(bev);
            return response.Model!;
        }

        /// <summary>
        /// An id of zero or less returns at once, without a session check or any request.
        /// </summary>
        public async Task DeleteBewegungAsync(int id)
        {
            if (id <= 0) return;
            await databaseSupabase.EnsureSessionValidAsync();

            // Firma-Filter zusaetzlich, damit ein Aufruf mit falscher Id
            // (z.B. Id der anderen Firma) nicht ungefiltert loescht.
            await databaseSupabase.Client
                .From<Lagerbewegung>()
                .Where(x => x.Id == id && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Delete();
        }

        /// <summary>
        /// Loads all storage locations of the active firm in the same Id-keyed pages of 500 as
        /// GetLagerbestandAsync(), with the firm id captured once for every page.
        /// </summary>
        public async Task<ObservableCollection<LagerOrt>> GetLagerorte()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.FirmenModel.Id;
            IReadOnlyList<LagerOrt> alle = await ExportSeitenLader.LadeAlleAsync(
                async letzteId =>
                    (await databaseSupabase.Client.From<LagerOrt>()
                        .Where(o => o.FirmaId == firmaId)
                        .Where(o => o.Id > letzteId)
                        .Order(o => o.Id, Ordering.Ascending)
                        .Range(0, 500 - 1)
                        .Get()).Models,
                o => o.Id);
            return new ObservableCollection<LagerOrt>(alle);
        }

        /// <summary>
        /// Sends the whole row as an update and returns the argument that was passed in, not the
        /// response. UpdateBestandDeltaAsync and BucheInventurdifferenzenAsync use it to write a
        /// quantity they computed on the client.
        /// </summary>
        public async Task<Lagerbestand> UpdateLagerbestandAsync(Lagerbestand item)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<Lagerbestand>()
                .Update(item);

            return item;
        }

        /// <summary>
        /// Inserts the row and returns the argument instead of the response model. Callers that
        /// need the server-assigned Id, such as AddOrUpdateAsync, insert through the client
        /// themselves.
        /// </summary>
        public async Task<Lagerbestand> InsertLagerbestandAsync(Lagerbestand item)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<Lagerbestand>()
                .Insert(item);

            return item;
        }

        /// <summary>
        /// Unlike UpdateLagerbestandAsync, this returns the response model. The null-forgiving
        /// operator assumes the server returns the updated row.
        /// </summary>
        public async Task<LagerOrt> UpdateLagerort(LagerOrt ort)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var resp = await databaseSupabase.Client
                .From<LagerOrt>()
                .Update(ort);

            return resp.Model!;
        }

        /// <summary>
        /// Returns the inserted location as the server sends it back, including its assigned Id.
        /// </summary>
        public async Task<LagerOrt> InsertLagerort(LagerOrt ort)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var resp = await databaseSupabase.Client
                .From<LagerOrt>()
                .Insert(ort);

            return resp.Model!;
        }

        /// <summary>
        /// Deletes by Id alone, with no firm filter in the query.
        /// </summary>
        public async Task DeleteLagerort(int id)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<LagerOrt>()
                .Where(x => x.Id == id)
                .Delete();
        }

        /// <summary>
        /// Returns the newest movements of the active firm by datum, at most limit rows.
        /// </summary>
        public async Task<List<Lagerbewegung>> GetLagerbewegungenAsync(int limit)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<Lagerbewegung>()
                .Select("*")
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("datum", Ordering.Descending)
                .Limit(limit)
                .Get();

            return response.Models;
        }

        /// <summary>
        /// Deletes by product id alone. This removes the product's stock rows at every location,
        /// while DeleteLagerbestandByIdAsync removes just one row.
        /// </summary>
        public async Task DeleteLagerbestandAsync(int produktID)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<Lagerbestand>()
                .Where(x => x.ProduktId == produktID)
                .Delete();
        }

        /// <summary>
        /// Loescht genau einen Bestand-Eintrag per Bestand-Id (bewusst KEIN
        /// Bulk-Delete ueber Produkt oder (Firma, Produkt)).
        /// </summary>
        public async Task DeleteLagerbestandByIdAsync(int lagerbestandId)
        {
            // Deletes only the row with the given Id. No row is touched if the Id does not exist.
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<Lagerbestand>()
                .Where(x => x.Id == lagerbestandId)
                .Delete();
        }

        /// <summary>
        /// Laedt einen Bestand-Eintrag per Id oder liefert <c>null</c>, wenn er nicht existiert.
        /// </summary>
        public async Task<Lagerbestand?> TryGetLagerbestandByIdAsync(int lagerbestandId)
        {
            // Same null-tolerant pattern as TryGetLagerbestandAsync, keyed by the row Id alone.
            await databaseSupabase.EnsureSessionValidAsync();
            ModeledResponse<Lagerbestand> response = await databaseSupabase.Client
                .From<Lagerbestand>()
                .Select("*")
                .Where(x => x.Id == lagerbestandId)
                .Get();
            return response.Models?.FirstOrDefault();
        }

        /// <summary>
        /// Both bounds are inclusive, because the filters use &gt;= and &lt;=. All matching rows
        /// come back in one request, newest first, with no paging.
        /// </summary>
        public async Task<List<Lagerbewegung>> GetLagerbewegungenAsync(DateTime fromdate, DateTime bisDate)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<Lagerbewegung>()
                .Select("*")
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Where(x => x.Datum >= fromdate)
                .Where(x => x.Datum <= bisDate)
                .Order("datum", Ordering.Descending)
                .Get();

            return response.Models;
        }

        /// <summary>
        /// Bestand (Artikel × Lagerort) als Upsert: gibt es schon eine Zeile, wird sie
        /// aktualisiert; sonst wird ein neuer Datensatz angelegt.
        /// </summary>
        public async Task<Lagerbestand> AddOrUpdateAsync(Lagerbestand lagerbestand)
        {
            // Example: a row with Id 17 exists for (firm 1, product 42, location 3). The argument
            // then takes Id 17 and is written as an update; otherwise it is inserted.
            await databaseSupabase.EnsureSessionValidAsync();

            // The existing row is found by the (firm, product, location) triple, not by the
            // argument's Id, so an Id the caller already set is ignored on this path.
            var existing = await TryGetLagerbestandAsync(lagerbestand.FirmaId, lagerbestand.ProduktId, lagerbestand.LagerOrtId);
            if (existing != null)
            {
                // The stored Id is copied onto the argument so that Update() targets the existing
                // row and does not create a second one.
                lagerbestand.Id = existing.Id;
                await databaseSupabase.Client
                    .From<Lagerbestand>()
                    .Update(lagerbestand);
            }
            else
            {
                var response = await databaseSupabase.Client
                    .From<Lagerbestand>()
                    .Insert(lagerbestand);
                // On insert, the returned value is replaced by the server's copy, which carries
                // the new Id. On update, the argument itself is returned.
                lagerbestand = response.Model!;
            }
            return lagerbestand;
        }

        /// <summary>
        /// Holt alle Bestaende eines Artikels einer Firma, also genau die Lagerorte,
        /// an denen der Artikel tatsaechlich liegt.
        /// </summary>
        public async Task<ObservableCollection<Lagerbestand>> GetLagerbestaendeAsync(int firma_id, int produktId)
        {
            // Returns one entry per location that holds a stock row for the product, including
            // rows whose quantity is zero.
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<Lagerbestand>()
                .Where(x => x.FirmaId == firma_id && x.ProduktId == produktId)
                .Get();
            return new ObservableCollection<Lagerbestand>(response.Models);
        }

        /// <summary>
        /// Liefert alle LagerOrte einer Firma.
        /// </summary>
        public async Task<ObservableCollection<LagerOrt>> GetLagerorteAsync(int firmaId)
        {
            // Takes the firm id as a parameter instead of reading FirmenModel, and loads the
            // locations in one request without paging.
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<LagerOrt>()
                .Where(x => x.FirmaId == firmaId)
                .Get();
            return new ObservableCollection<LagerOrt>(response.Models);
        }

        /// <summary>
        /// Prueft ob der gegebene Artikel Kind-Artikel in der Variantenstruktur hat
        /// (also ob mind. ein anderer Artikel ihn als VaterProduktId referenziert).
        /// Wird genutzt um Bestandsbuchungen auf reine Variantenstruktur-Knoten zu blockieren.
        /// </summary>
        public async Task<bool> HatKindArtikelAsync(int produktId)
        {
            // An id of zero or less returns false without any request, so invalid ids never block
            // a booking.
            if (produktId <= 0) return false;
            await databaseSupabase.EnsureSessionValidAsync();
            // Primitive Limit-Overload ohne Content-Range-Count → kein HEAD-
            // Roundtrip mehr (Thread-Pool-Starvation vermeiden).
            var resp = await databaseSupabase.Client.From<Produkt>()
                .Filter("VaterProduktId", Operator.Equals, produktId)
                .Limit(1)
                .Get();
            // With Limit(1) the list holds zero or one product, so the check only asks whether any
            // child references the product.
            return resp.Models.Count > 0;
        }

        /// <summary>
        /// Wirft eine <see cref="System.InvalidOperationException"/> wenn der Artikel
        /// Kind-Artikel in der Variantenstruktur hat — sperrt also ALLE Bestandsbuchungen
        /// (Umbuchung, Einbuchen, Ausbuchen) fuer Vater-Artikel.
        /// </summary>
        private async Task ThrowWennVaterArtikelAsync(int produktId)
        {
            // Shared guard for UmbuchenAsync, EinbuchenAsync and AusbuchenAsync. It runs before
            // any stock row is created or changed, so a blocked product leaves no trace in the
            // database.
            if (await HatKindArtikelAsync(produktId))
                throw new InvalidOperationException(LagerVaterArtikelGuard.BuchungGesperrtMeldung());
        }

        /// <summary>
        /// Umbuchungs-Workflow: Quelle wird verringert, Ziel wird erhoeht.
        /// MengeDelta der Bewegungen ist netto = 0 (innerbetriebliche Umlagerung ist kein Wareneingang/-ausgang).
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
            // The session is refreshed before the argument checks, so an invalid call still costs
            // that round trip.
            await databaseSupabase.EnsureSessionValidAsync();

            if (menge <= 0) throw new ArgumentOutOfRangeException(nameof(menge));
            // The same location on both sides is rejected, because the two delta updates would
            // otherwise cancel out on one row while two movements were still written.
            if (vonLagerOrtId == nachLagerOrtId) throw new InvalidOperationException("Von/Nach darf nicht gleich sein.");

            // Vater-Artikel mit Kindern: Bestandsbuchung strikt blockiert.
            await ThrowWennVaterArtikelAsync(produktId);

            // Both rows are ensured before anything else, because GetLagerbestandByOrtAsync and
            // UpdateBestandDeltaAsync expect a row to exist. A source row created here starts at
            // 0, so the check below then rejects any positive quantity.
            await EnsureBestandRowExistsAsync(firmaId, produktId, vonLagerOrtId);
            await EnsureBestandRowExistsAsync(firmaId, produktId, nachLagerOrtId);

            // Example: the source holds 12, the target holds 3 and menge is 5. The check passes,
            // the source becomes 7 and the target 8, and two movements of -5 and +5 are written.
            var quelle = await GetLagerbestandByOrtAsync(firmaId, produktId, vonLagerOrtId);
            if (quelle.BestandMenge < menge)
            {
                throw new InvalidOperationException($"Nicht genug Bestand im Quell-Lager. Aktuell: {quelle.BestandMenge}");
            }

            // One timestamp serves both delta updates, so source and target show the same
            // Letztes_Update.
            var now = DateTime.UtcNow;
            // Mit vorgegebenem Buchungsdatum erscheint die Bewegung an diesem Tag;
            // Lagerbestand.Letztes_Update bleibt UTC-now.
            var bewegungsDatum = buchungsdatum ?? now;
            // The source is reduced before the target is increased. Each call reads the row again
            // and writes the new quantity computed on the client.
            await UpdateBestandDeltaAsync(firmaId, produktId, vonLagerOrtId, -menge, now);
            await UpdateBestandDeltaAsync(firmaId, produktId, nachLagerOrtId, +menge, now);

            // The outgoing movement sets only LagerOrtVonId and the incoming one only
            // LagerOrtNachId, the same from/to convention used by EinbuchenAsync and
            // AusbuchenAsync.
            await AddBewegungAsync(new Lagerbewegung
            {
                FirmaId = firmaId,
                ProduktId = produktId,
                LagerOrtVonId = vonLagerOrtId,
                LagerOrtNachId = null,
                MengeDelta = -menge,
                Datum = bewegungsDatum,
                Referenz = referenz,
                Notiz = notiz,
                UserId = userId,
                BewegungTyp = (int)BewegungTyp.Umbuchung
            });
            // Both movements share referenz, notiz, user and date, which lets a reader pair them
            // up as one transfer.
            await AddBewegungAsync(new Lagerbewegung
            {
                FirmaId = firmaId,
                ProduktId = produktId,
                LagerOrtVonId = null,
                LagerOrtNachId = nachLagerOrtId,
                MengeDelta = +menge,
                Datum = bewegungsDatum,
                Referenz = referenz,
                Notiz = notiz,
                UserId = userId,
                BewegungTyp = (int)BewegungTyp.Umbuchung
            });
        }

        /// <summary>
        /// Einlagerung — Bestand +menge, gibt Bestand nach Update zurueck.
        /// Wenn noch keine Bestand-Zeile existiert, wird sie mit initialem Wert angelegt.
        /// </summary>
        public async Task<int> EinbuchenAsync(
            int firmaId,
            int produktId,
            int lagerortId,
            int menge,
            string notiz,
            Guid userId)
        {
            // Order: session check, positive quantity, parent-product guard, ensure the row, add
            // the delta, write the movement, read back. Example: stock 10 and menge 4 gives a
            // write of 14 and a movement of +4.
            await databaseSupabase.EnsureSessionValidAsync();
            // Zero or negative quantities are rejected. Removals go through AusbuchenAsync.
            if (menge <= 0) throw new ArgumentOutOfRangeException(nameof(menge));
            // Vater-Artikel mit Kindern: Bestandsbuchung strikt blockiert.
            await ThrowWennVaterArtikelAsync(produktId);

            var now = DateTime.UtcNow;
            // A missing (product, location) row is created with quantity 0 first, so the delta
            // update always finds a row to read.
            await EnsureBestandRowExistsAsync(firmaId, produktId, lagerortId);
            await UpdateBestandDeltaAsync(firmaId, produktId, lagerortId, +menge, now);

            // A null note becomes an empty string and Referenz is always empty, so the stored
            // movement never carries null text for an incoming booking.
            await AddBewegungAsync(new Lagerbewegung
            {
                FirmaId = firmaId,
                ProduktId = produktId,
                LagerOrtVonId = null,
                LagerOrtNachId = lagerortId,
                MengeDelta = +menge,
                Datum = now,
                Notiz = notiz ?? "",
                Referenz = "",
                UserId = userId,
                BewegungTyp = (int)BewegungTyp.Einbuchung
            });

            // The result is read again from the database after the update, so it is the stored
            // quantity at that moment, not the sum computed on the client.
            var bestand = await GetLagerbestandByOrtAsync(firmaId, produktId, lagerortId);
            return bestand.BestandMenge;
        }

        /// <summary>
        /// Removes stock at one location and returns the stored quantity afterwards. Example: stock
        /// 3 and menge 5 throws "Nicht genug Bestand" with the current value 3, and nothing is
        /// written.
        /// </summary>
        public async Task<int> AusbuchenAsync(
            int firmaId,
            int produktId,
            int lagerortId,
            int menge,
            string notiz,
            Guid userId)
        {
            // Same session-first order as EinbuchenAsync. Validation and the parent guard both run
            // before any read of the stock row.
            await databaseSupabase.EnsureSessionValidAsync();
            if (menge <= 0) throw new ArgumentOutOfRangeException(nameof(menge));
            // Vater-Artikel mit Kindern: Bestandsbuchung strikt blockiert.
            await ThrowWennVaterArtikelAsync(produktId);

            // No row is ensured here, so a removal needs an existing stock row for the location;
            // there is no zero row to fall back on.
            var bestand = await GetLagerbestandByOrtAsync(firmaId, produktId, lagerortId);
            // Equal values pass: removing 5 from 5 is allowed and leaves 0.
            if (bestand.BestandMenge < menge)
            {
                throw new InvalidOperationException($"Nicht genug Bestand. Vorhanden: {bestand.BestandMenge}");
            }

            var now = DateTime.UtcNow;
            // The reduction goes through the same read-add-write helper as the other bookings,
            // here with the negative quantity.
            await UpdateBestandDeltaAsync(firmaId, produktId, lagerortId, -menge, now);

            // Outgoing movement: only LagerOrtVonId is set, MengeDelta is negative and Referenz
            // stays empty.
            await AddBewegungAsync(new Lagerbewegung
            {
                FirmaId = firmaId,
                ProduktId = produktId,
                LagerOrtVonId = lagerortId,
                LagerOrtNachId = null,
                MengeDelta = -menge,
                Datum = now,
                Notiz = notiz ?? "",
                Referenz = "",
                UserId = userId,
                BewegungTyp = (int)BewegungTyp.Ausbuchung
            });

            // Reads the row again so the return value is the stored quantity after the booking.
            var neuBestand = await GetLagerbestandByOrtAsync(firmaId, produktId, lagerortId);
            return neuBestand.BestandMenge;
        }

        /// <summary>
        /// Makes no session call of its own. Its callers, UmbuchenAsync and EinbuchenAsync, refresh
        /// the session before calling it.
        /// </summary>
        private async Task EnsureBestandRowExistsAsync(int firmaId, int produktId, int lagerOrtId)
        {
            var existing = await TryGetLagerbestandAsync(firmaId, produktId, lagerOrtId);
            if (existing != null) return;

            // Fuer dieses (Artikel,Lagerort)-Paar gibt es noch keinen Bestand-Eintrag.
            // Wir legen ihn mit Menge 0 an, damit die Bewegungs-Historie konsistent bleibt.
            Lagerbestand neu = new Lagerbestand
            {
                FirmaId = firmaId,
                ProduktId = produktId,
                LagerOrtId = lagerOrtId,
                BestandMenge = 0,
                BestelltMenge = 0,
                Meldebestand = 0,
                Mindestbestand = 0,
                Letztes_Update = DateTime.UtcNow
            };

            // Inserted through InsertLagerbestandAsync, which refreshes the session once more. The
            // new Id is not needed, because later steps find the row by its (firm, product,
            // location) triple.
            await InsertLagerbestandAsync(neu);
        }

        /// <summary>
        /// Name-level alias for GetLagerbestandAsync with three keys; it adds no behaviour.
        /// </summary>
        private async Task<Lagerbestand> GetLagerbestandByOrtAsync(int firmaId, int produktId, int lagerOrtId)
        {
            return await GetLagerbestandAsync(firmaId, produktId, lagerOrtId);
        }

        /// <summary>
        /// Read-modify-write helper: loads the row, adds delta on the client, sets the timestamp
        /// and writes the whole row back. Example: 7 plus a delta of -5 writes 2. It does not check
        /// for negative results; callers check sufficiency before calling.
        /// </summary>
        private async Task UpdateBestandDeltaAsync(int firmaId, int produktId, int lagerOrtId, int delta, DateTime nowUtc)
        {
            var bestand = await GetLagerbestandAsync(firmaId, produktId, lagerOrtId);
            bestand.BestandMenge += delta;
            bestand.Letztes_Update = nowUtc;
            await UpdateLagerbestandAsync(bestand);
        }

        /// <summary>
        /// Takes the firm id as a parameter, unlike GetLagerbewegungenAsync(int). Returns the
        /// newest movements of the product, by default at most 50.
        /// </summary>
        public async Task<List<Lagerbewegung>> GetLagerbewegungenByProduktIdAsync(int firmaId, int produktId, int limit = 50)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            var response = await databaseSupabase.Client
                .From<Lagerbewegung>()
                .Where(x => x.FirmaId == firmaId && x.ProduktId == produktId)
                .Order("datum", Ordering.Descending)
                .Limit(limit)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Holt alle Bewegungen einer Firma, deren <c>Referenz</c> in der angegebenen
        /// Liste vorkommt (leere Referenzen werden ignoriert, Duplikate ohne
        /// Beachtung der Gross-/Kleinschreibung entfernt).
        /// </summary>
        public async Task<List<Lagerbewegung>> GetLagerbewegungenByReferenzenAsync(int firmaId, IReadOnlyCollection<string> referenzen)
        {
            // The result list is created first so that every early exit returns an empty list
            // rather than null.
            List<Lagerbewegung> ergebnis = new List<Lagerbewegung>();
            // Example: [" A1 ", "a1", "", null, "B2"] becomes ["A1", "B2"]. Blanks and nulls are
            // dropped, values are trimmed, and the first spelling of a case-insensitive duplicate
            // is kept.
            List<string> refs = (referenzen ?? Array.Empty<string>())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A non-positive firm id or an empty reference list returns before any session call or
            // request.
            if (firmaId <= 0 || refs.Count == 0) return ergebnis;

            await databaseSupabase.EnsureSessionValidAsync();

            // Chunking auf 40 Referenzen pro Request statt einem einzigen `In:`-Aufruf:
            // ein einzelner In-Filter mit sehr vielen Werten wuerde im PostgREST-Layer
            // schnell an der URL-Laengenbegrenzung scheitern.
            foreach (string[] chunk in refs.Chunk(40))
            {
                // Example: 90 references give chunks of 40, 40 and 10, so three requests. Each
                // chunk is sorted ascending by datum, but the concatenated result is sorted only
                // within each chunk.
                var response = await databaseSupabase.Client
                    .From<Lagerbewegung>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("referenz", Operator.In, chunk.Select(r => (object)r).ToList())
                    .Order("datum", Ordering.Ascending)
                    .Get();
                ergebnis.AddRange(response.Models);
            }

            return ergebnis;
        }

        /// <summary>
        /// Holt einen LagerOrt anhand seiner technischen Kennung. Filtert auf
        /// die aktive Firma, damit ein gefundener Platz immer im eigenen Mandanten liegt.
        /// </summary>
        /// <param name="technischeId">
        /// Technische Kennung des Lagerorts. Liefert <c>null</c>, wenn nichts passt.
        /// </param>
        public async Task<LagerOrt?> GetLagerortByTechnischeIdAsync(string technischeId)
        {
            // A blank id returns null without any request.
            if (string.IsNullOrWhiteSpace(technischeId)) return null;
            await databaseSupabase.EnsureSessionValidAsync();

            var treffer = await databaseSupabase.Client.From<LagerOrt>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                // Primitive Limit-Overload ohne Content-Range-Count → kein HEAD-
                // Roundtrip mehr (Thread-Pool-Starvation vermeiden).
                .Filter("technische_id", Operator.Equals, technischeId)
                .Limit(1)
                .Get();
            return treffer.Models?.FirstOrDefault();
        }

        /// <summary>
        /// Holt einen LagerOrt anhand seines QR-Codes (exakter Vergleich gegen
        /// <c>qr_code</c> oder <c>technische_id</c>).
        /// Liefert <c>null</c>, wenn kein Platz passt.
        /// </summary>
        public async Task<LagerOrt?> GetLagerortByQrCodeAsync(string qrCode)
        {
            // A blank code returns null without any request.
            if (string.IsNullOrWhiteSpace(qrCode)) return null;
            await databaseSupabase.EnsureSessionValidAsync();

            // qr_code ist oft leer; der Code kann auch in technische_id stehen.
            // → Beide Spalten mit OR-Filter abfragen (exakter Match, kein Pattern).
            var q = databaseSupabase.Client.From<LagerOrt>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Or(
                [
                    new Supabase.Postgrest.QueryFilter("qr_code", Supabase.Postgrest.Constants.Operator.Equals, qrCode),
                    new Supabase.Postgrest.QueryFilter("technische_id", Supabase.Postgrest.Constants.Operator.Equals, qrCode)
                ])
                .Limit(1);

            // The query has no ordering, so when several locations match either column, which one
            // is returned is up to the server.
            var treffer = await q.Get();
            return treffer.Models?.FirstOrDefault();
        }

        /// <summary>
        /// Suche nach Lagerorten über Name, technische ID, Kurzcode und weitere Ortsattribute.
        /// Liefert per ILIKE-Substring (Supabase "ilike"-Operator mit %...% Wildcards).
        /// </summary>
        public async Task<List<LagerOrt>> SearchLagerorteAsync(string suchbegriff, int limit = 50)
        {
            // A blank term returns an empty list without any request.
            if (string.IsNullOrWhiteSpace(suchbegriff)) return new List<LagerOrt>();
            await databaseSupabase.EnsureSessionValidAsync();

            // Der Operator-Helfer akzeptiert nur einen einzelnen Wert pro Filter,
            // deshalb bauen wir die Suche als OR-Kette über mehrere Spalten.
            string muster = $"%{suchbegriff.Trim()}%";
            // The firm filter is ANDed with the OR group, so a hit in any listed column counts
            // only inside the active firm. Results are sorted by name and capped at limit.
            var q = databaseSupabase.Client.From<LagerOrt>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Or(
                [
                    new Supabase.Postgrest.QueryFilter("name", Supabase.Postgrest.Constants.Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("technische_id", Supabase.Postgrest.Constants.Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("kurzcode", Supabase.Postgrest.Constants.Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("anzeigename", Supabase.Postgrest.Constants.Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("qr_code", Supabase.Postgrest.Constants.Operator.ILike, muster),
                    // Context-Felder fuer eine Volltextsuche ueber alle Ortsattribute:
                    new Supabase.Postgrest.QueryFilter("gebaeude", Supabase.Postgrest.Constants.Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("regal", Supabase.Postgrest.Constants.Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("platz", Supabase.Postgrest.Constants.Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("bereich", Supabase.Postgrest.Constants.Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("untereinheit", Supabase.Postgrest.Constants.Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("feinposition", Supabase.Postgrest.Constants.Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("bemerkungen", Supabase.Postgrest.Constants.Operator.ILike, muster),
                ])
                .Order("name", Ordering.Ascending)
                .Limit(limit);

            var treffer = await q.Get();
            return treffer.Models;
        }

        // ==================== LAGERPLAETZE QR-CODES ====================

        /// <summary>
        /// Generiert einen Batch von QR-Codes und speichert sie mit Status Generiert.
        /// </summary>
        public async Task<List<LagerplatzQrCode>> GenerateQrCodesAsync(int anzahl, EtikettenFormat format)
        {
            // Accepts 1 to 10000 codes. The check runs before the session call, so an invalid
            // count never reaches the server.
            if (anzahl <= 0 || anzahl > 10000)
                throw new ArgumentOutOfRangeException(nameof(anzahl), "Anzahl muss zwischen 1 und 10.000 liegen.");

            await databaseSupabase.EnsureSessionValidAsync();

            int firmaId = databaseSupabase.FirmenModel.Id;
            // Reads the user id from the current session. Guid.Parse throws a FormatException if
            // that id is not a GUID.
            Guid userId = Guid.Parse(databaseSupabase.Session!.User!.Id!);
            DateTime now = DateTime.UtcNow;

            var results = new List<LagerplatzQrCode>();

            // In Batches von 500 speichern (Bulk-Insert).
            List<LagerplatzQrCode> neu = Enumerable.Range(0, anzahl)
                .Select(_ => new LagerplatzQrCode
                {
                    FirmaId = firmaId,
                    Code = LagerplatzQrCode.GenerateCode(),
                    Status = QrCodeStatus.Generiert,
                    EtikettenFormat = format,
                    Erstelldatum = now,
                    ErstelltVon = userId
                })
                .ToList();

            // Example: 1200 codes are inserted as blocks of 500, 500 and 200. Earlier blocks stay
            // stored if a later insert throws.
            for (int start = 0; start < neu.Count; start += 500)
            {
                var block = neu.Skip(start).Take(500).ToList();
                var response = await databaseSupabase.Client
                    .From<LagerplatzQrCode>()
                    .Insert(block);

                // Liefert der Insert nicht alle Zeilen zurueck, wird der lokale Block uebernommen.
                results.AddRange(response.Models.Count == block.Count ? response.Models : block);
            }

            return results;
        }

        /// <summary>
        /// Holt alle QR-Codes der aktiven Firma (neueste zuerst).
        /// </summary>
        public async Task<ObservableCollection<LagerplatzQrCode>> GetQrCodesAsync()
        {
            // Loads all QR codes of the active firm in one request, newest first, with no paging.
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<LagerplatzQrCode>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("erstelldatum", Ordering.Descending)
                .Get();
            return new ObservableCollection<LagerplatzQrCode>(response.Models);
        }

        /// <summary>
        /// Holt nur die noch nicht einem Lagerort zugeordneten QR-Codes.
        /// Dies sind die Codes, die zum Zuordnen und Drucken verfuegbar sind.
        /// </summary>
        public async Task<List<LagerplatzQrCode>> GetUnzugeordneteQrCodesAsync()
        {
            // The query is built first and sent by Get() on its own. It requires both conditions:
            // no location set, and one of the three open statuses.
            await databaseSupabase.EnsureSessionValidAsync();

            // Postgrest: lagerort_id IS NULL plus offene Status (Werte 0/1/2).
            var response = databaseSupabase.Client
                .From<LagerplatzQrCode>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("lagerort_id", Operator.Is, (int?)null)
                .Filter("status", Operator.In, new List<int> { (int)QrCodeStatus.Neu, (int)QrCodeStatus.Generiert, (int)QrCodeStatus.Gedruckt })
                .Order("erstelldatum", Ordering.Descending);
            var result = await response.Get();
            return result.Models;
        }

        /// <summary>
        /// Holt einen einzelnen QR-Code anhand der Code-Zeichenkette.
        /// Gibt null zurueck, wenn nicht gefunden.
        /// </summary>
        public async Task<LagerplatzQrCode?> GetQrCodeByCodeAsync(string code)
        {
            // A blank code returns null without any request.
            if (string.IsNullOrWhiteSpace(code)) return null;

            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<LagerplatzQrCode>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("code", Operator.Equals, code)
                .Limit(1)
                .Get();
            return response.Models?.FirstOrDefault();
        }

        /// <summary>
        /// Aktualisiert einen QR-Code (wenn er einem Lagerort zugeordnet wird oder Status-Update).
        /// </summary>
        public async Task<LagerplatzQrCode?> UpdateQrCodeAsync(LagerplatzQrCode qrCode)
        {
            // A null argument throws before any request is made.
            if (qrCode == null) throw new ArgumentNullException(nameof(qrCode));
            await databaseSupabase.EnsureSessionValidAsync();

            // The firm is forced to the active one before writing, whatever FirmaId the caller had
            // set.
            qrCode.FirmaId = databaseSupabase.FirmenModel.Id;
            // The update is filtered by Id only. If the response lists no row, the argument is
            // returned instead.
            var response = await databaseSupabase.Client
                .From<LagerplatzQrCode>()
                .Where(x => x.Id == qrCode.Id)
                .Update(qrCode);
            return response.Models?.FirstOrDefault() ?? qrCode;
        }

        /// <summary>
        /// Ordnet einen QR-Code einem Lagerplatz zu (setzt LagerortId + Status).
        /// </summary>
        public async Task ZuordneQrCodeAsync(int qrCodeId, int lagerortId)
        {
            // Sets location, status InLagerort and assignment time in one update, filtered by Id
            // and active firm. Nothing is reported when no row matches.
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<LagerplatzQrCode>()
                .Where(x => x.Id == qrCodeId && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Set(x => x.LagerortId, lagerortId)
                .Set(x => x.StatusInt, (int)QrCodeStatus.InLagerort)
                .Set(x => x.ZuordnungDatum, DateTime.UtcNow)
                .Update();
        }

        /// <summary>
        /// Markiert mehrere QR-Codes als gedruckt (Batch-Update).
        /// </summary>
        public async Task MarkQrCodesAlsGedrucktAsync(IEnumerable<int> qrCodeIds)
        {
            // A null or empty id list returns before the session call.
            var ids = qrCodeIds?.ToList();
            if (ids == null || ids.Count == 0) return;

            await databaseSupabase.EnsureSessionValidAsync();

            // Example: 450 ids are sent as chunks of 200, 200 and 50. Every chunk gets the same
            // DruckDatum, because the time is taken once before the loop.
            DateTime now = DateTime.UtcNow;
            // Der "In"-Filter wird in Teilbloecken von 200 Ids abgesetzt,
            // damit die Anfrage-URL kurz bleibt.
            for (int start = 0; start < ids.Count; start += 200)
            {
                var chunk = ids.Skip(start).Take(200).ToList();
                await databaseSupabase.Client
                    .From<LagerplatzQrCode>()
                    .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                    .Filter("id", Operator.In, chunk)
                    .Set(x => x.StatusInt, (int)QrCodeStatus.Gedruckt)
                    .Set(x => x.DruckDatum, now)
                    .Update();
            }
        }

        // ==================== LAGERPLATZ HISTORIE ====================

        /// <summary>
        /// Erfasst ein Lagerplatz-Ereignis für Tracking & Verlaufshistorie.
        /// </summary>
        public async Task<LagerplatzHistorie?> AddHistorieAsync(LagerplatzHistorie historie)
        {
            // Forces the active firm and fills a missing timestamp with the current UTC time
            // before insert. Returns the server row, or the argument if none comes back.
            if (historie == null) throw new ArgumentNullException(nameof(historie));
            await databaseSupabase.EnsureSessionValidAsync();

            historie.FirmaId = databaseSupabase.FirmenModel.Id;
            // default(DateTime) counts as "not set", so a caller-supplied timestamp is kept.
            if (historie.Zeitstempel == default(DateTime))
                historie.Zeitstempel = DateTime.UtcNow;

            var response = await databaseSupabase.Client
                .From<LagerplatzHistorie>()
                .Insert(historie);
            return response.Models?.FirstOrDefault() ?? historie;
        }

        /// <summary>
        /// Holt alle Verlaufseinträge für einen Lagerplatz (neueste zuerst).
        /// </summary>
        public async Task<List<LagerplatzHistorie>> GetHistorieByLagerortAsync(int lagerortId, int limit = 100)
        {
            // Newest entries first, at most limit rows (100 unless given).
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<LagerplatzHistorie>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("lagerort_id", Operator.Equals, lagerortId)
                .Order("zeitstempel", Ordering.Descending)
                .Limit(limit)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Holt alle Verlaufseinträge für ein Produkt (alle Orte).
        /// </summary>
        public async Task<List<LagerplatzHistorie>> GetHistorieByProduktAsync(int produktId, int limit = 100)
        {
            // Same ordering and limit as the location history, filtered by produkt_id instead, so
            // entries from every location are included.
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<LagerplatzHistorie>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("produkt_id", Operator.Equals, produktId)
                .Order("zeitstempel", Ordering.Descending)
                .Limit(limit)
                .Get();
            return response.Models;
        }

        // ==================== LAGERPLATZ FAVORITEN ====================

        /// <summary>
        /// Holt alle Favoriten eines Benutzers.
        /// </summary>
        public async Task<ObservableCollection<LagerplatzFavorit>> GetFavoritenAsync(Guid benutzerId)
        {
            // Sorted first by sort_order, then by erstelldatum, so favorites with equal sort order
            // keep the order in which they were created.
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<LagerplatzFavorit>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id && x.BenutzerId == benutzerId)
                .Order("sort_order", Ordering.Ascending)
                .Order("erstelldatum", Ordering.Ascending)
                .Get();
            return new ObservableCollection<LagerplatzFavorit>(response.Models);
        }

        /// <summary>
        /// Fügt einen Favoriten hinzu.
        /// </summary>
        public async Task<LagerplatzFavorit?> AddFavoritAsync(LagerplatzFavorit favorit)
        {
            // Same pattern as AddHistorieAsync: forced firm, creation time filled when default,
            // and the server row or the argument returned.
            if (favorit == null) throw new ArgumentNullException(nameof(favorit));
            await databaseSupabase.EnsureSessionValidAsync();

            favorit.FirmaId = databaseSupabase.FirmenModel.Id;
            if (favorit.Erstelldatum == default(DateTime))
                favorit.Erstelldatum = DateTime.UtcNow;

            var response = await databaseSupabase.Client
                .From<LagerplatzFavorit>()
                .Insert(favorit);
            return response.Models?.FirstOrDefault() ?? favorit;
        }

        /// <summary>
        /// Entfernt einen Favoriten.
        /// </summary>
        public async Task DeleteFavoritAsync(int favoritId)
        {
            // Filtered by Id and active firm, so an Id from another firm deletes nothing.
            await databaseSupabase.EnsureSessionValidAsync();

            await databaseSupabase.Client
                .From<LagerplatzFavorit>()
                .Where(x => x.Id == favoritId && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Delete();
        }

        // ========== INVENTUR REPOS ==========

        /// <summary>
        /// Fügt eine neue Inventur ein.
        /// </summary>
        public async Task<LagerplatzInventur?> InsertInventurAsync(LagerplatzInventur inventur)
        {
            // Forces the active firm and inserts without the open-stocktake check of
            // InsertInventurExklusivAsync.
            if (inventur == null) throw new ArgumentNullException(nameof(inventur));
            await databaseSupabase.EnsureSessionValidAsync();
            inventur.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<LagerplatzInventur>()
                .Insert(inventur);
            return response.Models?.FirstOrDefault() ?? inventur;
        }

        /// <summary>
        /// Aktualisiert eine Inventur (z.B. Status ändern).
        /// </summary>
        public async Task<LagerplatzInventur?> UpdateInventurAsync(LagerplatzInventur inventur)
        {
            // The firm is overwritten first and then used in the filter, so only a stocktake of
            // the active firm can be updated.
            if (inventur == null) throw new ArgumentNullException(nameof(inventur));
            await databaseSupabase.EnsureSessionValidAsync();
            inventur.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<LagerplatzInventur>()
                .Where(x => x.Id == inventur.Id && x.FirmaId == inventur.FirmaId)
                .Update(inventur);
            return response.Models?.FirstOrDefault() ?? inventur;
        }

        /// <summary>
        /// Holt eine einzelne Inventur.
        /// </summary>
        public async Task<LagerplatzInventur?> GetInventurAsync(int inventurId)
        {
            // Id plus firm filter; returns null when nothing matches.
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<LagerplatzInventur>()
                .Where(x => x.Id == inventurId && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Limit(1)
                .Get();
            return response.Models?.FirstOrDefault();
        }

        /// <summary>
        /// Holt alle Inventuren für einen Lagerplatz.
        /// </summary>
        public async Task<List<LagerplatzInventur>> GetInventurenByLagerortAsync(int lagerortId, int limit = 20)
        {
            // Newest start first, at most limit stocktakes (20 unless given).
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<LagerplatzInventur>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id && x.LagerortId == lagerortId)
                .Order("gestartet_am", Ordering.Descending)
                .Limit(limit)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Aktualisiert die Positions-Metriken und den Status einer Inventur.
        /// Geschrieben wird nur, wenn die Inventur gerade im erwarteten oder bereits im
        /// neuen Status steht.
        /// </summary>
        /// <returns><c>true</c> wenn ein Datensatz aktualisiert wurde.</returns>
        public async Task<bool> UpdateInventurKopfzahlenAsync(
            int inventurId,
            InventurStatus erwarteterStatus,
            InventurStatus neuerStatus,
            int positionenGesamt,
            int positionenGezaehlt,
            int positionenMitAbweichung)
        {
            // Example: with expected A and new B, a row in status A or B gets the counts and B. A
            // repeated call after a successful one still matches and returns true; a row in any
            // third status is untouched and the call returns false.
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.FirmenModel.Id;

            // The In filter takes a list of objects, so both statuses are boxed as ints.
            List<object> erlaubteStatus = new List<object> { (int)erwarteterStatus, (int)neuerStatus };
            var resp = await databaseSupabase.Client
                .From<LagerplatzInventur>()
                .Where(x => x.Id == inventurId)
                .Where(x => x.FirmaId == firmaId)
                .Filter("status", Operator.In, erlaubteStatus)
                .Set(x => x.PositionenGesamt, positionenGesamt)
                .Set(x => x.PositionenGezaehlt, positionenGezaehlt)
                .Set(x => x.PositionenMitAbweichung, positionenMitAbweichung)
                .Set(x => x.StatusInt, (int)neuerStatus)
                .Update();

            // True when the update response lists at least one row.
            return resp.Models.Count > 0;
        }

        /// <summary>
        /// Holt alle offenen Inventuren einer Firma (weder abgeschlossen noch abgebrochen).
        /// </summary>
        public async Task<List<LagerplatzInventur>> GetOffeneInventurenAsync()
        {
            // The two NotEqual filters are ANDed, so only rows in neither final status remain.
            // Newest start first, no paging.
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<LagerplatzInventur>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("status", Operator.NotEqual, (int)InventurStatus.Abgeschlossen)
                .Filter("status", Operator.NotEqual, (int)InventurStatus.Abgebrochen)
                .Order("gestartet_am", Ordering.Descending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Fügt eine Inventur-Position ein.
        /// </summary>
        public async Task<InventurPosition?> InsertInventurPositionAsync(InventurPosition position)
        {
            // Forces the active firm and returns the server row, or the argument if none comes
            // back.
            if (position == null) throw new ArgumentNullException(nameof(position));
            await databaseSupabase.EnsureSessionValidAsync();

            position.FirmaId = databaseSupabase.FirmenModel.Id;

            var response = await databaseSupabase.Client
                .From<InventurPosition>()
                .Insert(position);
            return response.Models?.FirstOrDefault() ?? position;
        }

        /// <summary>
        /// Aktualisiert eine Inventur-Position (z.B. Zählung).
        /// </summary>
        public async Task<InventurPosition> UpdateInventurPositionAsync(InventurPosition position)
        {
            // Passes the position's own SeriennummernJson as the expected value, so the write only
            // succeeds while the stored serial-number JSON still equals the object's value. To
            // change the serials, call TryUpdateInventurPositionAsync with the value loaded
            // earlier.
            if (position == null) throw new ArgumentNullException(nameof(position));

            if (!await TryUpdateInventurPositionAsync(position, position.SeriennummernJson))
                throw new InvalidOperationException("Die Seriennummern wurden zwischenzeitlich ge" +
                    "ändert. Bitte die Position neu laden.");

            return position;
        }

        /// <summary>
        /// Aktualisiert eine Position nur dann, wenn der zuvor geladene Seriennummern-
        /// Stand noch aktuell ist. Dadurch gibt es keine stillen Überschreibungen.
        /// </summary>
        public async Task<bool> TryUpdateInventurPositionAsync(
            InventurPosition position,
            string? erwarteteSeriennummernJson)
        {
            // A null position throws before the session call.
            if (position == null) throw new ArgumentNullException(nameof(position));

            await databaseSupabase.EnsureSessionValidAsync();
            position.FirmaId = databaseSupabase.FirmenModel.Id;

            // The match needs Id, firm and an exact seriennummern_json value; a null expected
            // value is sent as an empty string.
            var response = await databaseSupabase.Client
                .From<InventurPosition>()
                .Where(x => x.Id == position.Id && x.FirmaId == position.FirmaId)
                .Filter("seriennummern_json", Operator.Equals, erwarteteSeriennummernJson ?? "")
                .Update(position);

            // Only exactly one updated row counts as success; zero rows means the serial numbers
            // no longer matched.
            return response.Models.Count == 1;
        }

        /// <summary>
        /// Holt eine Inventur-Position.
        /// </summary>
        public async Task<InventurPosition?> GetInventurPositionAsync(int positionId)
        {
            // Id plus active firm; returns null when nothing matches.
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<InventurPosition>()
                .Where(x => x.Id == positionId && x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Limit(1)
                .Get();
            return response.Models?.FirstOrDefault();
        }

        /// <summary>
        /// Holt alle Inventur-Positionen einer Inventur.
        /// </summary>
        public async Task<List<InventurPosition>> GetInventurPositionenAsync(int inventurId)
        {
            // All positions of one stocktake in one request, sorted by produkt_id.
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<InventurPosition>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id && x.InventurId == inventurId)
                .Order("produkt_id", Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Timeline-Abfrage über alle Inventuren, neueste zuerst.
        /// </summary>
        public async Task<List<LagerplatzInventur>> GetInventurenAsync(int limit = 200)
        {
            // Example: a limit of 0 or less becomes 200, and a limit of 50 stays 50. Sorted newest
            // start first.
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<LagerplatzInventur>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Order("gestartet_am", Ordering.Descending)
                .Limit(limit > 0 ? limit : 200)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Lädt alle vorhandenen Inventur-Nummern eines Jahres.
        /// </summary>
        public async Task<List<string>> GetInventurNummernAsync(int jahr)
        {
            // Example: year 2024 gives the pattern "%-2024-%" and year 987 gives "%-0987-%"
            // because of the D4 padding.
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<LagerplatzInventur>()
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Filter("inventur_nummer", Operator.Like, $"%-{jahr:D4}-%")
                .Get();

            // Only non-blank numbers are returned, so stocktakes without a number do not appear.
            return response.Models
                .Select(m => m.InventurNummer)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToList();
        }

        /// <summary>
        /// Fügt eine neue Inventur nach Prüfung gegen einen Parallelstart ein.
        /// Läuft am Lagerplatz schon eine offene Inventur, wird diese zurückgegeben.
        /// </summary>
        public async Task<(LagerplatzInventur? Neu, LagerplatzInventur? Bestehend)> InsertInventurExklusivAsync(
            LagerplatzInventur inventur)
        {
            // Check-then-insert with a fallback. Result is (new, null) on success or (null,
            // existing) when an open stocktake already exists for the location; the caller tells
            // them apart by which side is set.
            if (inventur == null) throw new ArgumentNullException(nameof(inventur));

            await databaseSupabase.EnsureSessionValidAsync();
            inventur.FirmaId = databaseSupabase.FirmenModel.Id;

            // Looks for the most recent open stocktake (highest id) at the same location, ignoring
            // the two final statuses.
            var offene = await databaseSupabase.Client
                .From<LagerplatzInventur>()
                .Where(x => x.FirmaId == inventur.FirmaId && x.LagerortId == inventur.LagerortId)
                .Filter("status", Operator.NotEqual, (int)InventurStatus.Abgeschlossen)
                .Filter("status", Operator.NotEqual, (int)InventurStatus.Abgebrochen)
                .Order("id", Ordering.Descending)
                .Limit(1)
                .Get();

            var offen = offene.Models.FirstOrDefault();
            if (offen != null)
                return (null, offen);

            try
            {
                var response = await databaseSupabase.Client
                    .From<LagerplatzInventur>()
                    .Insert(inventur);
                // Falls back to the argument when the insert response lists no row.
                return (response.Models.FirstOrDefault() ?? inventur, null);
            }
            catch (Exception ex) when (ex.Message != null
                && (ex.Message.IndexOf("ux_lagerplatz_inventuren_aktiv", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message.IndexOf("duplicate key", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // A concurrent insert that the pre-check missed surfaces as a unique-key error;
                // the open row is then loaded again. If that read finds nothing, both tuple parts
                // are null.
                var bestehend = await databaseSupabase.Client
                    .From<LagerplatzInventur>()
                    .Where(x => x.FirmaId == inventur.FirmaId && x.LagerortId == inventur.LagerortId)
                    .Filter("status", Operator.NotEqual, (int)InventurStatus.Abgeschlossen)
                    .Filter("status", Operator.NotEqual, (int)InventurStatus.Abgebrochen)
                    .Order("id", Ordering.Descending)
                    .Limit(1)
                    .Get();
                return (null, bestehend.Models.FirstOrDefault());
            }
        }

        // ==================== INVENTUR-KAMPAGNEN ====================

        /// <summary>
        /// Übersetzt einen Fehler, der nur bedeutet, dass das Kampagnen-Datenmodell in der
        /// angebundenen Datenbank fehlt, in eine eigene Ausnahme. Alles andere
        /// (Netzwerk, Rechte) bleibt ein echter Fehler und wird weitergereicht.
        /// </summary>
        private static async Task<T> KampagnenTabellen<T>(Func<Task<T>> aufruf)
        {
            try
            {
                return await aufruf();
            }
            catch (Exception ex) when (ex is not InventurKampagnenNichtVerfuegbarException
                && InventurKampagnenNichtVerfuegbarException.IstFehlendeTabelle(
                    InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                throw new InventurKampagnenNichtVerfuegbarException(ex);
            }
        }

        /// <summary>
        /// Adapts void calls to the generic wrapper by returning a throwaway true, so both shapes
        /// share one set of error rules.
        /// </summary>
        private static Task KampagnenTabellen(Func<Task> aufruf) =>
            KampagnenTabellen(async () =>
            {
                await aufruf();
                return true;
            });

        /// <inheritdoc />
        public Task<List<InventurKampagne>> GetInventurKampagnenAsync() =>
            KampagnenTabellen(async () =>
            {
                // The session check sits inside the wrapper, so its failures also go through the
                // missing-table check.
                await databaseSupabase.EnsureSessionValidAsync();

                // Neueste Kampagne zuerst.
                var response = await databaseSupabase.Client
                    .From<InventurKampagne>()
                    .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                    .Order("stichtag", Ordering.Descending)
                    .Order("id", Ordering.Descending)
                    .Get();
                return response.Models;
            });

        /// <inheritdoc />
        public Task<InventurKampagne?> GetInventurKampagneAsync(int kampagneId) =>
            KampagnenTabellen(async () =>
            {
                // Id plus active firm; null when the campaign does not exist in this firm.
                await databaseSupabase.EnsureSessionValidAsync();

                var response = await databaseSupabase.Client
                    .From<InventurKampagne>()
                    .Where(x => x.Id == kampagneId)
                    .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                    .Limit(1)
                    .Get();
                return response.Models?.FirstOrDefault();
            });

        /// <inheritdoc />
        public Task<InventurKampagne?> InsertInventurKampagneAsync(InventurKampagne kampagne) =>
            KampagnenTabellen(async () =>
            {
                // Forces the active firm, inserts, and copies only the server Id back onto the
                // argument. The argument is returned, so other server-filled values are not
                // included.
                if (kampagne == null) throw new ArgumentNullException(nameof(kampagne));
                await databaseSupabase.EnsureSessionValidAsync();

                kampagne.FirmaId = databaseSupabase.FirmenModel.Id;

                var response = await databaseSupabase.Client
                    .From<InventurKampagne>()
                    .Insert(kampagne);
                var eingefuegt = response.Models?.FirstOrDefault();
                if (eingefuegt != null) kampagne.Id = eingefuegt.Id;
                return kampagne;
            });

        /// <inheritdoc />
        /// <remarks>
        /// Compare-and-Swap: der <c>WHERE status = erwartet</c>-Guard schuetzt zwei gleichzeitig
        /// schliessende Benutzer davor, beide Abschluss-Stempel zu schreiben.
        /// </remarks>
        public Task<bool> UpdateInventurKampagneStatusAsync(
            int kampagneId, InventurKampagneStatus erwartet, InventurKampagneStatus neu,
            DateTime? abgeschlossenAm, Guid? abgeschlossenVon, string? abgeschlossenVonName,
            string? bemerkung) =>
            KampagnenTabellen(async () =>
            {
                // Compare-and-swap on status. Example: expected Offen and new Abgeschlossen writes
                // only while the row is still Offen; a second closer finds no row and gets false.
                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;

                var abfrage = databaseSupabase.Client
                    .From<InventurKampagne>()
                    .Where(x => x.Id == kampagneId)
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("status", Operator.Equals, (int)erwartet)
                    .Set(x => x.StatusInt, (int)neu);

                // Each optional value is set only when given, so null leaves the column as it is.
                // This call cannot clear those columns.
                if (abgeschlossenAm.HasValue)
                    abfrage = abfrage.Set(x => x.AbgeschlossenAm, abgeschlossenAm.Value);
                if (abgeschlossenVon.HasValue)
                    abfrage = abfrage.Set(x => x.AbgeschlossenVon, abgeschlossenVon.Value);
                if (abgeschlossenVonName != null)
                    abfrage = abfrage.Set(x => x.AbgeschlossenVonName, abgeschlossenVonName);
                if (bemerkung != null)
                    abfrage = abfrage.Set(x => x.Bemerkung, bemerkung);

                var response = await abfrage.Update();
                return response.Models.Count > 0;
            });

        /// <inheritdoc />
        public Task<List<InventurKampagnePlatz>> GetInventurKampagnePlaetzeAsync(IEnumerable<int> kampagneIds) =>
            KampagnenTabellen(async () =>
            {
                // Ids are de-duplicated. An empty or null list returns before any session call.
                var ids = kampagneIds?.Distinct().ToList() ?? new List<int>();
                var liste = new List<InventurKampagnePlatz>();
                if (ids.Count == 0) return liste;

                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;

                // Chunks of 200 campaign ids; each request adds its rows to one list.
                foreach (int[] gruppe in ids.Chunk(200))
                {
                    var response = await databaseSupabase.Client
                        .From<InventurKampagnePlatz>()
                        .Where(x => x.FirmaId == firmaId)
                        // Der In-Filter erwartet eine Liste von Objekten.
                        .Filter("kampagne_id", Operator.In,
                            gruppe.Select(i => (object)i).ToList())
                        .Get();
                    liste.AddRange(response.Models);
                }
                // The result is sorted on the client by campaign and location, because the chunks
                // arrive one after another.
                return liste.OrderBy(p => p.KampagneId).ThenBy(p => p.LagerortId).ToList();
            });

        /// <inheritdoc />
        public Task InsertInventurKampagnePlaetzeAsync(IEnumerable<InventurKampagnePlatz> plaetze) =>
            KampagnenTabellen(async () =>
            {
                // Null entries are dropped. Each remaining place then gets the active firm and,
                // when unset, the current time.
                var liste = plaetze?.Where(p => p != null).ToList() ?? new List<InventurKampagnePlatz>();
                if (liste.Count == 0) return;

                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;
                foreach (var p in liste)
                {
                    p.FirmaId = firmaId;
                    if (p.AufgenommenAm == default) p.AufgenommenAm = DateTime.UtcNow;
                }

                // Bereits zugeordnete Plaetze vorher ermitteln: ein erneutes Einfuegen
                // wuerde sonst an der Eindeutigkeit scheitern.
                var vorhanden = (await GetInventurKampagnePlaetzeAsync(liste.Select(p => p.KampagneId)))
                    .Select(p => (p.KampagneId, p.LagerortId))
                    .ToHashSet();
                // Doppelte Tupel in der eigenen Eingabe ebenfalls
                // rausfiltern, sonst scheitert der Batch-Insert.
                var eindeutig = liste
                    .Where(p => !vorhanden.Contains((p.KampagneId, p.LagerortId)))
                    .GroupBy(p => (p.KampagneId, p.LagerortId))
                    .Select(g => g.First())
                    .ToList();
                // Inserts in chunks of 200. Chunks written before a failing one stay stored.
                foreach (var gruppe in eindeutig.Chunk(200))
                    await databaseSupabase.Client
                        .From<InventurKampagnePlatz>()
                        .Insert(gruppe.ToList());
            });

        /// <inheritdoc />
        public Task<int> DeleteInventurKampagnePlaetzeAsync(int kampagneId, IEnumerable<int> lagerortIds) =>
            KampagnenTabellen(async () =>
            {
                // Duplicate location ids are removed. An empty list returns 0 without any request.
                var ids = lagerortIds?.Distinct().ToList() ?? new List<int>();
                if (ids.Count == 0) return 0;

                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;

                // Zeilenzahl vor dem Löschen ermitteln, sie wird als Ergebnis gemeldet.
                HashSet<int> gesucht = ids.ToHashSet();
                // Example: ids {10, 11, 12} with places 10 and 12 stored returns 2. The count
                // comes from this earlier read, not from the delete response.
                var vorher = await GetInventurKampagnePlaetzeAsync(new[] { kampagneId });
                int anzahlVorher = vorher.Count(p => gesucht.Contains(p.LagerortId));

                // Deletes in chunks of 200 location ids, each restricted to the firm and the one
                // campaign.
                foreach (var gruppe in ids.Chunk(200))
                {
                    await databaseSupabase.Client
                        .From<InventurKampagnePlatz>()
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.KampagneId == kampagneId)
                        .Filter("lagerort_id", Supabase.Postgrest.Constants.Operator.In,
                            gruppe.Select(i => (object)i).ToList())
                        .Delete();
                }
                return anzahlVorher;
            });

        /// <inheritdoc />
        public Task<List<InventurKampagneSitzung>> GetInventurKampagneSitzungenAsync(IEnumerable<int> kampagneIds) =>
            LadeSitzungen(kampagneIds, "kampagne_id");

        /// <inheritdoc />
        public Task<List<InventurKampagneSitzung>> GetInventurKampagneSitzungenFuerInventurenAsync(
            IEnumerable<int> inventurIds) =>
            LadeSitzungen(inventurIds, "inventur_id");

        /// <summary>
        /// Lädt Zuordnungen gefiltert nach <paramref name="spalte"/>.
        /// </summary>
        private Task<List<InventurKampagneSitzung>> LadeSitzungen(
            IEnumerable<int> werte, string spalte) =>
            KampagnenTabellen(async () =>
            {
                // spalte is used as the column name of the In filter. The two callers pass only
                // kampagne_id and inventur_id.
                var ids = werte?.Distinct().ToList() ?? new List<int>();
                var liste = new List<InventurKampagneSitzung>();
                if (ids.Count == 0) return liste;

                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;

                foreach (int[] gruppe in ids.Chunk(200))
                {
                    var response = await databaseSupabase.Client
                        .From<InventurKampagneSitzung>()
                        .Where(x => x.FirmaId == firmaId)
                        .Filter(spalte, Operator.In, gruppe.Select(i => (object)i).ToList())
                        .Get();
                    liste.AddRange(response.Models);
                }
                // Sorted on the client by campaign, then stocktake, because the chunked results
                // arrive one after another.
                return liste.OrderBy(z => z.KampagneId).ThenBy(z => z.InventurId).ToList();
            });

        /// <inheritdoc />
        /// <remarks>
        /// Eine Inventur gehört höchstens einer Kampagne. Die Nachfrage fängt den Doppelstart
        /// vorher ab; ein gleichzeitiges Anlegen wird über den Eindeutigkeitsfehler erkannt.
        /// </remarks>
        public Task<(InventurKampagneSitzung? Neu, InventurKampagneSitzung? Bestehend)>
            InsertInventurKampagneSitzungExklusivAsync(InventurKampagneSitzung zuordnung) =>
            KampagnenTabellen<(InventurKampagneSitzung? Neu, InventurKampagneSitzung? Bestehend)>(async () =>
            {
                // Forces the active firm and fills ZugeordnetAm when unset, before the check for
                // an existing assignment.
                if (zuordnung == null) throw new ArgumentNullException(nameof(zuordnung));
                await databaseSupabase.EnsureSessionValidAsync();
                zuordnung.FirmaId = databaseSupabase.FirmenModel.Id;
                if (zuordnung.ZugeordnetAm == default) zuordnung.ZugeordnetAm = DateTime.UtcNow;

                // Only the stocktake id is checked, so an assignment to any campaign counts as
                // existing and is returned as the second tuple part.
                var vorhandene = await GetInventurKampagneSitzungenFuerInventurenAsync(new[] { zuordnung.InventurId });
                var bestehend = vorhandene.FirstOrDefault();
                if (bestehend != null)
                    return (null, bestehend);

                try
                {
                    var response = await databaseSupabase.Client
                        .From<InventurKampagneSitzung>()
                        .Insert(zuordnung);
                    // Copies only the server Id back onto the argument, which is then returned as
                    // the new assignment.
                    var eingefuegt = response.Models?.FirstOrDefault();
                    if (eingefuegt != null) zuordnung.Id = eingefuegt.Id;
                    return (zuordnung, null);
                }
                catch (Exception ex) when (ex.Message != null
                    && (ex.Message.IndexOf("ux_inventur_kampagne_sitzungen_inventur", StringComparison.OrdinalIgnoreCase) >= 0
                        || ex.Message.IndexOf("duplicate key", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // Gleichzeitig angelegt — die bestehende Zuordnung zurückgeben.
                    var nachher = await GetInventurKampagneSitzungenFuerInventurenAsync(new[] { zuordnung.InventurId });
                    // After a unique-key conflict the current assignment is read again. If none is
                    // found, both tuple parts are null.
                    return (null, nachher.FirstOrDefault());
                }
            });

        /// <inheritdoc />
        public async Task<List<LagerplatzInventur>> GetInventurenNachStichtagAsync(DateTime von, DateTime bisExklusiv)
        {
            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.FirmenModel.Id;
            // Only the date part is kept, so bounds fall at the start of day. Any hour on the von
            // day includes that whole day, and the bisExklusiv day is excluded.
            string vonText = von.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            string bisText = bisExklusiv.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            // Inventuren mit Stichtag werden nach diesem zugeordnet, Inventuren ohne
            // Stichtag nach ihrem Startdatum. Die beiden Abfragen sind getrennt, damit
            // ein gesetzter Stichtag immer Vorrang vor dem Startdatum hat.
            var mitStichtag = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("stichtag", Operator.GreaterThanOrEqual, vonText)
                .Filter("stichtag", Operator.LessThan, bisText)
                .Get();
            // Second query: stocktakes without a stichtag, placed by gestartet_am in the same
            // range.
            var altbestand = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Where(x => x.FirmaId == firmaId)
                .Filter("stichtag", Operator.Is, "null")
                .Filter("gestartet_am", Operator.GreaterThanOrEqual, vonText)
                .Filter("gestartet_am", Operator.LessThan, bisText)
                .Get();
            // The two lists are merged, de-duplicated by Id, then sorted by start time descending
            // with Id descending as the tie-breaker.
            return mitStichtag.Models.Concat(altbestand.Models)
                .GroupBy(s => s.Id).Select(g => g.First())
                .OrderByDescending(s => s.GestartetAm).ThenByDescending(s => s.Id).ToList();
        }

        /// <inheritdoc />
        public async Task<List<int>> GetInventurJahreAsync()
        {
            await databaseSupabase.EnsureSessionValidAsync();
            // Loads just three columns of every stocktake of the firm in one request.
            var response = await databaseSupabase.Client.From<LagerplatzInventur>()
                .Select("id,stichtag,gestartet_am")
                .Where(x => x.FirmaId == databaseSupabase.FirmenModel.Id)
                .Get();
            // The year comes from stichtag when set, otherwise from gestartet_am. Years are
            // distinct and sorted newest first.
            return response.Models
                .Select(s => (s.Stichtag ?? s.GestartetAm).Year)
                .Distinct().OrderByDescending(j => j).ToList();
        }

        /// <inheritdoc />
        public async Task<List<InventurPosition>> GetInventurPositionenFuerInventurenAsync(
            IEnumerable<int> inventurIds)
        {
            // Duplicate stocktake ids are removed. An empty list returns before any session call.
            var ids = inventurIds?.Distinct().ToList() ?? new List<int>();
            var liste = new List<InventurPosition>();
            if (ids.Count == 0) return liste;

            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.FirmenModel.Id;

            // In Häppchen laden: ein Filter mit sehr vielen Ids
            // in einer Anfrage würde an PostgREST scheitern.
            foreach (int[] gruppe in ids.Chunk(100))
            {
                var response = await databaseSupabase.Client
                    .From<InventurPosition>()
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("inventur_id", Operator.In, gruppe.Select(i => (object)i).ToList())
                    .Get();
                liste.AddRange(response.Models);
            }
            // Sorted on the client by stocktake, then product, across all chunks.
            return liste.OrderBy(p => p.InventurId).ThenBy(p => p.ProduktId).ToList();
        }

        // ==================== ZUSTAENDIGKEITEN ====================

        /// <summary>
        /// Übersetzt einen Ausfall der Zuständigkeits-Tabellen in eine eigene Ausnahme;
        /// fehlen die Kampagnen-Tabellen insgesamt, wird das als Kampagnen-Ausfall gemeldet.
        /// </summary>
        private static async Task<T> ZustaendigkeitsTabellen<T>(Func<Task<T>> aufruf)
        {
            try
            {
                return await aufruf();
            }
            catch (Exception ex) when (ex is not InventurZustaendigkeitenNichtVerfuegbarException
                && ex is not InventurKampagnenNichtVerfuegbarException
                && InventurZustaendigkeitenNichtVerfuegbarException.IstFehlend(
                    InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                throw new InventurZustaendigkeitenNichtVerfuegbarException(ex);
            }
            catch (Exception ex) when (ex is not InventurZustaendigkeitenNichtVerfuegbarException
                && ex is not InventurKampagnenNichtVerfuegbarException
                && InventurKampagnenNichtVerfuegbarException.IstFehlendeTabelle(
                    InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                throw new InventurKampagnenNichtVerfuegbarException(ex);
            }
        }

        /// <inheritdoc />
        public Task<List<InventurKampagnePerson>> GetInventurKampagnePersonenAsync(int kampagneId) =>
            ZustaendigkeitsTabellen(async () =>
            {
                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;

                // The explicit column list limits the transfer to these six fields.
                var response = await databaseSupabase.Client
                    .From<InventurKampagnePerson>()
                    .Select("id,firma_id,kampagne_id,name,benutzer_id,angelegt_am")
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.KampagneId == kampagneId)
                    .Order("id", Ordering.Ascending)
                    .Get();
                return response.Models;
            });

        /// <inheritdoc />
        public Task<InventurKampagnePerson?> InsertInventurKampagnePersonAsync(InventurKampagnePerson person) =>
            ZustaendigkeitsTabellen(async () =>
            {
                // Forces the active firm, fills AngelegtAm when unset, and copies only the server
                // Id back onto the returned argument.
                if (person == null) throw new ArgumentNullException(nameof(person));
                await databaseSupabase.EnsureSessionValidAsync();

                person.FirmaId = databaseSupabase.FirmenModel.Id;
                if (person.AngelegtAm == default) person.AngelegtAm = DateTime.UtcNow;

                var response = await databaseSupabase.Client
                    .From<InventurKampagnePerson>()
                    .Insert(person);
                var eingefuegt = response.Models?.FirstOrDefault();
                if (eingefuegt != null) person.Id = eingefuegt.Id;
                return person;
            });

        /// <inheritdoc />
        public Task<bool> UpdateInventurKampagnePersonNameAsync(int kampagneId, int personId, string name) =>
            ZustaendigkeitsTabellen(async () =>
            {
                // A null name is written as an empty string. True when the update response lists a
                // row matching person, firm and campaign.
                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;

                var response = await databaseSupabase.Client
                    .From<InventurKampagnePerson>()
                    .Where(x => x.Id == personId)
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.KampagneId == kampagneId)
                    .Set(x => x.Name, name ?? "")
                    .Update();
                return response.Models.Count > 0;
            });

        /// <inheritdoc />
        public Task<bool> DeleteInventurKampagnePersonAsync(int kampagneId, int personId) =>
            ZustaendigkeitsTabellen(async () =>
            {
                // Checks run in order: any place assignment of the person (filtered by firm and
                // person only), then membership in this campaign, then the delete. Each failed
                // check returns false without deleting.
                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;

                // Ist der Person noch ein Platz zugewiesen, wird nicht gelöscht.
                var zuweisungen = await databaseSupabase.Client
                    .From<InventurKampagnePlatzZuweisung>()
                    .Select("id,firma_id,kampagne_id,lagerort_id,person_id")
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("person_id", Operator.Equals, personId)
                    .Get();
                if (zuweisungen.Models.Count > 0)
                    return false;

                // Nur Personen der eigenen Kampagne.
                if (!(await GetInventurKampagnePersonenAsync(kampagneId)).Any(p => p.Id == personId))
                    return false;

                // Ein Fremdschlüsselfehler (23503) wird als Absage gemeldet, nicht als Fehler.
                try
                {
                    await databaseSupabase.Client
                        .From<InventurKampagnePerson>()
                        .Where(x => x.Id == personId)
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.KampagneId == kampagneId)
                        .Delete();
                    // True once the delete request completes, without checking how many rows it
                    // hit.
                    return true;
                }
                catch (Exception ex) when (InventurKampagnenNichtVerfuegbarException
                    .Fehlertext(ex).Contains("23503", StringComparison.Ordinal))
                {
                    return false;
                }
            });

        /// <inheritdoc />
        public Task<List<InventurKampagnePlatzZuweisung>> GetInventurKampagneZuweisungenAsync(int kampagneId) =>
            ZustaendigkeitsTabellen(async () =>
            {
                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;

                // Same five-column projection as the assignment check in
                // DeleteInventurKampagnePersonAsync; the result is sorted by location on the
                // client.
                var response = await databaseSupabase.Client
                    .From<InventurKampagnePlatzZuweisung>()
                    .Select("id,firma_id,kampagne_id,lagerort_id,person_id")
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.KampagneId == kampagneId)
                    .Get();
                return response.Models.OrderBy(z => z.LagerortId).ToList();
            });

        /// <inheritdoc />
        public Task<int> UpdateInventurKampagneZuweisungAsync(
            int kampagneId, IEnumerable<int> lagerortIds, int? personId) =>
            ZustaendigkeitsTabellen(async () =>
            {
                // Duplicate location ids are removed. An empty list returns 0 before any request.
                var ids = lagerortIds?.Distinct().ToList() ?? new List<int>();
                if (ids.Count == 0) return 0;

                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;

                // Die Person muss zur Kampagne gehören.
                if (personId is { } pid && !(await GetInventurKampagnePersonenAsync(kampagneId))
                    .Any(p => p.Id == pid))
                    return 0;

                // Gezählt werden nur die tatsächlich getroffenen Zeilen.
                int geschrieben = 0;
                // Example: 450 ids run as 200, 200 and 50. If the second chunk hits 23503, the
                // rows written by the first chunk are returned.
                foreach (int[] gruppe in ids.Chunk(200))
                {
                    try
                    {
                        var response = await databaseSupabase.Client
                            .From<InventurKampagnePlatzZuweisung>()
                            .Where(x => x.FirmaId == firmaId)
                            .Where(x => x.KampagneId == kampagneId)
                            .Filter("lagerort_id", Supabase.Postgrest.Constants.Operator.In,
                                gruppe.Select(i => (object)i).ToList())
                            // personId==null streicht die Zuordnung wieder (DB NULL).
                            .Set(x => x.PersonId, personId)
                            .Update();
                        // Adds the number of rows the response lists, so locations without an
                        // assignment row in this campaign do not count.
                        geschrieben += response.Models.Count;
                    }
                    catch (Exception ex) when (personId != null
                        && InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)
                            .Contains("23503", StringComparison.Ordinal))
                    {
                        // Verschwindet die Person zwischen Prüfung und Schreiben: Absage statt Fehler.
                        return geschrieben;
                    }
                }
                return geschrieben;
            });

        /// <inheritdoc />
        public Task<bool> UpdateInventurKampagneVerantwortlichAsync(
            int kampagneId, Guid verantwortlichVon, string verantwortlichVonName) =>
            KampagnenTabellen(async () =>
            {
                // Uses KampagnenTabellen, not ZustaendigkeitsTabellen, because it writes only the
                // campaign table. A null name is stored as an empty string.
                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;

                // Nur an noch nicht abgeschlossenen Kampagnen: eine abgeschlossene Kampagne
                // behält ihren Verantwortlichen als Beleg.
                var response = await databaseSupabase.Client
                    .From<InventurKampagne>()
                    .Where(x => x.Id == kampagneId)
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("status", Operator.In,
                        new List<object> { (int)InventurKampagneStatus.Entwurf, (int)InventurKampagneStatus.Offen })
                    .Set(x => x.VerantwortlichVon, verantwortlichVon)
                    .Set(x => x.VerantwortlichVonName, verantwortlichVonName ?? "")
                    .Update();
                return response.Models.Count > 0;
            });

        /// <inheritdoc />
        public async Task<Dictionary<int, DateTime>> GetLetzteZaehlungJeInventurAsync(IEnumerable<int> inventurIds)
        {
            // Duplicate ids are removed. An empty list returns an empty dictionary before any
            // request.
            var ids = inventurIds?.Distinct().ToList() ?? new List<int>();
            var ergebnis = new Dictionary<int, DateTime>();
            if (ids.Count == 0) return ergebnis;

            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.FirmenModel.Id;

            // Pro Inventur genügt der späteste Zeitpunkt — übertragen werden nur zwei Spalten.
            foreach (int[] gruppe in ids.Chunk(100))
            {
                var response = await databaseSupabase.Client
                    .From<InventurPosition>()
                    .Select("inventur_id,gezaehlt_am")
                    .Where(x => x.FirmaId == firmaId)
                    .Filter("inventur_id", Operator.In, gruppe.Select(i => (object)i).ToList())
                    .Not<string>("gezaehlt_am", Operator.Is, "null")
                    .Get();

                // Keeps the latest count per stocktake. Example: times t1 < t2 for stocktake 7
                // leave t2. Stocktakes without a counted position are missing from the dictionary.
                foreach (var position in response.Models)
                {
                    // Skips a row whose GezaehltAm is still null, although the server filter
                    // already excludes such rows.
                    if (position.GezaehltAm is not { } zeitpunkt) continue;
                    if (!ergebnis.TryGetValue(position.InventurId, out var bisher) || zeitpunkt > bisher)
                        ergebnis[position.InventurId] = zeitpunkt;
                }
            }
            return ergebnis;
        }

        // ==================== INVENTUR-WERT-AUSWERTUNG ====================

        /// <summary>
        /// Gleiches Kriterium wie <see cref="KampagnenTabellen{T}"/> — ohne Bewertungsspalte ist
        /// nur diese Auswertung nicht verfügbar.
        /// </summary>
        private static async Task<T> BewertungsSpalten<T>(Func<Task<T>> aufruf)
        {
            // Has only one catch clause: there is no fallback to the campaign exception, unlike
            // ZustaendigkeitsTabellen and ProtokollTabellen.
            try
            {
                return await aufruf();
            }
            catch (Exception ex) when (ex is not InventurBewertungNichtVerfuegbarException
                && InventurBewertungNichtVerfuegbarException.IstFehlend(
                    InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                throw new InventurBewertungNichtVerfuegbarException(ex);
            }
        }

        /// <inheritdoc />
        /// <remarks>
        /// Geliefert werden nur Positionen mit gebuchtem Einkaufswert.
        /// </remarks>
        public Task<List<InventurPositionBewertung>> GetInventurPositionBewertungenAsync(
            IEnumerable<int> inventurIds) =>
            BewertungsSpalten(async () =>
            {
                // Duplicate ids are removed. An empty list returns before any request; chunks hold
                // 100 ids.
                var ids = inventurIds?.Distinct().ToList() ?? new List<int>();
                var liste = new List<InventurPositionBewertung>();
                if (ids.Count == 0) return liste;

                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;

                foreach (int[] gruppe in ids.Chunk(100))
                {
                    var response = await databaseSupabase.Client
                        .From<InventurPositionBewertung>()
                        .Select("id,firma_id,inventur_id,produkt_id,ek_netto_gebucht")
                        .Where(x => x.FirmaId == firmaId)
                        .Filter("inventur_id", Operator.In, gruppe.Select(i => (object)i).ToList())
                        .Not<string>("ek_netto_gebucht", Operator.Is, "null")
                        .Get();
                    liste.AddRange(response.Models);
                }
                // Sorted on the client by stocktake, then position id.
                return liste.OrderBy(b => b.InventurId).ThenBy(b => b.Id).ToList();
            });

        /// <inheritdoc />
        public Task<bool> UpdateInventurPositionBewertungAsync(int positionId, decimal? ekNetto) =>
            BewertungsSpalten(async () =>
            {
                // A null ekNetto writes NULL into ek_netto_gebucht. True when a row of the active
                // firm matched the Id.
                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;

                var response = await databaseSupabase.Client
                    .From<InventurPositionBewertung>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.Id == positionId)
                    .Set(x => x.EkNettoGebucht, ekNetto)
                    .Update();
                return response.Models.Count > 0;
            });

        // ==================== PRÜFUNGSPROTOKOLL ====================

        /// <summary>
        /// Übersetzt einen Ausfall der Protokoll-Tabelle in eine eigene Ausnahme;
        /// fehlen die Kampagnen-Tabellen insgesamt, wird das als Kampagnen-Ausfall gemeldet.
        /// </summary>
        private static async Task<T> ProtokollTabellen<T>(Func<Task<T>> aufruf)
        {
            try
            {
                return await aufruf();
            }
            catch (Exception ex) when (ex is not InventurProtokollNichtVerfuegbarException
                && ex is not InventurKampagnenNichtVerfuegbarException
                && InventurProtokollNichtVerfuegbarException.IstFehlend(
                    InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                throw new InventurProtokollNichtVerfuegbarException(ex);
            }
            catch (Exception ex) when (ex is not InventurProtokollNichtVerfuegbarException
                && ex is not InventurKampagnenNichtVerfuegbarException
                && InventurKampagnenNichtVerfuegbarException.IstFehlendeTabelle(
                    InventurKampagnenNichtVerfuegbarException.Fehlertext(ex)))
            {
                throw new InventurKampagnenNichtVerfuegbarException(ex);
            }
        }

        /// <inheritdoc />
        public Task<List<InventurKampagneProtokollEintrag>> GetInventurKampagneProtokollAsync(int kampagneId) =>
            ProtokollTabellen(async () =>
            {
                // Newest entries first, with Id descending for equal timestamps.
                await databaseSupabase.EnsureSessionValidAsync();
                int firmaId = databaseSupabase.FirmenModel.Id;

                var response = await databaseSupabase.Client
                    .From<InventurKampagneProtokollEintrag>()
                    .Where(x => x.FirmaId == firmaId)
                    .Where(x => x.KampagneId == kampagneId)
                    .Order("zeitpunkt", Ordering.Descending)
                    .Order("id", Ordering.Descending)
                    .Get();
                return response.Models;
            });

        /// <inheritdoc />
        public Task<InventurKampagneProtokollEintrag?> InsertInventurKampagneProtokollAsync(
            InventurKampagneProtokollEintrag eintrag) =>
            ProtokollTabellen(async () =>
            {
                // Forces the active firm and copies only the server Id back onto the returned
                // argument.
                if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));
                await databaseSupabase.EnsureSessionValidAsync();

                eintrag.FirmaId = databaseSupabase.FirmenModel.Id;

                var response = await databaseSupabase.Client
                    .From<InventurKampagneProtokollEintrag>()
                    .Insert(eintrag);
                var eingefuegt = response.Models?.FirstOrDefault();
                if (eingefuegt != null) eintrag.Id = eingefuegt.Id;
                return eintrag;
            });

        /// <inheritdoc />
        /// <remarks>
        /// Das Wiederöffnen samt Protokolleintrag läuft in einer Datenbankfunktion;
        /// sie meldet zurück, ob die Kampagne tatsächlich geöffnet wurde.
        /// </remarks>
        public Task<bool> UpdateInventurKampagneWiederOeffnenAsync(
            int kampagneId, InventurKampagneProtokollEintrag eintrag) =>
            ProtokollTabellen(async () =>
            {
                // The null check runs inside the wrapper, before the session call.
                if (eintrag == null) throw new ArgumentNullException(nameof(eintrag));
                await databaseSupabase.EnsureSessionValidAsync();

                // Weltzeit; ein Zeitpunkt ohne Zeitzonenangabe gilt bereits als UTC.
                var zeitpunkt = eintrag.Zeitpunkt.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(eintrag.Zeitpunkt, DateTimeKind.Utc)
                    : eintrag.Zeitpunkt.ToUniversalTime();

                // All values go to the database function in one call, so reopening and logging
                // happen on the server as one step.
                var antwort = await databaseSupabase.Client.Rpc(
                    "inventur_kampagne_wieder_oeffnen", new Dictionary<string, object?>
                    {
                        ["p_kampagne_id"] = kampagneId,
                        ["p_firma_id"] = databaseSupabase.FirmenModel.Id,
                        ["p_begruendung"] = eintrag.Begruendung ?? "",
                        ["p_benutzer_name"] = eintrag.BenutzerName ?? "",
                        // Der ISO-Offsetsuffix macht den Moment eindeutig, unabhängig vom
                        // Zeitzonenverhalten der Datenbank.
                        ["p_zeitpunkt"] = zeitpunkt.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                    });

                // Only a trimmed "true" or "false", in any case, parses. Example: "true\n" gives
                // true, while "null" or an empty body gives false.
                return bool.TryParse((antwort?.Content ?? "").Trim(), out var geoeffnet) && geoeffnet;
            });

        // ==================== INVENTUR BUCHEN ====================

        /// <inheritdoc />
        public async Task<InventurBuchungsErgebnis> BucheInventurdifferenzenAsync(
            InventurBuchungsAuftrag auftrag)
        {
            // A null order throws before the session call.
            if (auftrag == null) throw new ArgumentNullException(nameof(auftrag));

            await databaseSupabase.EnsureSessionValidAsync();
            int firmaId = databaseSupabase.FirmenModel.Id;

            // A FirmaId of zero or less skips the check; only a positive id for another firm is
            // refused.
            if (auftrag.FirmaId > 0 && auftrag.FirmaId != firmaId)
                return InventurBuchungsErgebnis.Fehlgeschlagen(
                    "Die Inventur gehoert zu einer anderen Firma.", null, true);

            // A default ZeitpunktUtc falls back to the current UTC time. All stock rows, movements
            // and positions in this run share that timestamp.
            DateTime now = auftrag.ZeitpunktUtc == default ? DateTime.UtcNow : auftrag.ZeitpunktUtc;
            var gebucht = new List<InventurGebuchteZeile>();

            // Wird gesetzt, wenn der Einkaufswert einer Position nicht festgeschrieben
            // werden konnte; die Bestandsbuchung bleibt davon unberuehrt.
            bool bewertungNichtGespeichert = false;

            // Fehlt die Bewertungsspalte, wird sie fuer die restlichen Positionen
            // nicht erneut angefragt.
            bool bewertungSpalteFehlt = false;

            // Corrections are booked one by one. The first failure returns at once with gebucht,
            // the rows already booked; those earlier corrections stay written.
            foreach (InventurKorrektur korrektur in auftrag.Korrekturen)
            {
                try
                {
                    // Frischer Stand der Position vor der Buchung.
                    InventurPosition? vorabPosition = await GetInventurPositionAsync(korrektur.PositionId);
                    // The position is read fresh, so an earlier booking or a recount made after
                    // the order was built is detected here.
                    if (vorabPosition == null)
                        return InventurBuchungsErgebnis.Fehlgeschlagen(
                            $"Inventurposition #{korrektur.PositionId} wurde nicht gefunden.", gebucht, false);

                    if (vorabPosition.BestandKorrigiert)
                        return InventurBuchungsErgebnis.Fehlgeschlagen(
                            $"Position #{korrektur.PositionId} ist bereits gebucht.", gebucht, false);
                    if (vorabPosition.IstMenge != korrektur.IstMenge)
                        return InventurBuchungsErgebnis.Fehlgeschlagen(
                            InventurBuchungsMeldungen.ZaehlungHatSichGeaendert(korrektur.PositionId, korrektur.IstMenge),
                            gebucht, false);

                    Lagerbestand? bestand = await TryGetLagerbestandAsync(
                        firmaId, korrektur.ProduktId, korrektur.LagerortId);
                    // A missing stock row counts as 0, so a correction with SollMenge 0 passes the
                    // next check and creates the row.
                    int vorher = bestand?.BestandMenge ?? 0;

                    // Hat sich der Bestand seit der Zaehlung veraendert, stimmt die erfasste
                    // Differenz nicht mehr: nicht stillschweigend buchen, sondern nachzaehlen.
                    if (vorher != korrektur.SollMenge)
                        return InventurBuchungsErgebnis.Fehlgeschlagen(
                            InventurBuchungsMeldungen.BestandHatSichGeaendert(korrektur.ProduktId,
                                korrektur.SollMenge, vorher),
                            gebucht, false);

                    // Example: SollMenge 10, stored 10 and Differenz -3 give nachher 7. A
                    // Differenz of -12 would give -2 and is refused before anything is written.
                    int nachher = vorher + korrektur.Differenz;
                    if (nachher < 0)
                        return InventurBuchungsErgebnis.Fehlgeschlagen(
                            $"Die Buchung von Produkt #{korrektur.ProduktId} wuerde den Bestand negativ machen.",
                            gebucht, false);

                    if (bestand == null)
                    {
                        // Only firm, product, location, quantity and timestamp are set; the other
                        // quantities keep their type defaults.
                        bestand = new Lagerbestand
                        {
                            FirmaId = firmaId,
                            ProduktId = korrektur.ProduktId,
                            LagerOrtId = korrektur.LagerortId,
                            BestandMenge = nachher,
                            Letztes_Update = now
                        };
                        await InsertLagerbestandAsync(bestand);
                    }
                    else
                    {
                        bestand.BestandMenge = nachher;
                        bestand.Letztes_Update = now;
                        await UpdateLagerbestandAsync(bestand);
                    }

                    // Example: Differenz -3 sets only LagerOrtVonId, +3 sets only LagerOrtNachId,
                    // and 0 leaves both null with MengeDelta 0.
                    var bewegung = await AddBewegungAsync(new Lagerbewegung
                    {
                        FirmaId = firmaId,
                        ProduktId = korrektur.ProduktId,
                        // Mehrmenge ist netto ein Zugang, Minderung ein Abgang — dieselbe
                        // Von/Nach-Semantik wie bei Ein- und Auslagerung.
                        LagerOrtVonId = korrektur.Differenz < 0 ? korrektur.LagerortId : null,
                        LagerOrtNachId = korrektur.Differenz > 0 ? korrektur.LagerortId : null,
                        MengeDelta = korrektur.Differenz,
                        BewegungTyp = (int)BewegungTyp.Inventur,
                        Datum = now,
                        Referenz = auftrag.InventurNummer,
                        Notiz = korrektur.BewegungsNotiz(auftrag.InventurNummer),
                        UserId = auftrag.BenutzerId,
                        BestandVorher = vorher,
                        BestandNachher = nachher,
                        InventurId = auftrag.InventurId,
                        InventurPositionId = korrektur.PositionId
                    });

                    // Position vor der Markierung erneut lesen, damit eine zwischenzeitliche
                    // Aenderung nicht ueberschrieben wird.
                    var position = await GetInventurPositionAsync(korrektur.PositionId) ?? vorabPosition;
                    // Runs after the stock row and the movement are written. A failure here
                    // returns gebucht without this correction.
                    if (position.BestandKorrigiert
                        || position.IstMenge != korrektur.IstMenge)
                        return InventurBuchungsErgebnis.Fehlgeschlagen(
                            InventurBuchungsMeldungen.ZaehlungHatSichGeaendert(korrektur.PositionId, korrektur.IstMenge),
                            gebucht, false);

                    // Marks the position booked with the same timestamp and the differential that
                    // was booked.
                    position.BestandKorrigiert = true;
                    position.KorrigiertAm = now;
                    position.GebuchteDifferenz = korrektur.Differenz;
                    // Goes through the serial-number compare; a concurrent serial change throws
                    // and lands in the catch below as a failed result.
                    await UpdateInventurPositionAsync(position);

                    // Den gebuchten Einkaufswert der Position festschreiben.
                    if (korrektur.EkNetto is { } ek && !bewertungSpalteFehlt)
                        try { await UpdateInventurPositionBewertungAsync(korrektur.PositionId, ek); }
                        catch (InventurBewertungNichtVerfuegbarException)
                        {
                            // Spalte fehlt: fuer die restlichen Positionen nicht erneut versuchen.
                            bewertungNichtGespeichert = true;
                            bewertungSpalteFehlt = true;
                        }
                        catch (Exception exE)
                        {
                            // Die Bewertung ist ein Bericht, die Bestandsbuchung nicht: ihr
                            // Fehlschlag wird nur protokolliert.
                            bewertungNichtGespeichert = true;
                            System.Diagnostics.Trace.WriteLine(
                                $"[Inventur] EK der Position {korrektur.PositionId} nicht festgeschrieben: {exE.Message}");
                        }

                    // A movement without a returned Id is reported with 0.
                    gebucht.Add(new InventurGebuchteZeile(
                        korrektur.PositionId, korrektur.ProduktId, korrektur.LagerortId,
                        vorher, nachher, korrektur.Differenz, bewegung?.Id ?? 0));
                }
                catch (Exception ex)
                {
                    // Any other exception for this correction becomes a failed result that names
                    // the position and product, together with the rows already booked.
                    return InventurBuchungsErgebnis.Fehlgeschlagen(
                        $"Position #{korrektur.PositionId} (Produkt #{korrektur.ProduktId}) konnte nicht gebucht werden: {ex.Message}",
                        gebucht, false);
                }
            }

            // Reached only when every correction was booked; it reports whether any valuation
            // could not be stored.
            return InventurBuchungsErgebnis.Ok(gebucht, false, bewertungNichtGespeichert);
        }

        // ==================== LAGERPLATZ BESTAND (TRACKING) ====================

        /// <summary>
        /// Holt alle Lagerbestände eines LagerOrts.
        /// Nur Artikel mit BestandMenge &gt; 0 einbeziehen.
        /// </summary>
        public async Task<List<Lagerbestand>> GetLagerbestaendeByLagerortAsync(int firmaId, int lagerortId)
        {
            // Only rows with quantity above 0, sorted by product, in one request without paging.
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<Lagerbestand>()
                .Where(x => x.FirmaId == firmaId)
                .Where(x => x.LagerOrtId == lagerortId)
                .Where(x => x.BestandMenge > 0)
                .Order("produkt_id", Ordering.Ascending)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Liefert ALLE Lagerbestaende eines LagerOrts, auch solche mit Bestand 0.
        /// KEIN BestandMenge&gt;0-Filter hier (bewusst anders als
        /// <see cref="GetLagerbestaendeByLagerortAsync"/>).
        /// </summary>
        public async Task<List<Lagerbestand>> GetAlleLagerbestaendeByLagerortAsync(int firmaId, int lagerortId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Pages by Id in blocks of 500, the same scheme as GetLagerbestandAsync(), filtered to
            // the firm and the location.
            return await ExportSeitenLader.LadeAlleAsync(
                async letzteId =>
                    (await databaseSupabase.Client
                        .From<Lagerbestand>()
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.LagerOrtId == lagerortId)
                        .Where(x => x.Id > letzteId)
                        .Order(x => x.Id, Ordering.Ascending)
                        .Range(0, 500 - 1)
                        .Get()).Models,
                b => b.Id);
        }

        /// <summary>
        /// Je Lagerort: wieviele verschiedene Produkte stehen dort (Bestand &gt; 0, ohne reine
        /// Vater-Artikel).
        /// </summary>
        public async Task<Dictionary<int, int>> GetInventurPositionenJeLagerortAsync(int firmaId)
        {
            await databaseSupabase.EnsureSessionValidAsync();

            // Loads four columns of stock rows above 0 that have a location, in Id-keyed pages of
            // 500.
            IReadOnlyList<Lagerbestand> bestand = await ExportSeitenLader.LadeAlleAsync(
                async letzteId =>
                    (await databaseSupabase.Client
                        .From<Lagerbestand>()
                        .Select("id,lagerort_id,produkt_id,bestand_menge")
                        .Where(x => x.FirmaId == firmaId)
                        .Where(x => x.BestandMenge > 0)
                        .Not<string>("lagerort_id", Supabase.Postgrest.Constants.Operator.Is, "null")
                        .Where(x => x.Id > letzteId)
                        .Order(x => x.Id, Ordering.Ascending)
                        .Range(0, 500 - 1)
                        .Get()).Models,
                b => b.Id);

            // Collects every non-null VaterProduktId. A product id listed here has at least one
            // child. Paged by product id, as several children share one parent id.
            IReadOnlyList<Produkt> kindProduktIds = await ExportSeitenLader.LadeAlleAsync(
                async letzteId =>
                    (await databaseSupabase.Client
                        .From<Produkt>()
                        .Select("id,VaterProduktId")
                        .Not<string>("VaterProduktId", Supabase.Postgrest.Constants.Operator.Is, "null")
                        .Filter("id", Operator.GreaterThan, letzteId)
                        .Order("id", Ordering.Ascending)
                        .Range(0, 500 - 1)
                        .Get()).Models,
                p => p.ProduktID ?? 0);

            // Null parent ids are dropped by OfType<int>. A parent with several children appears
            // several times in the sequence passed to InventurPositionsZaehlung.JeLagerort.
            return InventurPositionsZaehlung.JeLagerort(
                bestand.ToList(), kindProduktIds.Select(p => p.VaterProduktId).OfType<int>());
        }

        /// <summary>
        /// Alle nicht abgebrochenen Inventur-Koepfe einer Firma nebst Endmetriken.
        /// </summary>
        public async Task<List<LagerplatzInventur>> GetInventurKoepfeFuerStandAsync(int firmaId)
        {
            // Keeps every status except Abgebrochen, so finished stocktakes are included. One
            // request, no paging.
            await databaseSupabase.EnsureSessionValidAsync();

            var response = await databaseSupabase.Client
                .From<LagerplatzInventur>()
                // Nur die benoetigten Felder laden — das Select spart Netzwerk + JSON-Parse.
                .Select("id,firma_id,lagerort_id,status,inventur_nummer,gestartet_am,abgeschlossen_am,zur_pruefung_am,positionen_gesamt,positionen_gezaehlt,positionen_mit_abweichung,abschluss_fehler")
                .Where(x => x.FirmaId == firmaId)
                .Filter("status", Supabase.Postgrest.Constants.Operator.NotEqual,
                    (int)InventurStatus.Abgebrochen)
                .Get();
            return response.Models;
        }

        /// <summary>
        /// Artikel-Suche im Lagerort-Editor: liefert Lagerbestaende der Firma mit Bestand &gt; 0 zu
        /// Artikeln, deren Artikelnummer, Bezeichnung, Hersteller, Herstellernummer, EAN oder
        /// Barcode den Suchbegriff enthaelt.
        /// </summary>
        /// <param name="firmaId">Firma, in der gesucht wird.</param>
        /// <param name="suchbegriff">Suchbegriff; bei leerem Begriff wird nichts geliefert.</param>
        /// <param name="limit">Max. Treffer (Default 100).</param>
        public async Task<List<Lagerbestand>> SearchArtikelLagerorteAsync(
            int firmaId,
            string suchbegriff,
            int limit = 100)
        {
            // A blank term returns nothing. Otherwise the matching articles are looked up first,
            // so the limit applies to their stock rows with stock above 0 only.
            if (string.IsNullOrWhiteSpace(suchbegriff)) return new List<Lagerbestand>();
            // The session check runs only after the blank-term exit.
            await databaseSupabase.EnsureSessionValidAsync();

            // Example: " M8 " becomes "%M8%", matched case-insensitively in any of the six product
            // columns.
            var muster = "%" + suchbegriff.Trim() + "%";
            var produktIds = (await databaseSupabase.Client.From<Produkt>()
                .Select("id")
                .Where(x => x.FirmaID == firmaId)
                .Or(new List<IPostgrestQueryFilter>
                {
                    new Supabase.Postgrest.QueryFilter("ArtikelNr", Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("Bezeichnung", Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("Hersteller", Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("HerstellerNummer", Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("EAN", Operator.ILike, muster),
                    new Supabase.Postgrest.QueryFilter("Barcode", Operator.ILike, muster)
                })
                .Get()).Models.Select(p => (object)p.Id).ToList();

            // Stock rows with quantity above 0 of the matched products, capped at limit. There is
            // no ordering, so which rows fall under the cap is up to the server.
            var q = databaseSupabase.Client.From<Lagerbestand>()
                .Where(x => x.FirmaId == firmaId && x.BestandMenge > 0)
                .Filter("produkt_id", Operator.In, produktIds)
                .Limit(limit);

            var response = await q.Get();
            return response.Models;
        }

        /// <summary>
        /// Returns an already completed task with (0, 0) without touching the database; firmaId,
        /// the flag and the token are not read.
        /// </summary>
        public Task<(int vorherAnzahl, long verarbeiteteBestandszeilen)> CleanupJtlLagerDuplikateAsync(
            int firmaId, bool alleBestaendeWerdenNeuGeschrieben = false, System.Threading.CancellationToken ct = default)
            => Task.FromResult((0, 0L));

        /// <summary>
        /// Returns an already completed task with 0 without any request; the token is not read.
        /// </summary>
        public Task<long> DeduplicateLagerbestandAsync(int firmaId, System.Threading.CancellationToken ct = default)
            => Task.FromResult(0L);
    }
}
