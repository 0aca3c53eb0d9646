/*
 * Stores ratings: adds a web feedback entry, lists all ratings, and upserts a rating given as the
 * eBay service type FeedbackDetailType.
 */
using System.Collections.ObjectModel;
using BribeRio.SharedModels;
using eBaySvc;
using BribeRio.SharedModels.Web;

namespace BribeRio.Database;

/// <summary>
/// Bewertungen.
/// </summary>
public interface IBewertungenRepository
{
    Task<WebEbayFeedbackEntry> AddBewertungWebAsync(WebEbayFeedbackEntry webItem);
    Task<ObservableCollection<EbayFeedbackEntry>> GetBewertungenAsync();
    Task UpsertBewertungAsync(FeedbackDetailType feedback);
}
