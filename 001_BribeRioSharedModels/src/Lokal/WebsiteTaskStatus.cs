/*
 * Lists the five states a website task can report, including a partial error.
 */
namespace BribeRio.SharedModels.Lokal
{
    public enum WebsiteTaskStatus
    {
        Pending, Running, Success, PartialError, Failed
    }
}
