/*
 * Declares the async contract for product data in two shapes: the full Produkt model, and the
 * ProduktWebsite model used by the web page methods. Reads cover full lists, lookups by id and by
 * article number, paging with an optional search string, price lookups for a batch of ids, and
 * per-column value lists. Writes range from single add, update and delete calls to bulk calls that
 * take a collection of ids and change one field on all of them. The duplicate cleanup call is
 * scoped to one firm and accepts a cancellation token. It returns a named tuple of counts, a
 * duration, and an optional export path and hint.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using BribeRio.SharedModels.Web;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BribeRio.Database
{
    public interface IProdukteRepository
    {
        Task<ObservableCollection<Produkt>> GetProdukteAsync();
        /// <summary>
        /// Vollständige Produkt-Daten für den Export.
        /// </summary>
        Task<List<Produkt>> GetProdukteFuerExportAsync();
        Task<Produkt> GetProduktByIdAsync(int id);
        /// <summary>
        /// Preisdaten pro angefragter Produkt-Id.
        /// </summary>
        Task<IReadOnlyDictionary<int, ProduktPreisNetto>> GetProduktPreiseByIdsAsync(
            IEnumerable<int> produktIds);
        Task<Produkt> AddProduktAsync(Produkt produkt);
        Task<bool> UpdateProduktAsync(Produkt produkt);
        Task<bool> DeleteProduktAsync(Produkt produkt);
        /// <summary>Bulk-Update des Website-Kennzeichens für die angegebenen Produkte.</summary>
        Task UpdateFuerWebsiteAsync(IReadOnlyCollection<int> produktIds, bool fuerWebsite);
        /// <summary>
        /// Setzt pro Produkt den gemessenen Web-Zustand (<c>websiteAktiv</c> + <c>gemessenAmUtc</c>).
        /// </summary>
        Task UpdateWebsiteStandAsync(IReadOnlyCollection<int> produktIds, bool? websiteAktiv, DateTime gemessenAmUtc);
        /// <summary>
        /// Unlike the other bulk updates, this one returns an int, and the nullable kategorieId
        /// allows null to be passed as the category.
        /// </summary>
        Task<int> UpdateKategorieAsync(IReadOnlyCollection<int> produktIds, int? kategorieId);
        /// <summary>Zuordnung eines Produkts zum Master-/Vater-Produkt setzen.</summary>
        Task<bool> UpdateVaterProduktAsync(int produktId, int? vaterProduktId);
        Task<int> GetProdukteCountAsync();
        /// <summary>
        /// search defaults to null, so callers can page without giving a search text.
        /// </summary>
        Task<List<Produkt>> GetPagedProdukteAsync(int page, int pageSize, string? search = null);
        Task<IEnumerable<Produkt>> GetProduktIDandAnderungsdatumAsync();
        Task InsertOrUpdateAsync(Produkt produkt);
        Task DeleteAsync(int produktId);
        /// <summary>
        /// The nullable return type marks a missing article number as a normal outcome, unlike
        /// GetProduktByArtikelNr, which is declared non-nullable.
        /// </summary>
        Task<Produkt?> GetByArtikelNrAsync(string artikelNr);
        Task<Produkt> AddOrUpdateAsync(Produkt produkt);
        Task<Produkt> GetLastEbayProduktByImportdatum();
        Task<Produkt> UpdateProduktBySpalteAsync(string newText, Produkt item);
        Task<ObservableCollection<ProduktWebsite>> GetProdukteWebAsync();
        Task<int> GetProdukteCountTotalWebPageAsync();
        /// <summary>Paginierte Produktliste mit optionaler Suche für die WebPage.</summary>
        Task<PagedResult<ProduktWebsite>> GetProdukteWebPageAsync(int page, int pageSize, string? search = null, bool hideSoldOut = false);
        Task<bool> DeleteProduktWebAsync(ProduktWebsite produkt);
        Task<ProduktWebsite> UpdateProduktWebAsync(ProduktWebsite produkt);
        Task<ProduktWebsite> AddProduktWebAsync(ProduktWebsite produkt);
        Task<ProduktWebsite> UpdateProduktWebOnlyHerstellerAsync(ProduktWebsite item);
        Task<ProduktWebsite> UpdateProduktWebOnlyHerstellerNummerAsync(ProduktWebsite item);
        Task<ProduktWebsite> UpdateProduktWebOnlyPreisMargeAsync(ProduktWebsite item);
        Task<ObservableCollection<WebEbayFeedbackEntry>> GetBewertungenWebAsync();
        /// <summary>
        /// Takes the column as a plain string name and returns an ObservableCollection of strings.
        /// </summary>
        Task<ObservableCollection<string>> GetProdukteByColumnAsync(string columnName);
        Task<Produkt> GetProduktByArtikelNr(string artikelNr);
        /// <summary>
        /// Entfernt doppelte Produkte je Artikelnummer für die angegebene Firma.
        /// </summary>
        Task<(int DuplikatGruppen, int ProdukteGeloescht, long DauerMs, int BilderUmgehaengt, int FeedbackUmgehaengt, int PlattformLinksUmgehaengt, string? ExportPfad, string? Hinweis)> RemoveDuplicateProdukteByArtikelNrAsync(int firmaId, CancellationToken ct = default);
    }
}
