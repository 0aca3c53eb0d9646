/*
 * Reads and writes consumption-material data (articles, stock levels, movements, categories, cost
 * centers and departments) through the Supabase Postgrest client held by a shared DatabaseSupabase
 * instance. Every method except AddOrUpdateBestandAsync first awaits EnsureSessionValidAsync and
 * then builds one query; AddOrUpdateBestandAsync gets that check through the methods it calls.
 * Reads filter on firma_id of the current company model, and inserts and updates stamp that
 * company id onto the passed object before sending it. AddOrUpdateBestandAsync combines
 * TryGetBestandAsync with either UpdateBestandAsync or InsertBestandAsync. FirmenModel on the
 * shared instance must be set before any data method is called.
 */
using Supabase.Postgrest;
using Supabase.Postgrest.Models;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace BribeRio.Database
{
    /// <summary>
    /// Supabase-Implementierung für Material / Verbrauch
    /// </summary>
    public class VerbrauchsRepositorySupabase : IVerbrauchsRepository, IAbteilungenRepository
    {
        /// <summary>
        /// Shared context supplying the Postgrest client, the session check and the current company
        /// model; the same instance serves both implemented interfaces.
        /// </summary>
        private readonly DatabaseSupabase _db;

        public VerbrauchsRepositorySupabase(DatabaseSupabase db)
        {
            // A null db is rejected here, so every later member can dereference _db without its
            // own check.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Evaluated anew on each access, so switching FirmenModel on the shared instance changes
        /// the company for later calls; a null model throws InvalidOperationException, which in
        /// most methods happens after the session check.
        /// </summary>
        private int FirmaId =>
            (_db.FirmenModel
             ?? throw new InvalidOperationException("FirmenModel nicht gesetzt."))
            .Id;

        // ========== Artikel ==========

        public async Task<ObservableCollection<VerbrauchsArtikel>> GetArtikelAsync()
        {
            await _db.EnsureSessionValidAsync();
            // Only rows of the current company, sorted by name ascending, then copied into an
            // ObservableCollection.
            var response = await _db.Client
                .From<VerbrauchsArtikel>()
                .Select("*")
                .Filter("firma_id", Constants.Operator.Equals, FirmaId)
                .Order("name", Constants.Ordering.Ascending)
                .Get();

            return new ObservableCollection<VerbrauchsArtikel>(
                response.Models);
        }

        public async Task<VerbrauchsArtikel> InsertArtikelAsync(VerbrauchsArtikel artikel)
        {
            if (artikel == null)
                throw new ArgumentNullException(nameof(artikel));

            await _db.EnsureSessionValidAsync();
            // Any company id the caller set is replaced with the current company's id.
            artikel.FirmaId = FirmaId;

            // default(DateTime) counts as unset, so a caller-supplied creation date is kept, while
            // the change date is refreshed on every insert.
            if (artikel.Erstelldatum == default)
                artikel.Erstelldatum = DateTime.UtcNow;
            artikel.Aenderungsdatum = DateTime.UtcNow;

            // Returns the model the client parsed from the insert response, which carries
            // server-assigned values such as the id.
            var response = await _db.Client
                .From<VerbrauchsArtikel>()
                .Insert(artikel);
            return response.Model!;
        }

        public async Task<VerbrauchsArtikel> UpdateArtikelAsync(VerbrauchsArtikel artikel)
        {
            if (artikel == null)
                throw new ArgumentNullException(nameof(artikel));

            await _db.EnsureSessionValidAsync();
            artikel.FirmaId = FirmaId;
            artikel.Aenderungsdatum = DateTime.UtcNow;

            // The extra firma_id filter limits the update to rows of the current company.
            var response = await _db.Client
                .From<VerbrauchsArtikel>()
                .Filter("firma_id", Constants.Operator.Equals, FirmaId)
                .Update(artikel);
            return response.Model!;
        }

        public async Task DeleteArtikelAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Removes only a row matching both the id and the current company; if none matches,
            // nothing is deleted and this code raises no error.
            await _db.Client
                .From<VerbrauchsArtikel>()
                .Where(x => x.Id == id)
                .Filter("firma_id", Constants.Operator.Equals, FirmaId)
                .Delete();
        }

        // ========== Bestände ==========

        public async Task<ObservableCollection<VerbrauchsBestand>> GetBestaendeAsync()
        {
            await _db.EnsureSessionValidAsync();
            // Returns all stock rows of the company ordered by article id, across all storage
            // locations.
            var response = await _db.Client
                .From<VerbrauchsBestand>()
                .Select("*")
                .Filter("firma_id", Constants.Operator.Equals, FirmaId)
                .Order("verbrauchsartikel_id", Constants.Ordering.Ascending)
                .Get();

            return new ObservableCollection<VerbrauchsBestand>(
                response.Models);
        }

        public async Task<VerbrauchsBestand?> TryGetBestandAsync(int artikelId, int lagerortId)
        {
            await _db.EnsureSessionValidAsync();
            // A stock row is identified by company, article and storage location together.
            var result = await _db.Client
                .From<VerbrauchsBestand>()
                .Select("*")
                .Filter("firma_id", Constants.Operator.Equals, FirmaId)
                .Filter("verbrauchsartikel_id", Constants.Operator.Equals, artikelId)
                .Filter("lagerort_id", Constants.Operator.Equals, lagerortId)
                .Get();

            // Yields null when no row matches; if several match, the first one returned is used,
            // since the query sets no order.
            return result.Models?.FirstOrDefault();
        }

        public async Task<VerbrauchsBestand> InsertBestandAsync(VerbrauchsBestand bestand)
        {
            if (bestand == null)
                throw new ArgumentNullException(nameof(bestand));

            await _db.EnsureSessionValidAsync();
            bestand.FirmaId = FirmaId;
            // LetztesUpdate is stamped on insert as well as on update, so it always reflects the
            // last write through this class.
            bestand.LetztesUpdate = DateTime.UtcNow;

            var response = await _db.Client
                .From<VerbrauchsBestand>()
                .Insert(bestand);
            return response.Model!;
        }

        public async Task<VerbrauchsBestand> UpdateBestandAsync(VerbrauchsBestand bestand)
        {
            if (bestand == null)
                throw new ArgumentNullException(nameof(bestand));

            await _db.EnsureSessionValidAsync();
            bestand.FirmaId = FirmaId;
            bestand.LetztesUpdate = DateTime.UtcNow;

            // This query adds no firma_id filter, so the target row is chosen from the model
            // alone; the company id is only written into the data.
            var response = await _db.Client
                .From<VerbrauchsBestand>()
                .Update(bestand);
            return response.Model!;
        }

        /// <summary>
        /// A null bestand throws NullReferenceException when its ids are read, before any query
        /// runs.
        /// </summary>
        public async Task<VerbrauchsBestand> AddOrUpdateBestandAsync(VerbrauchsBestand bestand)
        {
            // Versuchen, vorhandenen Bestand zu finden (Artikel + Lagerort)
            var existing = await TryGetBestandAsync(
                bestand.VerbrauchsArtikelId,
                bestand.LagerortId);

            // Falls vorhanden -> updaten
            if (existing != null)
            {
                // Only the three quantity fields are copied; the existing row keeps its own id and
                // other fields, and values are overwritten, not added: stored Bestand 5 with
                // passed 8 becomes 8.
                existing.Bestand = bestand.Bestand;
                existing.InVerwendung = bestand.InVerwendung;
                existing.OffenerWareneingang = bestand.OffenerWareneingang;
                return await UpdateBestandAsync(existing);
            }

            // Nicht vorhanden -> neuen Eintrag anlegen
            return await InsertBestandAsync(bestand);
        }

        // ========== Bewegungen ==========

        public async Task<VerbrauchsBewegung> AddBewegungAsync(VerbrauchsBewegung bewegung)
        {
            if (bewegung == null)
                throw new ArgumentNullException(nameof(bewegung));

            await _db.EnsureSessionValidAsync();
            bewegung.FirmaId = FirmaId;
            // A caller-set timestamp is kept, so movements can be recorded for an earlier time;
            // otherwise the current UTC time is used.
            if (bewegung.Zeitstempel == default)
                bewegung.Zeitstempel = DateTime.UtcNow;

            var response = await _db.Client
                .From<VerbrauchsBewegung>()
                .Insert(bewegung);
            return response.Model!;
        }

        public async Task<List<VerbrauchsBewegung>> GetBewegungenAsync(int limit)
        {
            await _db.EnsureSessionValidAsync();
            // Zero or negative limits fall back to 100, so GetBewegungenAsync(0) returns the 100
            // newest movements.
            if (limit <= 0) limit = 100;

            // Sorting by zeitstempel descending before the limit makes the result the most recent
            // movements, newest first.
            var response = await _db.Client
                .From<VerbrauchsBewegung>()
                .Select("*")
                .Filter("firma_id", Constants.Operator.Equals, FirmaId)
                .Order("zeitstempel", Constants.Ordering.Descending)
                .Limit(limit)
                .Get();

            return response.Models;
        }

        public async Task<List<VerbrauchsBewegung>> GetBewegungenAsync(DateTime von, DateTime bis)
        {
            await _db.EnsureSessionValidAsync();
            
            // Both bounds are inclusive and sent in round-trip "o" format, whose suffix depends on
            // DateTime.Kind: Z for UTC, an offset for Local, none for Unspecified.
            var response = await _db.Client
                .From<VerbrauchsBewegung>()
                .Select("*")
                .Filter("firma_id", Constants.Operator.Equals, FirmaId)
                .Filter("zeitstempel", Constants.Operator.GreaterThanOrEqual, von.ToString("o"))
                .Filter("zeitstempel", Constants.Operator.LessThanOrEqual, bis.ToString("o"))
                .Order("zeitstempel", Constants.Ordering.Descending)
                .Get();

            return response.Models;
        }

        // ========== Kategorien ==========

        public async Task<ObservableCollection<VerbrauchsKategorie>> GetKategorienAsync()
        {
            await _db.EnsureSessionValidAsync();
            // Categories are ordered by the sort_order column rather than by name.
            var response = await _db.Client
                .From<VerbrauchsKategorie>()
                .Select("*")
                .Filter("firma_id", Constants.Operator.Equals, FirmaId)
                .Order("sort_order", Constants.Ordering.Ascending)
                .Get();

            return new ObservableCollection<VerbrauchsKategorie>(
                response.Models);
        }

        public async Task<VerbrauchsKategorie> InsertKategorieAsync(VerbrauchsKategorie kategorie)
        {
            if (kategorie == null)
                throw new ArgumentNullException(nameof(kategorie));

            await _db.EnsureSessionValidAsync();
            // Unlike articles, categories get no creation or change timestamps here.
            kategorie.FirmaId = FirmaId;

            var response = await _db.Client
                .From<VerbrauchsKategorie>()
                .Insert(kategorie);
            return response.Model!;
        }

        public async Task<VerbrauchsKategorie> UpdateKategorieAsync(VerbrauchsKategorie kategorie)
        {
            if (kategorie == null)
                throw new ArgumentNullException(nameof(kategorie));

            await _db.EnsureSessionValidAsync();
            kategorie.FirmaId = FirmaId;

            // As with stock updates, no firma_id filter is applied to the query itself.
            var response = await _db.Client
                .From<VerbrauchsKategorie>()
                .Update(kategorie);
            return response.Model!;
        }

        public async Task DeleteKategorieAsync(int id)
        {
            await _db.EnsureSessionValidAsync();
            // Same company-scoped delete as for articles; a foreign or missing id removes nothing.
            await _db.Client
                .From<VerbrauchsKategorie>()
                .Where(x => x.Id == id)
                .Filter("firma_id", Constants.Operator.Equals, FirmaId)
                .Delete();
        }

        // ========== Kostenstellen ==========

        public async Task<ObservableCollection<Kostenstelle>> GetKostenstellenAsync()
        {
            await _db.EnsureSessionValidAsync();
            // Cost centers are ordered by their nummer column ascending.
            var response = await _db.Client
                .From<Kostenstelle>()
                .Select("*")
                .Filter("firma_id", Constants.Operator.Equals, FirmaId)
                .Order("nummer", Constants.Ordering.Ascending)
                .Get();

            return new ObservableCollection<Kostenstelle>(
                response.Models);
        }

        public async Task<Kostenstelle> InsertKostenstelleAsync(Kostenstelle ks)
        {
            if (ks == null)
                throw new ArgumentNullException(nameof(ks));

            await _db.EnsureSessionValidAsync();
            // Only the company id is stamped; cost centers carry no timestamps in this class.
            ks.FirmaId = FirmaId;

            var response = await _db.Client
                .From<Kostenstelle>()
                .Insert(ks);
            return response.Model!;
        }

        public async Task<Kostenstelle> UpdateKostenstelleAsync(Kostenstelle ks)
        {
            if (ks == null)
                throw new ArgumentNullException(nameof(ks));

            await _db.EnsureSessionValidAsync();
            // The update is sent without a firma_id filter on the query.
            ks.FirmaId = FirmaId;

            var response = await _db.Client
                .From<Kostenstelle>()
                .Update(ks);
            return response.Model!;
        }

        // ========== Abteilungen ==========

        public async Task<ObservableCollection<Abteilung>> GetAbteilungenAsync()
        {
            await _db.EnsureSessionValidAsync();
            // Departments of the current company sorted by name; these members serve
            // IAbteilungenRepository.
            var response = await _db.Client
                .From<Abteilung>()
                .Select("*")
                .Filter("firma_id", Constants.Operator.Equals, FirmaId)
                .Order("name", Constants.Ordering.Ascending)
                .Get();

            return new ObservableCollection<Abteilung>(
                response.Models);
        }

        public async Task<Abteilung> InsertAbteilungAsync(Abteilung abt)
        {
            if (abt == null)
                throw new ArgumentNullException(nameof(abt));

            await _db.EnsureSessionValidAsync();
            // The department is tied to the current company before insert, replacing any caller
            // value.
            abt.FirmaId = FirmaId;

            var response = await _db.Client
                .From<Abteilung>()
                .Insert(abt);
            return response.Model!;
        }

        public async Task<Abteilung> UpdateAbteilungAsync(Abteilung abt)
        {
            if (abt == null)
                throw new ArgumentNullException(nameof(abt));

            await _db.EnsureSessionValidAsync();
            // Company id is overwritten before the update, which has no firma_id filter of its
            // own.
            abt.FirmaId = FirmaId;

            var response = await _db.Client
                .From<Abteilung>()
                .Update(abt);
            return response.Model!;
        }
    }
}
