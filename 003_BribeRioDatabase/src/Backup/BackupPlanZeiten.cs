/*
 * Passes the plan's heartbeat and last-success times through PostgrestZeit.AlsUtc. It changes the
 * same instance and returns it, and a null plan returns null.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database.Backup
{
    public static class BackupPlanZeiten
    {
        public static BackupPlanModel? AlsUtc(BackupPlanModel? plan)
        {
            if (plan == null) return null;
            plan.ClaimHeartbeatUtc = PostgrestZeit.AlsUtc(plan.ClaimHeartbeatUtc);
            plan.LastSuccessUtc = PostgrestZeit.AlsUtc(plan.LastSuccessUtc);
            return plan;
        }
    }
}
