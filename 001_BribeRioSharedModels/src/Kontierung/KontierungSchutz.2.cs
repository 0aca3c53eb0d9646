/*
 * Marks an assignment line as protected from AI changes.
 */
using System;

namespace BribeRio.SharedModels.Kontierung
{
    public static class KontierungSchutz
    {
        /// <summary>
        /// When Quelle is null the comparison yields false, so only IstBestaetigt decides.
        /// </summary>
        public static bool IstKiGeschuetzt(LineKontierung z) =>
            z.IstBestaetigt ||
            z.Quelle?.IndexOf("Benutzer",  StringComparison.OrdinalIgnoreCase) >= 0 ||
            z.Quelle?.IndexOf("Migration", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
