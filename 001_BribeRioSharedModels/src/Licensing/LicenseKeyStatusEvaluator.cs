using System;

namespace BribeRio.SharedModels.Licensing
{
    /// <summary>
    /// Reine, DB-freie Auswertung des Status eines bereits nachgeschlagenen License-Keys.
    /// Reine, DB-freie Logik haelt die Auswertung ohne Datenbank prueffaehig.
    /// </summary>
    public static class LicenseKeyStatusEvaluator
    {
        /// <summary>
        /// These strings are exchanged as text. LizenzStatusMapper.FromServerStatus matches them
        /// exactly and case-sensitively, and any other value becomes Unbekannt.
        /// </summary>
        public const string NotFound = "NotFound";
        public const string Revoked = "Revoked";
        public const string NotActivated = "NotActivated";
        public const string Expired = "Expired";
        public const string Valid = "Valid";

        /// <summary>
        /// <paramref name="exists"/>: Schluessel gefunden. <paramref name="isRevoked"/>/
        /// <paramref name="isRedeemed"/>: Zustand des Schluessels. <paramref name="expiresAtUtc"/>:
        /// Ablaufzeitpunkt (null = kein Ablaufdatum). Gueltig wird erst nach
        /// Ablauf- und Aktivierungspruefung gewaehlt.
        /// </summary>
        public static string Evaluate(bool exists, bool isRevoked, bool isRedeemed, DateTime? expiresAtUtc, DateTime nowUtc)
        {
            // The order is fixed and the first hit wins. A revoked key reports Revoked even if it
            // is also unredeemed or expired.
            if (!exists)
                return NotFound;
            if (isRevoked)
                return Revoked;
            if (!isRedeemed)
                return NotActivated;
            // The comparison is strictly less-than, so a key expiring exactly at nowUtc is still
            // Valid. Both times must be UTC.
            if (expiresAtUtc.HasValue && expiresAtUtc.Value < nowUtc)
                return Expired;
            return Valid;
        }
    }
}
