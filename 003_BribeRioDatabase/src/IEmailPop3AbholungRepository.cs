/*
 * Tracks POP3 fetch state per mail account by UIDL: reserve a message, mark it created, and record
 * when a set of UIDLs was deleted from the server.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Stand der POP3-Abholung je E-Mail-Konto.
/// </summary>
public interface IEmailPop3AbholungRepository
{
    Task<IReadOnlyList<EmailPop3AbholungModel>> GetAllAsync(int kontoId);
    Task<bool> ReserviereAsync(int kontoId, string uidl, long uid);
    Task SetzeAngelegtAsync(int kontoId, string uidl);
    Task SetzeVomServerGeloeschtAsync(int kontoId, IReadOnlyCollection<string> uidls, DateTime wann);
}
