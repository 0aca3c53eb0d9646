/*
 * Saves a new default backup plan owned by the given user, but only if the repository returns
 * none. It returns true only when it saved one.
 */
using System;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database.Backup
{
    public static class BackupPlanSicherstellung
    {
        public static async Task<bool> SicherstellenAsync(IBackupPlanRepository repo, Guid besitzer)
        {
            if (repo == null) throw new ArgumentNullException(nameof(repo));
            var vorhanden = await repo.GetAsync();
            // Because of this check, a second call leaves an existing plan and its owner
            // unchanged.
            if (vorhanden != null) return false;
            await repo.SaveScheduleAsync(new BackupPlanModel { Owner_User_Id = besitzer });
            return true;
        }
    }
}
