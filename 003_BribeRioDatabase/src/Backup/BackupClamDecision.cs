/*
 * Decides whether the calling user should try to claim the most recent due slot of the backup
 * plan. A plan that is disabled, has no valid slot, has already finished this slot, or holds a
 * claim with a heartbeat no older than 15 minutes yields None. Users other than the plan's owner
 * must also wait a two-minute grace period after the slot.
 */
using System;
using BribeRio.SharedModels;

namespace BribeRio.Database.Backup
{
	public enum BackupClaimAction { None, AttemptClaim }
	public sealed record BackupClaimResult(BackupClaimAction Action, string SlotKey, DateTime SlotLocal)
	{
		public static readonly BackupClaimResult None =
			new(BackupClaimAction.None, "", default);
	}
	public static class BackupClaimDecision
	{
		public static readonly TimeSpan Karenz = TimeSpan.FromMinutes(2);
		public static readonly TimeSpan StaleClaim = TimeSpan.FromMinutes(15);

		public static BackupClaimResult Evaluate(BackupPlanModel plan, Guid myUserId,
			DateTime nowLocal, DateTime nowUtc)
		{
			if (plan == null || !plan.Enabled) return BackupClaimResult.None;
			var slotOpt = BackupSlot.LastDueSlot(plan.Wochentage, plan.Uhrzeit, nowLocal);
			if (slotOpt == null) return BackupClaimResult.None;
			var slot = slotOpt.Value;
			var key = BackupSlot.Key(slot);
			if (string.Equals(plan.DoneSlot, key, StringComparison.Ordinal)) return BackupClaimResult.None;
			// The check needs only a non-empty ClaimedSlot, not one equal to the current key, so
			// any fresh claim blocks.
			if (!string.IsNullOrEmpty(plan.ClaimedSlot)
				&& plan.ClaimHeartbeatUtc.HasValue
				&& nowUtc - plan.ClaimHeartbeatUtc.Value <= StaleClaim)
			{
				return BackupClaimResult.None;
			}
			// For example, with a slot at 02:00 and a different owner, the result is None at 02:01
			// and AttemptClaim from 02:02 on. A plan with no owner, or one owned by this user,
			// allows a claim right at 02:00.
			var karenzEnde = plan.Owner_User_Id == Guid.Empty || plan.Owner_User_Id == myUserId
				? slot
				: slot + Karenz;
			if (nowLocal < karenzEnde) return BackupClaimResult.None;
			return new BackupClaimResult(BackupClaimAction.AttemptClaim, key, slot);
		}
	}
}
