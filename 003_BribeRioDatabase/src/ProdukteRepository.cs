using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using BribeRio.SharedModels.Web;
using Supabase.Postgrest;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;
using QueryFilter = Supabase.Postgrest.QueryFilter;
using Client = Supabase.Postgrest.Client;

namespace BribeRio.Database
{
   /// <summary>
   /// Repository mit allen Datenbankoperationen für Produkte.
   /// </summary>
   public class ProdukteRepository : IProdukteRepository, IVersandProduktZugriff
   {
      #region Private Felder

      private readonly DatabaseSupabase databaseSupabase;

      /// <summary>
      /// Normalisiert die Artnr. auf getrimmten String und wirft eine klare InvalidOperationException bei leerer Artnr.
      /// Vermeidet Supabase-HTTP-400 durch PG23502 beim Insert mit NULL-ArtikelNr.
      /// </summary>
      private static void EnsureArtikelNr(Produkt produkt)
      {
         // The trimmed value is written back into the caller's object. Everything saved
         // afterwards, and the ArtikelNr lookup in AddOrUpdateAsync, uses " A1 " as "A1". A null
         // ArtikelNr becomes empty and then throws below.
         produkt.ArtikelNr = produkt.ArtikelNr?.Trim() ?? string.Empty;
         if (string.IsNullOrWhiteSpace(produkt.ArtikelNr))
            throw new InvalidOperationException("Produkt kann nicht ohne Artikelnr. gespeichert werden.");
      }

      #endregion Private Felder

      #region Konstruktoren

      /// <summary>
      /// Initialisiert eine neue Instanz des ProdukteRepository.
      /// </summary>
      public ProdukteRepository(DatabaseSupabase databaseSupabase)
      {
         this.databaseSupabase = databaseSupabase;
      }

      #endregion Konstruktoren

      #region Produkte

      /// <summary>
      /// Lädt alle Produkte der aktuellen Firma seitenweise für den Export.
      /// </summary>
      public Task<List<Produkt>> GetProdukteFuerExportAsync()
      {
         int firmaId = databaseSupabase.FirmenModel.Id;
         // firmaId is read once, so every page uses the same company even if FirmenModel changes
         // during the load. Each page holds at most 500 rows (Range 0..499) and starts after the
         // id the loader passes in. The whole paged load is the unit handed to WithAutoRetryAsync.
         return databaseSupabase.WithAutoRetryAsync(() =>
            ExportSeitenLader.LadeAlleAsync<Produkt>(
               async letzteId => (await databaseSupabase.Client.From<Produkt>()
                  .Where(p => p.FirmaID == firmaId)
                  .Filter("id", Operator.GreaterThan, letzteId)
                  .Order("id", Ordering.Ascending)
                  .Range(0, 499)
                  .Get()).Models,
               p => p.ProduktID ?? 0));
      }

      public async Task<ObservableCollection<Produkt>> GetProdukteAsync()
      {
         // Any failure, an invalid session included, yields an empty collection. An empty result
         // does not prove that the company has no products.
         try
         {
            // 1. Sicherstellen, dass die Verbindung steht und die Session gültig ist
            await databaseSupabase.EnsureSessionValidAsync();

            // Keyset paging: each page asks for ids greater than the last key returned by the key
            // selector. Rows inserted during the load do not shift later pages the way an offset
            // would. Each page holds at most 1000 rows.
            int firmaId = databaseSupabase.FirmenModel.Id;

            // Nur firmenspezifische Zeilen, alle Zeilen per Schlüsselset-Paging laden.
            return new ObservableCollection<Produkt>(
               await ExportSeitenLader.LadeAlleAsync(
                  async letzteId => (await databaseSupabase.Client.From<Produkt>()
                     .Filter("firma_id", Operator.Equals, firmaId)
                     .Filter("id", Operator.GreaterThan, letzteId)
                     .Order("id", Ordering.Ascending)
                     .Range(0, 999)
                     .Get()).Models,
                  p => p.ProduktID ?? 0));
         }
         catch (Exception)
         {
            // Bei Fehlern wird eine leere Liste zurückgegeben
            return new ObservableCollection<Produkt>();
         }
      }

      public async Task<ObservableCollection<ProduktWebsite>> GetProdukteWebAsync()
      {
         // Like GetProdukteAsync, an error yields an empty collection. No company filter is
         // applied here.
         try
         {
            // 1. Sicherstellen, dass die Verbindung steht (falls noch nicht erfolgt)
            await databaseSupabase.EnsureSessionValidAsync();

            // 2. Alle Website-Produkte abrufen
            var response = await databaseSupabase.Client.From<ProduktWebsite>()
            .Get();

            // 3. Erfolg
            return new ObservableCollection<ProduktWebsite>(response.Models);
         }
         catch (Exception)
         {
            return new ObservableCollection<ProduktWebsite>();
         }
      }

      public async Task<Produkt> AddOrUpdateAsync(Produkt produkt)
      {
         await databaseSupabase.EnsureSessionValidAsync();
         EnsureArtikelNr(produkt);

         // User_Id and FirmaID always come from the current session and company, and caller values
         // are overwritten. Guid.Parse throws if the session user id is not a GUID.
         produkt.User_Id = Guid.Parse(databaseSupabase.Session!.User!.Id);
         produkt.FirmaID = databaseSupabase.FirmenModel.Id;

         // The lookup runs after EnsureArtikelNr, so it matches on the trimmed number within the
         // current company only. The same number in another company counts as not found and leads
         // to an insert.
         var existingProduct = await databaseSupabase.Client
             .From<Produkt>()
             .Where(x => x.ArtikelNr == produkt.ArtikelNr && x.FirmaID == produkt.FirmaID)
             .Limit(1)
             .Single();

         if (existingProduct != null)
         {
            // Copying the existing id makes the Upsert below hit the row that already exists
            // instead of creating a second row with the same ArtikelNr.
            produkt.ProduktID = existingProduct.ProduktID;
            produkt.FirmaID = existingProduct.FirmaID;
            produkt.Aenderungsdatum = DateTime.Now;
            var update = await databaseSupabase.Client
                .From<Produkt>()
                .Upsert(produkt);

            return update.Model;
         }
         else
         {
            produkt.Erstelldatum = DateTime.Now;
            produkt.Aenderungsdatum = DateTime.Now;
            var insert = await databaseSupabase.Client
               .From<Produkt>()
               .Insert(produkt);

            return insert.Model;
         }
      }

      public async Task UpdateFuerWebsiteAsync(IReadOnlyCollection<int> produktIds, bool fuerWebsite)
      {
         // Null or empty input returns before the session check, so no request is made.
         if (produktIds == null || produktIds.Count == 0) return;
         await databaseSupabase.EnsureSessionValidAsync();
         // In Chunks ausführen, URL-Längenbegrenzung vorbeugen (id=in.(...))
         foreach (var chunk in produktIds.Chunk(200))
         {
            // Worked example: 450 ids give three requests of 200, 200 and 50. Each chunk is its
            // own UPDATE, so chunks already sent stay changed if a later one fails. The FirmaID
            // filter leaves ids of other companies untouched.
            await databaseSupabase.Client
               .From<Produkt>()
               .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
               .Filter("id", Operator.In, chunk.Cast<object>().ToList())
               .Set(x => x.FuerWebsite, fuerWebsite)
               .Update();
         }
      }

      public async Task UpdateWebsiteStandAsync(IReadOnlyCollection<int> produktIds, bool? websiteAktiv, DateTime gemessenAmUtc)
      {
         if (produktIds == null || produktIds.Count == 0) return;
         await databaseSupabase.EnsureSessionValidAsync();
         // In Chunks ausführen, URL-Längenbegrenzung vorbeugen (id=in.(...))
         foreach (var chunk in produktIds.Chunk(200))
         {
            await databaseSupabase.Client
               .From<Produkt>()
               .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
               .Filter("id", Operator.In, chunk.Cast<object>().ToList())
               .Set(x => x.WebsiteAktiv, websiteAktiv)
               .Set(x => x.WebsiteStandAm, gemessenAmUtc)
               .Update();
         }
      }

      /// <summary>
      /// Setzt die Kategorie für die angegebenen Produkte und gibt die Anzahl geänderter Produkte zurück.
      /// </summary>
      public async Task<int> UpdateKategorieAsync(IReadOnlyCollection<int> produktIds, int? kategorieId)
      {
         if (produktIds == null || produktIds.Count == 0) return 0;
         await databaseSupabase.EnsureSessionValidAsync();
         int geaendert = 0;
         // In Chunks ausführen, URL-Längenbegrenzung vorbeugen (id=in.(...))
         foreach (var chunk in produktIds.Chunk(200))
         {
            var chunkResponse = await databaseSupabase.Client.From<Produkt>()
                .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
                .Filter("id", Operator.In, chunk.Cast<object>().ToList())
                .Set(x => x.KategorieId, kategorieId)
                .Set(x => x.Aenderungsdatum, DateTime.Now)
                .Update();
            // The count is the rows the server returned as changed. Unknown ids and ids of other
            // companies do not count, so the result can be lower than produktIds.Count.
            geaendert += chunkResponse.Models.Count;
         }
         return geaendert;
      }

      /// <summary>
      /// Setzt das Vater-/Master-Produkt (Variantenhierarchie) für ein Produkt. null löst die Verknüpfung.
      /// Ein Kind kann nur einen Vater haben (1:n).
      /// </summary>
      public async Task<bool> UpdateVaterProduktAsync(int produktId, int? vaterProduktId)
      {
         // An id of 0 or less returns false without a request. A null vaterProduktId is written as
         // null and removes the link.
         if (produktId <= 0) return false;
         await databaseSupabase.EnsureSessionValidAsync();
         var response = await databaseSupabase.Client.From<Produkt>()
             .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
             .Filter("id", Operator.Equals, produktId)
             .Set(x => x.VaterProduktId, vaterProduktId)
             .Set(x => x.Aenderungsdatum, DateTime.Now)
             .Update();
         return response.Models.Count > 0;
      }

      /// <summary>
      /// Setzt die Stammdatenfelder eines Produkts. Es werden nur Felder per
      /// UPDATE übertragen, die ungleich null sind — alle anderen bleiben
      /// unverändert in der Datenbank. Gibt true zurück wenn eine Zeile
      /// aktualisiert wurde.
      ///
      /// Begründung: Wir vermeiden einen vollständigen Upsert-Rewrite des
      /// Produkts an der Stelle, weil dabei alle anderen Spalten mitgeschickt
      /// würden — das Gesamtobjekt im Client hat aber evtl. stale Werte für
      /// andere Felder und ein Voll-Write würde diese zurückkopieren.
      /// </summary>
      public async Task<bool> UpdateEbayStammdatenAsync(int produktId, ProduktEbayStammdaten werte)
      {
         // Returns false without a request when werte.Spalten() is empty.
         if (produktId <= 0 || werte == null || werte.Spalten().Count == 0) return false;

         await databaseSupabase.EnsureSessionValidAsync();

         var query = databaseSupabase.Client.From<Produkt>()
             .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
             .Filter("id", Operator.Equals, produktId);

         // A null field means "leave unchanged", so this method cannot reset a column to null. An
         // empty string is written as an empty string. Aenderungsdatum below is always set once at
         // least one field is sent.
         if (werte.CustomLabel != null) query = query.Set(x => x.CustomLabel, werte.CustomLabel);
         if (werte.Hersteller != null) query = query.Set(x => x.Hersteller, werte.Hersteller);
         if (werte.HerstellerNummer != null) query = query.Set(x => x.HerstellerNummer, werte.HerstellerNummer);
         if (werte.Ean != null) query = query.Set(x => x.EAN, werte.Ean);
         if (werte.Zustand != null) query = query.Set(x => x.Zustand, werte.Zustand);
         if (werte.Postalcode != null) query = query.Set(x => x.Postalcode, werte.Postalcode);
         if (werte.Location != null) query = query.Set(x => x.Location, werte.Location);
         if (werte.Country != null) query = query.Set(x => x.Country, werte.Country);
         if (werte.ViewItemUrl != null) query = query.Set(x => x.ViewItemUrl, werte.ViewItemUrl);
         if (werte.EbayProductid != null) query = query.Set(x => x.EbayProductid, werte.EbayProductid);

         query = query.Set(x => x.Aenderungsdatum, DateTime.Now);

         var response = await query.Update();
         return response.Models.Count > 0;
      }

      /// <summary>
      /// Setzt das Flag EbayVorlageExists für ein Produkt.
      /// </summary>
      public async Task<bool> UpdateEbayVorlageVorhandenAsync(int produktId, bool vorhanden)
      {
         if (produktId <= 0) return false;
         await databaseSupabase.EnsureSessionValidAsync();
         var response = await databaseSupabase.Client.From<Produkt>()
             .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
             .Filter("id", Operator.Equals, produktId)
             .Set(x => x.EbayVorlageExists, vorhanden)
             .Set(x => x.Aenderungsdatum, DateTime.Now)
             .Update();
         return response.Models.Count > 0;
      }

      /// <summary>
      /// Lädt ein Produkt der aktuellen Firma anhand der Artikelnummer.
      /// </summary>
      public async Task<Produkt?> GetByArtikelNrAsync(string artikelNr)
      {
         if (string.IsNullOrWhiteSpace(artikelNr)) return null;
         await databaseSupabase.EnsureSessionValidAsync();
         var response = await databaseSupabase.Client
             .From<Produkt>()
             .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
             .Filter(nameof(Produkt.ArtikelNr), Operator.Equals, artikelNr)
             .Limit(1)
             .Get();
         return response.Models.FirstOrDefault();
      }

      public async Task<Produkt?> GetLastEbayProduktByImportdatum()
      {
         await databaseSupabase.EnsureSessionValidAsync();
         var response = await databaseSupabase.Client.From<Produkt>()
           .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
           .Order("ImportDate", Ordering.Descending)
           .Limit(1)
           .Get();
         return response.Model;
      }

      public async Task<IEnumerable<Produkt>> GetProduktIDandAnderungsdatumAsync()
      {
         await databaseSupabase.EnsureSessionValidAsync();
         // Only id and Aenderungsdatum are selected. All other properties of the returned products
         // keep their default values.
         var response = await databaseSupabase.Client.From<Produkt>()
         .Select("id, Aenderungsdatum")
         .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
         .Get();
         return response.Models;
      }

      public async Task<bool> DeleteProduktAsync(Produkt produkt)
      {
         await databaseSupabase.EnsureSessionValidAsync();
         var existingProdukt = await databaseSupabase.Client
             .From<Produkt>()
             .Where(x => x.ProduktID == produkt.ProduktID)
             .Single();

         // The company check runs before the delete below, because the delete itself filters only
         // by ProduktID.
         if (existingProdukt == null || existingProdukt.FirmaID != databaseSupabase.FirmenModel.Id)
            return false;// Produkt nicht gefunden andere firma kann nicht löschen

         await databaseSupabase.Client
             .From<Produkt>()
             .Where(x => x.ProduktID == produkt.ProduktID)
             .Delete();
         return true;
      }

      /// <summary>
      /// Löscht ein Produkt samt seinen Bestandszeilen. Produkte mit Varianten werden nicht gelöscht.
      /// </summary>
      public async Task<ProduktLoeschErgebnis> DeleteProduktMitBestandAsync(Produkt produkt)
      {
         // A null product, a null id or an id of 0 or less all count as Fehlt, and no request is
         // made.
         if (produkt?.ProduktID is not int produktId || produktId <= 0)
            return ProduktLoeschErgebnis.Fehlt;
         await databaseSupabase.EnsureSessionValidAsync();
         // GetFirmaIdOrThrow throws when no company is set, so none of the queries below run
         // without a company filter value.
         int firmaId = databaseSupabase.GetFirmaIdOrThrow();

         // Produkt vorhanden und zur aktuellen Firma gehörend?
         var vorhanden = await databaseSupabase.Client.From<Produkt>()
            .Select("id")
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("id", Operator.Equals, produktId)
            .Get();
         if (vorhanden.Models.Count == 0) return ProduktLoeschErgebnis.Fehlt;

         // Geführte Varianten (1:n-Hierarchie) blockieren das Löschen des Mutterelements
         var kinder = await databaseSupabase.Client.From<Produkt>()
            .Select("id")
            .Filter("VaterProduktId", Operator.Equals, produktId)
            .Get();
         // The variant check runs before any stock row is deleted, so a product that still has
         // variants keeps its stock. The count returned is the number of rows whose VaterProduktId
         // points at this product.
         if (kinder.Models.Count > 0)
            return new ProduktLoeschErgebnis(ProduktLoeschStatus.HatVarianten, kinder.Models.Count);

         // Bestandszeilen löschen, dann das Produkt
         await databaseSupabase.Client.From<Lagerbestand>()
            .Filter("firma_id", Operator.Equals, firmaId)
            .Filter("produkt_id", Operator.Equals, produktId)
            .Delete();

         // Stock rows are deleted above before the product itself, so no Lagerbestand row is left
         // with this produkt_id once the product is gone. An exception from that stock delete is
         // not wrapped in ProduktLoeschFehler. Stock already deleted stays deleted if the product
         // delete below fails.
         try
         {
            await databaseSupabase.Client.From<Produkt>()
               .Filter("firma_id", Operator.Equals, firmaId)
               .Filter("id", Operator.Equals, produktId)
               .Delete();

            // Prüfen, ob der Artikel tatsächlich verschwunden ist
            var nachLoeschen = await databaseSupabase.Client.From<Produkt>()
               .Select("id")
               .Filter("firma_id", Operator.Equals, firmaId)
               .Filter("id", Operator.Equals, produktId)
               .Get();
            // Deleting through PostgREST raises no error when the filter matches no row, so the
            // product is queried again. If it still exists, this throw turns the silent no-op into
            // a failure, which the catch below wraps in ProduktLoeschFehler. Every failure inside
            // this try surfaces as ProduktLoeschFehler, never as the raw exception.
            if (nachLoeschen.Models.Count > 0)
               throw new InvalidOperationException("Der Artikel ist nach dem Löschen noch vorhanden.");
         }
         catch (Exception ex)
         {
            throw new ProduktLoeschFehler(true, ex);
         }

         return ProduktLoeschErgebnis.Erledigt;
      }

      public async Task<bool> DeleteProduktWebAsync(ProduktWebsite produkt)
      {
         // 1. Prüfen ob ein Produkt aowohl in Web als auch in Erp vorhanden ist
         await databaseSupabase.EnsureSessionValidAsync();
         // Step 2 deletes every website row with this ArtikelNr, not just one. The Produkt table
         // is not touched.
         var existingProdukt = await databaseSupabase.Client
             .From<ProduktWebsite>()
             .Where(x => x.ArtikelNr == produkt.ArtikelNr)
             .Limit(1)
             .Single();

         if (existingProdukt == null)
            return false; // Website-Produkt nicht gefunden

         // 2. Löschen des Website Produktes mit der Artikelnr, ERP Artkel müssen bleiben
         await databaseSupabase.Client.From<ProduktWebsite>()
                .Where(x => x.ArtikelNr == produkt.ArtikelNr)
                .Delete();
         return true;
      }

      /// <summary>
      /// OR-Suchfilter über produktrelevante Felder.
      /// </summary>
      private static List<IPostgrestQueryFilter> ProduktSuchfilter(string search)
      {
         const string pattern = "%";
         // Each field gets its own case-insensitive ILIKE with the trimmed, bracket- and
         // comma-free text between % signs. A row matches if any one of the six fields contains
         // the text. "abc" becomes "%abc%".
         return new[] { "Bezeichnung", "ArtikelNr", "Hersteller", "HerstellerNummer", "EAN", "Barcode" }
             .Select(feld => (IPostgrestQueryFilter)new QueryFilter(feld, Operator.ILike, pattern + EscapeForOr(search.Trim()) + pattern))
             .ToList();
      }

      /// <summary>
      /// Anzahl aller Produkte der aktuellen Firma.
      /// </summary>
      public Task<int> GetProdukteCountAsync() => GetProdukteCountAsync(null);

      /// <summary>
      /// Anzahl der Produkte der aktuellen Firma, optional gefiltert nach Suchtext.
      /// Filter wird wie in GetPagedProdukteAsync gebildet.
      /// </summary>
      public async Task<int> GetProdukteCountAsync(string? search)
      {
         int firmaId = databaseSupabase.GetFirmaIdOrThrow();
         await databaseSupabase.EnsureSessionValidAsync();

         IPostgrestTable<Produkt> query = databaseSupabase.Client.From<Produkt>()
            .Select("id")
            .Where(x => x.FirmaID == firmaId);

         if (!string.IsNullOrWhiteSpace(search))
         {
            // The same ProduktSuchfilter feeds GetPagedProdukteAsync, so this count matches the
            // number of rows that paging can return for the same search.
            query = query.Or(ProduktSuchfilter(search));
         }

         // CountType.Exact asks the server for an exact count instead of an estimate.
         return await query.Count(CountType.Exact);
      }

      public async Task<ProduktWebsite?> UpdateProduktWebAsync(ProduktWebsite produkt)
      {
         produkt.Aenderungsdatum = DateTime.Now;
         var response = await databaseSupabase.Client
                .From<ProduktWebsite>()
                .Where(x => x.id == produkt.id)
                .Update(produkt);

         return response.Model;
      }

      public async Task<ProduktWebsite> AddProduktWebAsync(ProduktWebsite produkt)
      {
         produkt.Erstelldatum = DateTime.Now;
         produkt.Aenderungsdatum = DateTime.Now;
         var insert = await databaseSupabase.Client
            .From<ProduktWebsite>()
            .Insert(produkt);

         return insert.Model;
      }

      /// <summary>
      /// Gibt Anzahl zurück
      /// </summary>
      /// <returns></returns>
      public async Task<int> GetProdukteCountTotalWebPageAsync()
      {
         await databaseSupabase.EnsureSessionValidAsync();
         var res = await databaseSupabase.Client
             .From<Produkt>()
             .Select("id")                 // damit evtl. RLS-Regeln greifen
             .Count(CountType.Exact); // count=exact
         return res;
      }

      /// <summary>
      /// Lädt eine Seite Website-Produkte samt Gesamtanzahl.
      /// Zusätzlich kann für den VM noch die aktuelle Seite, die Seitengrösse,
      /// ein Suchtext sowie ein Filter für nicht verfügbare Artikel mitgegeben werden.
      /// </summary>
      /// <returns></returns>
      public async Task<PagedResult<ProduktWebsite>> GetProdukteWebPageAsync(int page, int pageSize, string? searchText, bool hideSoldOut)
      {
         await databaseSupabase.EnsureSessionValidAsync();

         // sanitize
         if (page < 1) page = 1;
         // Out-of-range input is corrected, not rejected. page 0 becomes 1, and pageSize 0 or less
         // becomes 12.
         if (pageSize < 1) pageSize = 12;

         List<IPostgrestQueryFilter>? orFilter = null;
         if (!string.IsNullOrWhiteSpace(searchText))
         {
            // Commas and brackets are turned into spaces first because they separate and close the
            // or=(...) list. "A(1),B" becomes "A 1  B".
            var term = EscapeForOr(searchText.Trim());
            orFilter = new List<IPostgrestQueryFilter>
            {
                CreateQueryFilter("Bezeichnung", Operator.ILike, "%" + term + "%"),
                CreateQueryFilter("ArtikelNr", Operator.ILike, "%" + term + "%")
            };
         }

         // ---------- TOTAL COUNT ----------
         IPostgrestTable<ProduktWebsite> countQuery = databaseSupabase.Client
             .From<ProduktWebsite>()
             .Select("id");

         if (hideSoldOut)
         {
            // Anzahl > 0 excludes zero and negative stock as well as rows where Anzahl is null.
            countQuery = countQuery.Filter("Anzahl", Operator.GreaterThan, 0);
         }

         if (orFilter != null)
         {
            countQuery = countQuery.Or(orFilter);
         }

         // The count uses a separate query with the same hideSoldOut and search filters as the
         // page query below. TotalCount then matches the filtered list, not the whole table.
         int totalCount = await countQuery.Count(CountType.Exact);

         // ---------- PAGE DATA ----------
         var query = databaseSupabase.Client
             .From<ProduktWebsite>()
             .Select("*");

         // Filter verfügbar
         if (hideSoldOut)
         {
            query = query.Filter("Anzahl", Operator.GreaterThan, 0);
         }

         if (orFilter != null)
         {
            query = query.Or(orFilter);
         }

         // Worked example: page 2 with pageSize 12 gives from = 12 and to = 23, the 13th to 24th
         // rows by descending id.
         int from = (page - 1) * pageSize;
         int to = from + pageSize - 1;

         var response = await query
             .Order("id", Ordering.Descending)
             .Range(from, to)     // statt .Limit(...)
             .Get();

         var items = response.Models?.ToList() ?? new List<ProduktWebsite>();

         return new PagedResult<ProduktWebsite>
         {
            TotalCount = totalCount,
            Items = items
         };
      }

      /// <summary>Erstellt einen Supabase-Postgrest-QueryFilter per Reflection, um strenge Typ-Überschreibungen zu umgehen.</summary>
      /// <param name="column">Betroffene Postgrest-Spalte.</param>
      /// <param name="op">Filter-Operator.</param>
      /// <param name="value">Filterwert.</param>
      private static IPostgrestQueryFilter CreateQueryFilter(string column, Operator op, object value)
      {
         // The filter type is looked up by full name in the assembly that defines Operator and
         // built via its (column, operator, value) constructor. If that type is not found, this
         // throws instead of returning a filter.
         var type = typeof(Operator).Assembly.GetTypes()
             .FirstOrDefault(x => x.FullName == "Supabase.Postgrest.QueryFilter");

         if (type == null)
            throw new InvalidOperationException("Supabase.Postgrest.QueryFilter Typ nicht gefunden.");

         return (IPostgrestQueryFilter)Activator.CreateInstance(type, column, op, value)!;
      }

      // Versuche den "Prefer: count=exact" Header auf die Query zu setzen.
      // Die Methode probiert mehrere mögliche API-Wege ab, um die Library-Version abzudecken.

      /// <summary>Probiert unterschiedliche Supabase-APIs, um den Count-Prefer-Header am Query-Objekt zu setzen.</summary>
      /// <param name="query">Request-/Query-Objekt vom jeweiligen Client.</param>
      /// <param name="preferValue">Wert des Prefer-Headers.</param>
      private static void TryApplyPreferHeader(object query, string preferValue)
      {
         try
         {
            var t = query.GetType();

            // 1) WithHeader("Prefer", "count=exact")
            var withHeaderMethod = t.GetMethod("WithHeader", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (withHeaderMethod != null)
            {
               withHeaderMethod.Invoke(query, new object[] { "Prefer", preferValue });
               return;
            }

            // 2) WithHeaders(IDictionary<string,string>) oder WithHeaders(params KeyValuePair<...>[])
            var withHeadersMethod = t.GetMethod("WithHeaders", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (withHeadersMethod != null)
            {
               var dict = new System.Collections.Generic.Dictionary<string, string> { { "Prefer", preferValue } };
               withHeadersMethod.Invoke(query, new object[] { dict });
               return;
            }

            // 3) Headers property setzen (IDictionary)
            var headersProp = t.GetProperty("Headers", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (headersProp != null)
            {
               var headers = headersProp.GetValue(query) as System.Collections.Generic.IDictionary<string, string>;
               if (headers != null)
               {
                  headers["Prefer"] = preferValue;
                  return;
               }
            }
         }
         catch
         {
            // no-op: wenn die API nicht verfügbar ist, wird der Header nicht gesetzt
         }
      }

      /// <summary>Liest den Gesamtzähler (Content-Range) aus einer Supabase-Antwort.</summary>
      /// <param name="resp">Antwort-Objekt des Postgrest-Clients; gibt 0 zurück wenn nicht lesbar.</param>
      private static int TryReadTotalCount(object resp)
      {
         try
         {
            // resp may be ModeledResponse<T> or HttpResponseMessage etc.
            dynamic d = resp;

            // 1) preferred: resp.ContentRange
            try
            {
               string? contentRange = d.ContentRange;
               int total = ParseContentRangeTotal(contentRange);
               if (total >= 0) return total;
            }
            catch { /* ignore */ }

            // 2) try ResponseMessage headers
            try
            {
               System.Net.Http.HttpResponseMessage? rm = d.ResponseMessage;
               if (rm != null && rm.Headers.TryGetValues("Content-Range", out var values))
               {
                  var cr = values.FirstOrDefault();
                  int total = ParseContentRangeTotal(cr);
                  if (total >= 0) return total;
               }
            }
            catch { /* ignore */ }

            // 3) fallback: return 0
            return 0;
         }
         catch
         {
            return 0;
         }
      }

      /// <summary>Extrahiert den Gesamtzählerteil aus einem Content-Range-Header ("start-end/total") und gibt -1 zurück, wenn das nicht handhabbar ist.</summary>
      /// <param name="contentRange">Content-Range-Header-Wert.</param>
      private static int ParseContentRangeTotal(string? contentRange)
      {
         if (string.IsNullOrWhiteSpace(contentRange)) return -1;
         // e.g. "0-9/54099" or "0-0/0"
         int slash = contentRange.LastIndexOf('/');
         if (slash < 0) return -1;
         var after = contentRange.Substring(slash + 1).Trim();
         if (!int.TryParse(after, out int total)) return -1;
         return total;
      }

      /// <summary>Komma, Klammern für Postgrest-Or-Filter unkenntlich machen</summary>
      /// <param name="s"></param>
      /// <returns></returns>
      private static string EscapeForOr(string s) =>
          // Komma, Klammern für Postgrest-Or-Filter unkenntlich machen
          s.Replace(",", " ").Replace(")", " ").Replace("(", " ");

      /// <summary>Aktualisiert die Beschreibung eines Produkts, setzt das Aenderungsdatum neu und gibt den aktualisierten Datensatz zurück.</summary>
      /// <param name="newText">neuer Inhalt der Beschreibung.</param>
      /// <param name="item">zu aktualisierendes Produkt.</param>
      public async Task<Produkt> UpdateProduktBySpalteAsync(string newText, Produkt item)
      {
         await databaseSupabase.EnsureSessionValidAsync();
         // Only Beschreibung and Aenderungsdatum are written. If the id belongs to another
         // company, no row matches and nothing changes.
         var response = await databaseSupabase.Client
            .From<Produkt>()
            .Where(x => x.ProduktID == item.ProduktID && x.FirmaID == databaseSupabase.FirmenModel.Id)
            .Set(x => x.Beschreibung, newText)
            .Set(x => x.Aenderungsdatum, DateTime.Now)
            .Update();
         return response.Model;
      }

      /// <summary>
      /// ebay Bewertungen für die Website laden
      /// </summary>
      /// <returns></returns>
      public async Task<ObservableCollection<WebEbayFeedbackEntry>> GetBewertungenWebAsync()
      {
         await databaseSupabase.EnsureSessionValidAsync();
         var response = await databaseSupabase.Client.From<WebEbayFeedbackEntry>().Get();
         return new ObservableCollection<WebEbayFeedbackEntry>(response.Models);
      }

      /// <summary>
      /// Produkt anhand der ID laden
      /// </summary>
      /// <param name="id"></param>
      /// <returns></returns>
      public async Task<Produkt?> GetProduktByIdAsync(int id)
      {
         await databaseSupabase.EnsureSessionValidAsync();
         var response = await databaseSupabase.Client
             .From<Produkt>()
             .Filter("id", Operator.Equals, id)
             .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
             .Get();
         return response.Models.FirstOrDefault();
      }

      /// <inheritdoc />
      public async Task<IReadOnlyDictionary<int, ProduktPreisNetto>> GetProduktPreiseByIdsAsync(IEnumerable<int> produktIds)
      {
         // A null input is treated as empty. Duplicate ids are removed before chunking, so each id
         // is requested once and 450 distinct ids need three requests.
         var ids = produktIds?.Distinct().ToList() ?? new List<int>();
         var preise = new Dictionary<int, ProduktPreisNetto>();
         if (ids.Count == 0) return preise;

         await databaseSupabase.EnsureSessionValidAsync();
         int firmaId = databaseSupabase.FirmenModel.Id;

         foreach (var chunk in ids.Chunk(200))
         {
            var response = await databaseSupabase.Client
               .From<Produkt>()
               .Select("id,ArtikelNr,EinkaufspreisNetto,VerkaufspreisNetto")
               .Where(x => x.FirmaID == firmaId)
               .Filter("id", Operator.In, chunk.Cast<object>().ToList())
               .Get();

            foreach (var p in response.Models)
            {
               // Ids that are unknown or belong to another company are simply absent from the
               // dictionary. Callers must handle a missing key.
               if (p.ProduktID is int id)
                  preise[id] = new ProduktPreisNetto(p.EinkaufspreisNetto, p.VerkaufspreisNetto);
            }
         }

         return preise;
      }

      /// <inheritdoc />
      public async Task<HashSet<int>> GetDienstleistungsIdsAsync()
      {
         await databaseSupabase.EnsureSessionValidAsync();
         int firmaId = databaseSupabase.FirmenModel.Id;

         // The server-side neq narrows the load, and IstDienstleistungsTyp then decides per row.
         // In PostgreSQL, NULL <> 'Produkt' is not true, so rows with a null ArtikelTyp never
         // reach the client-side check.
         var alleProdukte = await ExportSeitenLader.LadeAlleAsync<Produkt>(
            async letzteId => (await databaseSupabase.Client
               .From<Produkt>()
               .Select("id,ArtikelTyp")
               .Filter("firma_id", Operator.Equals, firmaId)
               .Filter("ArtikelTyp", Operator.NotEqual, "Produkt")
               .Filter(
                  "id",
                  Operator.GreaterThan,
                  letzteId)
               .Order(
                  "id",
                  Ordering.Ascending)
               .Range(0, 999)
               .Get()).Models,
            p => p.ProduktID ?? 0);

         // Rows without a positive id are dropped before the null-forgiving Value. The result
         // therefore holds only ids > 0, and an empty set means no row passed both filters.
         return alleProdukte
            .Where(p => p.ProduktID is > 0 && Produkt.IstDienstleistungsTyp(p.ArtikelTypString))
            .Select(p => p.ProduktID!.Value)
            .ToHashSet();
      }

      /// <summary>
      /// Fügt ein neues Produkt hinzu.
      /// </summary>
      /// <param name="produkt"></param>
      /// <returns></returns>
      public async Task<Produkt> AddProduktAsync(Produkt produkt)
      {
         await databaseSupabase.EnsureSessionValidAsync();
         produkt.Erstelldatum = DateTime.Now;
         produkt.Aenderungsdatum = DateTime.Now;
         produkt.User_Id = Guid.Parse(databaseSupabase.Session!.User!.Id!);
         produkt.FirmaID = databaseSupabase.FirmenModel.Id;

         var response = await databaseSupabase.Client.From<Produkt>().Insert(produkt);
         return response.Model;
      }

      /// <summary>
      /// Aktualisiert ein bestehendes Produkt.
      /// </summary>
      /// <param name="produkt">Produkt, welches aktualisiert werden soll</param>
      /// <returns></returns>
      public async Task<bool> UpdateProduktAsync(Produkt produkt)
      {
         await databaseSupabase.EnsureSessionValidAsync();
         // The trimmed ArtikelNr is written back before Update, so the stored number never has
         // surrounding spaces and an empty one throws before any request.
         EnsureArtikelNr(produkt);
         produkt.Aenderungsdatum = DateTime.Now;

         var response = await databaseSupabase.Client.From<Produkt>()
             .Where(x => x.ProduktID == produkt.ProduktID && x.FirmaID == databaseSupabase.FirmenModel.Id)
             .Update(produkt);

         // The result reflects the HTTP status only. It says whether the request succeeded, not
         // how many rows changed.
         return response.ResponseMessage.StatusCode == HttpStatusCode.OK;
      }

      /// <summary>
      /// Lädt eine Seite Produkte einer Firma, optional gefiltert nach Suchtext.
      /// </summary>
      /// <param name="page">die Sete</param>
      /// <param name="pageSize">Anzahl Produkte pro Seite</param>
      /// <param name="search">Suchstring</param>
      /// <returns></returns>
      public async Task<List<Produkt>> GetPagedProdukteAsync(int page, int pageSize, string? search = null)
      {
         int firmaId = databaseSupabase.GetFirmaIdOrThrow();
         await databaseSupabase.EnsureSessionValidAsync();

         // sanitize
         if (page < 1) page = 1;
         if (pageSize <= 0) pageSize = 50;

         // Worked example: page 3 with pageSize 50 gives from = 100 and to = 149, which is rows
         // 101 to 150 of the sorted result.
         int from = (page - 1) * pageSize;
         // The Range end is inclusive. The query sorts by Erstelldatum and then by id, so rows
         // with the same creation time keep a fixed order and consecutive pages neither repeat nor
         // skip them.
         int to = from + pageSize - 1;

         // Basis-Query
         IPostgrestTable<Produkt> query = databaseSupabase.Client.From<Produkt>()
            .Select("*")
            .Where(x => x.FirmaID == firmaId)
            .Order("Erstelldatum", Ordering.Ascending)
            .Order(x => x.ProduktID, Ordering.Ascending);

         // optional: Suche anwenden via OR-Bedingung auf mehreren Feldern
         if (!string.IsNullOrWhiteSpace(search))
         {
            query = query.Or(ProduktSuchfilter(search));
         }

         var res = await query
             .Range(from, to)
             .Get();

         return res.Models ?? new List<Produkt>();
      }

      /// <summary>Fügt ein neues Produkt hinzu (ProduktID null/0) bzw. aktualisiert ein bestehendes per ID.</summary>
      /// <param name="produkt">einzufügendes bzw. aktualisierendes Produkt.</param>
      public async Task InsertOrUpdateAsync(Produkt produkt)
      {
         await databaseSupabase.EnsureSessionValidAsync();
         // A null or non-positive ProduktID means insert. Any positive id means update of that id
         // within the current company. Neither result is returned to the caller.
         if ((produkt.ProduktID == null) || (produkt.ProduktID <= 0))
         {
            // Insert
            await AddProduktAsync(produkt);
         }
         else
         {
            // Update
            await UpdateProduktAsync(produkt);
         }
      }

      /// <summary>Löscht ein Produkt der aktuellen Firma per ID aus der Datenbank.</summary>
      /// <param name="produktId">Referenz-Produkt-Id.</param>
      public async Task DeleteAsync(int produktId)
      {
         // An id of 0 or less returns without a request. The company filter means an id from
         // another company deletes nothing.
         if (produktId <= 0) return;
         await databaseSupabase.EnsureSessionValidAsync();
         await databaseSupabase.Client
             .From<Produkt>()
             .Where(x => x.ProduktID == produktId && x.FirmaID == databaseSupabase.FirmenModel.Id)
             .Delete();
      }

      /// <summary>
      /// Aktualisiert lediglich das Feld Hersteller
      /// Wird für Spezial-Lagerankauf Anpassung Hersteller benötigt
      /// </summary>
      /// <param name="item"></param>
      /// <returns></returns>
      public async Task<ProduktWebsite?> UpdateProduktWebOnlyHerstellerAsync(ProduktWebsite item)
      {
         await databaseSupabase.EnsureSessionValidAsync();

         // Only the Hersteller column is sent, so other website columns keep their stored values.
         // Every website row with this ArtikelNr is changed.
         var resp = await databaseSupabase.Client
            .From<ProduktWebsite>()
            .Where(x => x.ArtikelNr == item.ArtikelNr)
            .Set(x => x.Hersteller, item.Hersteller)
            .Update();

         return resp.Model; // null wenn PostgREST keine Darstellung zurückliefert
      }

      /// <summary>
      /// Aktualisiert Hersteller Artikelnummer
      /// </summary>
      /// <param name="item"></param>
      /// <returns></returns>
      public async Task<ProduktWebsite?> UpdateProduktWebOnlyHerstellerNummerAsync(ProduktWebsite item)
      {
         await databaseSupabase.EnsureSessionValidAsync();

         var resp = await databaseSupabase.Client
                .From<ProduktWebsite>()
                .Where(x => x.ArtikelNr == item.ArtikelNr)
                .Set(x => x.HerstellerNummer, item.HerstellerNummer)
                .Update();

         return resp.Model;
      }

      public async Task<ProduktWebsite?> UpdateProduktWebOnlyPreisMargeAsync(ProduktWebsite item)
      {
         await databaseSupabase.EnsureSessionValidAsync();

         // Only preis_mit_marge is sent. All website rows sharing the ArtikelNr get the same
         // value.
         var resp = await databaseSupabase.Client
                .From<ProduktWebsite>()
                .Where(x => x.ArtikelNr == item.ArtikelNr)
                .Set(x => x.preis_mit_marge, item.preis_mit_marge)
                .Update();

         return resp.Model;
      }

      /// <summary>
      /// Liefert alle unterschiedlichen Werte einer bestimmten Spalte (Bezeichnung, ArtikelNr, Kategorie, Unterkategorie, Hersteller, HerstellerNummer).
      /// </summary>
      /// <param name="columnName">Spaltenname der Produkttabelle (zugelässig).</param>
      public async Task<ObservableCollection<string>> GetProdukteByColumnAsync(string columnName)
      {
         if (string.IsNullOrWhiteSpace(columnName))
            return new ObservableCollection<string>();

         // Whitelist erlaubter Spalten zur Vermeidung beliebiger Spaltenzugriffe
         var erlaubteSpalten = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
         {
            "Bezeichnung", "ArtikelNr", "Kategorie", "Unterkategorie", "Hersteller", "HerstellerNummer"
         };
         // The column name goes straight into Select and into GetProperty, so only these six names
         // ever reach the query. Names are compared case-insensitively.
         if (!erlaubteSpalten.Contains(columnName))
            throw new InvalidOperationException($"Spalte '{columnName}' ist nicht erlaubt.");

         await databaseSupabase.EnsureSessionValidAsync();

         // nur die erforderliche Spalte abfragen (kein Platzhalter select ersparrt Netzwerkübertragung)
         var response = await databaseSupabase.Client
            .From<Produkt>()
            .Select(columnName)
            .Where(x => x.FirmaID == databaseSupabase.FirmenModel.Id)
            .Get();

         var names = new List<string>();
         foreach (var p in response.Models)
         {
            // Dynamisches Auslesen des Property-Wertes ueber Reflection
            string value = (typeof(Produkt).GetProperty(columnName)?.GetValue(p)?.ToString()) ?? "";
            // Null, empty and whitespace-only values are left out of the result.
            if (!string.IsNullOrWhiteSpace(value))
               names.Add(value);
         }

         // Unikat + Sortierung
         var distinctSorted = names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x);
         // Distinct ignores case, so "abc" and "ABC" yield one entry, the spelling seen first. The
         // remaining values are sorted with the default string comparer.
         return new ObservableCollection<string>(distinctSorted);
      }

      /// <summary>
      /// Liefert alle Artikelnummern (nur Spalte ArtikelNr) im Firmen-Scope.
      /// </summary>
      public async Task<List<string>> GetArtikelNummernAsync()
      {
         await databaseSupabase.EnsureSessionValidAsync();
         int firmaId = databaseSupabase.FirmenModel.Id;
         // "id" must be in the select list along with ArtikelNr. The key selector reads ProduktID
         // to continue paging, so without it every key would be 0.
         var artikel = await ExportSeitenLader.LadeAlleAsync<Produkt>(
            async letzteId => (await databaseSupabase.Client
               .From<Produkt>()
               .Select("id,ArtikelNr")
               .Filter("firma_id", Operator.Equals, firmaId)
               .Filter("id", Operator.GreaterThan, letzteId)
               .Order("id", Ordering.Ascending)
               .Range(0, 999)
               .Get()).Models,
            p => p.ProduktID ?? 0);

         return artikel
            .Select(p => p.ArtikelNr)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();
      }

      /// <summary>
      /// update Meta Title, Keywords, Descriptio nur für HomeseiteProdukte benötigt.
      /// </summary>
      /// <param name="produkt"></param>
      /// <returns></returns>
      public async Task UpdateProduktWebOnlyMetaTitleKeywordsDescriptionAsync(ProduktWebsite produkt)
      {
         await databaseSupabase.Client
            .From<ProduktWebsite>()
            .Where(x => x.id == produkt.id)
            .Set(x => x.seotitleDE, produkt.seotitleDE)
            .Set(x => x.seokeywordsDE, produkt.seokeywordsDE)
            .Set(x => x.seourlDE, produkt.seourlDE)
            .Set(x => x.seodescriptionDE, produkt.seodescriptionDE)
            .Update();
      }

      /// <summary>
      /// update seo für Artikelseite in English
      /// </summary>
      /// <param name="produkt"></param>
      /// <returns></returns>
      public async Task UpdateProduktWebSeoENAsync(ProduktWebsite produkt)
      {
         await databaseSupabase.EnsureSessionValidAsync();

         await databaseSupabase.Client
            .From<ProduktWebsite>()
            .Where(x => x.id == produkt.id)
            .Set(x => x.seotitleEN, produkt.seotitleEN)
            .Set(x => x.seokeywordsEN, produkt.seokeywordsEN)
            .Set(x => x.seourlEN, produkt.seourlEN)
            .Set(x => x.seodescriptionEN, produkt.seodescriptionEN)
            .Set(x => x.seoFullBeschreibungEN, produkt.seoFullBeschreibungEN)
            .Update();
      }

      /// <summary>
      /// update seo für Artikelseite in Polnisch
      /// </summary>
      /// <param name="produkt"></param>
      /// <returns></returns>
      public async Task UpdateProduktWebSeoPLAsync(ProduktWebsite produkt)
      {
         await databaseSupabase.EnsureSessionValidAsync();

         await databaseSupabase.Client
            .From<ProduktWebsite>()
            .Where(x => x.id == produkt.id)
            .Set(x => x.seotitlePL, produkt.seotitlePL)
            .Set(x => x.seokeywordsPL, produkt.seokeywordsPL)
            .Set(x => x.seourlPL, produkt.seourlPL)
            .Set(x => x.seodescriptionPL, produkt.seodescriptionPL)
            .Set(x => x.seoFullBeschreibungPL, produkt.seoFullBeschreibungPL)
            .Update();
      }

      #endregion Produkte

      public Task<Produkt> GetProduktByArtikelNr(string artikelNr) => GetByArtikelNrAsync(artikelNr)!;

      public Task<(int Quelltexte, int Gruppen, long Geloeschte, int Umgehaengt, int Behalten, int Unberuehrt, string Ende, string Protokoll)>
          RemoveDuplicateProdukteByArtikelNrAsync(int firmaId, CancellationToken ct = default)
      {
         // Liefert ein leeres Ergebnis
         return Task.FromResult<(int DeletedCount, int KeptProduktId, long FreedLagerbestand, int DependencyNames, int Skipped, int StillDuplicate, string StoppReason, string Top3)>(
             (0, 0, 0L, 0, 0, 0, string.Empty, string.Empty));
      }

      #region

      /// <summary>
      /// Lädt alle Datensätze abhängig vom gewünschten Model.
      /// </summary>
      /// <typeparam name="T">Das zu holende Model</typeparam>
      /// <returns></returns>
      public async Task<ObservableCollection<T>> GetWebProdukteAsync<T>() where T : BaseModel, new()
      {
         try
         {
            // 1. Sicherstellen, dass die Verbindung steht (falls noch nicht erfolgt)
            await databaseSupabase.EnsureSessionValidAsync();

            // 2. Alle Datensätze abrufen
            var response = await databaseSupabase.Client.From<T>()
            .Get();

            // 3. Erfolg
            return new ObservableCollection<T>(response.Models);
         }
         catch (Exception)
         {
            return new ObservableCollection<T>();
         }
      }

      /// <summary>
      /// Lädt eine gefilterte Seite eines Datensatzes.
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="page">eine Seite</param>
      /// <param name="pageSize">Anzahl Datensätzte pro Seite</param>
      /// <param name="searchText">Suchtext</param>
      /// <param name="hideSoldOut">und auch nicht verkaufte anhzeigen oder nicht</param>
      /// <returns></returns>
      public async Task<PagedResult<T>> GetWebProduktePageAsync<T>(int page, int pageSize, string? searchText, bool hideSoldOut)
          where T : BaseModel, new()
      {
         await databaseSupabase.EnsureSessionValidAsync();

         // sanitize
         if (page < 1) page = 1;
         if (pageSize < 1) pageSize = 12;

         List<IPostgrestQueryFilter>? orFilter = null;
         if (!string.IsNullOrWhiteSpace(searchText))
         {
            var term = EscapeForOr(searchText.Trim());
            orFilter = new List<IPostgrestQueryFilter>
            {
                CreateQueryFilter("Bezeichnung", Operator.ILike, "%" + term + "%"),
                CreateQueryFilter("ArtikelNr", Operator.ILike, "%" + term + "%")
            };
         }

         // T must have an "id" column. When a search text or hideSoldOut is given, it also needs
         // Bezeichnung, ArtikelNr and Anzahl, because these column names are used without checking
         // the model.
         IPostgrestTable<T> countQuery = databaseSupabase.Client
             .From<T>()
             .Select("id");

         if (hideSoldOut)
         {
            countQuery = countQuery.Filter("Anzahl", Operator.GreaterThan, 0);
         }

         if (orFilter != null)
         {
            countQuery = countQuery.Or(orFilter);
         }

         int totalCount = await countQuery.Count(CountType.Exact);

         // ---------- PAGE DATA ----------
         var query = databaseSupabase.Client
             .From<T>()
             .Select("*");

         if (hideSoldOut)
         {
            query = query.Filter("Anzahl", Operator.GreaterThan, 0);
         }

         if (orFilter != null)
         {
            query = query.Or(orFilter);
         }

         // Same paging as GetProdukteWebPageAsync: page 2 with pageSize 12 reads rows 12 to 23 by
         // descending id.
         int from = (page - 1) * pageSize;
         int to = from + pageSize - 1;

         var response = await query
             .Order("id", Ordering.Descending)
             .Range(from, to)     // statt .Limit(...)
             .Get();

         return new PagedResult<T>
         {
            TotalCount = totalCount,
            Items = response.Models?.ToList() ?? new List<T>()
         };
      }

      /// <summary>
      /// Fügt einen Datensatz abhängig vom Model ein.
      /// </summary>
      /// <typeparam name="T">Das zu verwendende Model</typeparam>
      /// <param name="produkt">der einzufügende Datensatz</param>
      /// <returns></returns>
      public async Task<T> InsertWebProduktAsync<T>(T produkt) where T : BaseModel, new()
      {
         await databaseSupabase.EnsureSessionValidAsync();

         var insert = await databaseSupabase.Client
               .From<T>()
               .Insert(produkt);

         return insert.Model;
      }

      /// <summary>
      /// Aktualisiert einen Datensatz unabhängig vom Model.
      /// </summary>
      /// <typeparam name="T">Das zu verwendende Model</typeparam>
      /// <param name="item">das anzupassende item</param>
      /// <returns></returns>
      public async Task<T> UpdateWebProduktAsync<T>(T item) where T : BaseModel, new()
      {
         await databaseSupabase.EnsureSessionValidAsync();

         // Upsert inserts the item when no row with its primary key exists, and overwrites the row
         // otherwise.
         var update = await databaseSupabase.Client
            .From<T>()
            .Upsert(item);

         return update.Model;
      }

      /// <summary>
      /// Löscht einen Datensatz unabhängig vom Model. Erwartet eine Ganzzahl als ID.
      /// </summary>
      /// <typeparam name="T">Das Model mit welchem gearbeitet wird</typeparam>
      /// <param name="id">id des Datensatzes</param>
      /// <returns></returns>
      public async Task DeleteWebProduktAsync<T>(long id) where T : BaseModel, new()
      {
         await databaseSupabase.EnsureSessionValidAsync();

         // The id is sent as its decimal text in the eq filter on "id".
         await databaseSupabase.Client
            .From<T>()
            .Filter("id", Operator.Equals, id.ToString())
            .Delete();
      }

      /// <summary>
      /// Gibt die Anzahl des übergebenen Modeles zurück
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <returns></returns>
      public async Task<int> GetWebProdukteCountAsync<T>() where T : BaseModel, new()
      {
         await databaseSupabase.EnsureSessionValidAsync();

         var res = await databaseSupabase.Client
            .From<T>()
            .Select("id")                 // damit evtl. RLS-Regeln greifen
            .Count(CountType.Exact); // count=exact

         return res;
      }

      #endregion

      #region KategorieWebsite Abos

      public async Task InsertWebKategorieAsync(KategorieWebsite webKat)
      {
         await databaseSupabase.EnsureSessionValidAsync();

         await databaseSupabase.Client
            .From<KategorieWebsite>()
            .Insert(webKat);

      }

      public async Task UpdateWebKategorieAsync(KategorieWebsite existing)
      {
         await databaseSupabase.EnsureSessionValidAsync();

         // Upsert creates the category when its primary key is not yet stored, and replaces all
         // its columns otherwise.
         await databaseSupabase.Client
            .From<KategorieWebsite>()
            .Upsert(existing);
      }

      #endregion
   }
}
