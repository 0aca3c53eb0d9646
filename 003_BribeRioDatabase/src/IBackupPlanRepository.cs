/*
 * Reads and saves the backup plan and tracks runs per slot key; TryClaimAsync, UpdateProgressAsync
 * and CompleteAsync all take the same user id and slot key.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Der Backup-Plan der Firma.
/// </summary>
public interface IBackupPlanRepository
{
    Task<BackupPlanModel> GetAsync();
    Task SaveScheduleAsync(BackupPlanModel plan);
    Task<bool> TryClaimAsync(string slotKey, Guid userId, string benutzername, string machine, bool requireSlotNotDone);
    Task<bool> UpdateProgressAsync(Guid userId, string slotKey, double percent, string step);
    Task CompleteAsync(Guid userId, string slotKey, bool success, string result, bool setDoneSlot);
}
