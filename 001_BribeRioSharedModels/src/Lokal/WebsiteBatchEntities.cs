/*
 * Lists the phases of an eBay import run, ending in Finished, Canceled or Failed, and the status
 * of a website task.
 */
using System.Xml.Serialization;

namespace BribeRio.SharedModels.Lokal;

public enum ImportPhase
{
    Upcoming,
    FetchingFromEbay,
    BuildingModels,
    SavingBatchFiles,
    WritingDatabase,
    Finished,
    Canceled,
    Failed,
}

public enum WebsiteTaskStatus
{
    Pending,
    Running,
    Success,
    PartialError,
    Failed,
}
