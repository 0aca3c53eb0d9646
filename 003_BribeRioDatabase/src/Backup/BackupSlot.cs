/*
 * Computes the times at which backups run from a weekday bitmask and an "hh:mm" time. It also
 * builds string keys for scheduled and manual slots.
 */
using System;
using System.Globalization;

namespace BribeRio.Database.Backup
{
    public static class BackupSlot
    {
        public const string ManualPrefix = "manual_";

        /// <summary>
        /// Yields "yyyy-MM-dd_HH:mm" with an invariant culture; the colon is escaped so it appears
        /// as written.
        /// </summary>
        public static string Key(DateTime slotLocal)
            => slotLocal.ToString("yyyy-MM-dd_HH\\:mm", CultureInfo.InvariantCulture);

        public static string ManualKey(DateTime nowLocal)
            => ManualPrefix + nowLocal.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        public static bool IsDayEnabled(int wochentageMaske, DayOfWeek tag)
        {
            // Monday is bit 0 and Sunday is bit 6, so a mask of 31 enables Monday to Friday; bits
            // above 6 are never tested.
            int bit = tag switch
            {
                DayOfWeek.Monday => 1 << 0, DayOfWeek.Tuesday => 1 << 1,
                DayOfWeek.Wednesday => 1 << 2, DayOfWeek.Thursday => 1 << 3,
                DayOfWeek.Friday => 1 << 4, DayOfWeek.Saturday => 1 << 5,
                _ => 1 << 6
            };
            return (wochentageMaske & bit) != 0;
        }

        /// <summary>
        /// A null time parses as empty and fails; the "hh" pattern accepts 00 to 23 only.
        /// </summary>
        public static bool TryParseUhrzeit(string? uhrzeit, out TimeSpan zeit)
            => TimeSpan.TryParseExact(uhrzeit ?? "", @"hh\:mm", CultureInfo.InvariantCulture, out zeit)
               && zeit < TimeSpan.FromDays(1);

        public static DateTime? LastDueSlot(int maske, string? uhrzeit, DateTime nowLocal)
        {
            if (maske == 0 || !TryParseUhrzeit(uhrzeit, out var um)) return null;
            // Eight days are checked so that a single weekday whose time today is still ahead
            // falls back to last week. With only Monday at 22:00 and now Monday 10:00, i=0 gives a
            // future slot, and i=7 returns the previous Monday at 22:00.
            for (int i = 0; i <= 7; i++)
            {
                var tag = nowLocal.Date.AddDays(-i);
                if (!IsDayEnabled(maske, tag.DayOfWeek)) continue;
                var slot = tag + um;
                if (slot <= nowLocal) return slot;
            }
            return null;
        }

        public static DateTime? NextSlot(int maske, string? uhrzeit, DateTime nowLocal)
        {
            if (maske == 0 || !TryParseUhrzeit(uhrzeit, out var um)) return null;
            // The mirror case: if today's time has passed and only today's weekday is enabled, i=7
            // returns the same weekday next week.
            for (int i = 0; i <= 7; i++)
            {
                var tag = nowLocal.Date.AddDays(i);
                if (!IsDayEnabled(maske, tag.DayOfWeek)) continue;
                var slot = tag + um;
                if (slot > nowLocal) return slot;
            }
            return null;
        }
    }
}
