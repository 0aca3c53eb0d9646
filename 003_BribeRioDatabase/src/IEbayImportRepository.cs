/*
 * Stores imported eBay products and orders, returns the last inserted ones, looks up an existing
 * order by its order id string, and keeps import counts.
 */
using System.Collections.ObjectModel;
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// eBay-Import: Bestellungen, Produkte und Limits.
/// </summary>
public interface IEbayImportRepository
{
    Task<ObservableCollection<eBayProdukt>> GetEbayImportProdukteAsync();
    Task<eBayProdukt> AddEbayImportProduktAsync(eBayProdukt produkt);
    Task<eBayProdukt> GetLastEbayImportProduktAsync();
    Task<ObservableCollection<eBayOrder>> GetEbayImportOrdersAsync();
    Task<eBayOrder> AddEbayImportOrderAsync(eBayOrder order);
    Task<eBayOrder> UpdateEbayImportOrderAsync(eBayOrder existingModel);
    Task DeleteEbayImportOrderAsync(int id);
    Task<eBayOrder> GetLastInsertedEbayOrderAsync();
    Task<eBayOrder> CheckIfOrderExists(string orderId);
    /// <summary>
    /// Each Can method takes a daily maximum; IncreaseImportCountAsync raises the product and order
    /// counts together in one call.
    /// </summary>
    Task<bool> CanImportProdukteAsync(int maxPerDayProdukte);
    Task<bool> CanImportBestellungenAsync(int maxPerDayBestellungen);
    Task IncreaseImportCountAsync(int increaseProdukt, int increaseBestellung);
    Task<int> GetCountImportedBestellungen();
    Task<int> GetCountImportedProdukte();
}
