namespace BribeRio.SharedModels
{
    /// <summary>Der KI-Verbrauch je Zeitfenster (IAiUsageService.GetUsageWindowsAsync).</summary>
    public class AiUsageWindows
    {
    }
}
