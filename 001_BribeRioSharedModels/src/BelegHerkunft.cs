/*
 * Detects documents that come from the webshop: IstWebshop trims the input, treats null as empty
 * and ignores case, so " webshop " matches.
 */
using System;

namespace BribeRio.SharedModels
{
    public static class BelegHerkunft
    {
        public const string Webshop = "Webshop";

        public static bool IstWebshop(string herkunft)
            => string.Equals((herkunft ?? string.Empty).Trim(), Webshop, StringComparison.OrdinalIgnoreCase);
    }
}
