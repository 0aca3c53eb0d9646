/*
 * Contract for counting AI token usage per model and feature against monthly, weekly and session
 * limits.
 */
namespace BribeRio.SharedModels;

public interface IAiUsageService
{
    Task<long> TrackUsageAsync(string model, int inputTokens, int outputTokens, string feature);
    /// <summary>
    /// Unlike TrackUsageAsync, this is synchronous and returns nothing; it is for usage the server
    /// has already counted.
    /// </summary>
    void MeldeServerseitigGezaehlt(string model, int inputTokens, int outputTokens, string feature);
    Task<long> GetCurrentMonthTokensAsync();
    bool IsCurrentMonthLoaded { get; }
    Task<double> GetCurrentMonthCostAsync();
    long GetMonthlyLimitTokens();
    Task<bool> IsLimitExceededAsync();
    Task<AiUsageWindows> GetUsageWindowsAsync();
    long GetWeeklyLimitTokens();
    long GetSessionLimitTokens();
    event Action<long> OnUsageChanged;
}
