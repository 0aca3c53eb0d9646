/*
 * Defines the five lowercase section keys that tax-advisor access is granted by, with Alle listing
 * them in fixed order for iteration.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerberater
{
    public static class SteuerberaterBereich
    {
        public const string Belege = "belege";
        public const string Zahlungen = "zahlungen";
        public const string Bank = "bank";
        public const string Auswertungen = "auswertungen";
        public const string Datev = "datev";

        public static IReadOnlyList<string> Alle { get; } =
            new[] { Belege, Zahlungen, Bank, Auswertungen, Datev };
    }
}
