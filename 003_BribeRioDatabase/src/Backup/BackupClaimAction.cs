/*
 * Two backup claim actions; None is zero and therefore the default value.
 */
namespace BribeRio.Database.Backup;

public enum BackupClaimAction
{
    None = 0,
    AttemptClaim
}
