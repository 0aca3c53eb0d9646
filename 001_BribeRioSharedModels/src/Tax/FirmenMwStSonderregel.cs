using System;

namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Firmenindividuelle Sonderregel: Lieferungen in Deutschland mit regulaerer MwSt,
    /// Lieferungen ins Ausland (z. B. Dubai) ohne MwSt.
    /// </summary>
    public static class FirmenMwStSonderregel
    {
        /// <summary>Firmenname, fuer den die Sonderregel gilt.</summary>
        public const string Firmenname = "Solvaren GmbH";

        /// <summary>Deutscher Regelsteuersatz (USt-Prozentsatz, NICHT die USt-ID).</summary>
        public const double InlandUstProzent = 19.0;

        /// <summary>True, wenn die Sonderregel fuer den in der Firmenauswahl ermittelten Firmennamen gilt.</summary>
        public static bool GiltFuer(string? firmaName)
        {
            if (string.IsNullOrWhiteSpace(firmaName)) return false;
            // Collapses whitespace runs before comparing, so "Solvaren   GmbH" and "solvaren gmbh"
            // both match.
            string normalisiert = string.Join(" ", firmaName.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
            return string.Equals(normalisiert, Firmenname, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>19% bei Inlandslieferung (Lieferland Deutschland), sonst 0% fuer den Auslandskunden.</summary>
        public static double ErmittleUstProzent(string? lieferland)
        {
            // Anything that is not recognised as Germany gets 0 %; IstDeutschland decides the
            // doubtful cases.
            if (!IstDeutschland(lieferland)) return 0.0;
            return InlandUstProzent;
        }

        public static bool IstDeutschland(string? lieferland)
        {
            // An empty country counts as Germany, so missing data leads to 19 % and not to a
            // tax-free sale.
            if (string.IsNullOrWhiteSpace(lieferland)) return true; // nicht erkannt -> inland
            var val = lieferland.Trim();
            // Any two-character input is taken as an ISO code without a lookup; longer names are
            // looked up.
            string iso = val.Length == 2
                ? val
                : (BribeRio.SharedModels.Helper.CountryLookup.TryGetCode(val, out var guessed) && !string.IsNullOrWhiteSpace(guessed) ? guessed! : string.Empty);
            // A name the lookup does not know is treated as domestic, for example an unknown
            // spelling gets 19 %.
            return string.IsNullOrEmpty(iso) // Land nicht erkannt -> inland
                   || string.Equals(iso, "DE", StringComparison.OrdinalIgnoreCase);
        }
    }
}
