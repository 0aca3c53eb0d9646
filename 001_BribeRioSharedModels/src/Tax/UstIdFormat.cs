/*
 * Checks the format of VAT identification numbers. Input is first normalized by stripping spaces,
 * dots and hyphens and uppercasing. The two-letter prefix then selects a per-country pattern, and
 * German numbers must also pass a check-digit test. Prefixes without a pattern get a coarse shape
 * check instead.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Tax;

public static class UstIdFormat
{
    /// <summary>
    /// Keys are the uppercase prefixes as they appear in the number, matched ordinally. This works
    /// because Normalisiere uppercases first; note that the CH pattern also requires the E that
    /// follows the key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Regex> Muster =
        new Dictionary<string, Regex>(System.StringComparer.Ordinal)
        {
            ["AT"] = new Regex(@"^ATU\d{8}$"),
            ["BE"] = new Regex(@"^BE[01]\d{9}$"),
            ["BG"] = new Regex(@"^BG\d{9,10}$"),
            ["CY"] = new Regex(@"^CY\d{8}[A-Z]$"),
            ["CZ"] = new Regex(@"^CZ\d{8,10}$"),
            ["DE"] = new Regex(@"^DE\d{9}$"),
            ["DK"] = new Regex(@"^DK\d{8}$"),
            ["EE"] = new Regex(@"^EE\d{9}$"),
            ["EL"] = new Regex(@"^EL\d{9}$"),
            ["ES"] = new Regex(@"^ES[A-Z0-9]\d{7}[A-Z0-9]$"),
            ["FI"] = new Regex(@"^FI\d{8}$"),
            ["FR"] = new Regex(@"^FR[A-HJ-NP-Z0-9]{2}\d{9}$"),
            ["HR"] = new Regex(@"^HR\d{11}$"),
            ["HU"] = new Regex(@"^HU\d{8}$"),
            ["IE"] = new Regex(@"^IE\d[A-Z0-9+*]\d{5}[A-Z]{1,2}$"),
            ["IT"] = new Regex(@"^IT\d{11}$"),
            ["LT"] = new Regex(@"^LT(\d{9}|\d{12})$"),
            ["LU"] = new Regex(@"^LU\d{8}$"),
            ["LV"] = new Regex(@"^LV\d{11}$"),
            ["MT"] = new Regex(@"^MT\d{8}$"),
            ["NL"] = new Regex(@"^NL\d{9}B\d{2}$"),
            ["PL"] = new Regex(@"^PL\d{10}$"),
            ["PT"] = new Regex(@"^PT\d{9}$"),
            ["RO"] = new Regex(@"^RO\d{2,10}$"),
            ["SE"] = new Regex(@"^SE\d{10}01$"),
            ["SI"] = new Regex(@"^SI\d{8}$"),
            ["SK"] = new Regex(@"^SK\d{10}$"),
            ["XI"] = new Regex(@"^XI(\d{9}|\d{12}|GD\d{3}|HA\d{3})$"),
            ["GB"] = new Regex(@"^GB(\d{9}|\d{12}|GD\d{3}|HA\d{3})$"),
            ["CH"] = new Regex(@"^CHE\d{9}(MWST|TVA|IVA)?$"),
            ["NO"] = new Regex(@"^NO\d{9}(MVA)?$"),
        };

    public static string Normalisiere(string ustId)
    {
        // Null becomes empty; for example, "de 123.456-789" becomes "DE123456789".
        return Regex.Replace(ustId ?? string.Empty, @"[\s.\-]", "").ToUpperInvariant();
    }

    public static bool IstGueltig(string ustId)
    {
        var wert = Normalisiere(ustId);
        // An empty entry counts as valid, so an absent number is not rejected here.
        if (wert.Length == 0)
            return true;
        if (wert.Length < 4 || !char.IsLetter(wert[0]) || !char.IsLetter(wert[1]))
            return false;

        var iso = wert.Substring(0, 2);
        // Unknown prefixes fall back to a coarse shape check of two letters plus two to fifteen
        // letters or digits, so "US12" passes.
        if (!Muster.TryGetValue(iso, out var regel))
        {
            // Für dieses Land ist kein Muster hinterlegt.
            // Grobprüfung: zwei Buchstaben, danach 2 bis 15 Zeichen.
            return Regex.IsMatch(wert, @"^[A-Z]{2}[A-Z0-9]{2,15}$");
        }

        if (!regel.IsMatch(wert))
            return false;

        if (iso != "DE")
            return true;
        // Only German numbers get a checksum; the pattern has already ensured that nine digits
        // follow the prefix.
        return DeutschePrueffzifferStimmt(wert.Substring(2));
    }

    /// <summary>
    /// ISO-7064 Mod 11,10 über die ersten acht Ziffern; die Prüfziffer ist 11 minus das
    /// Endprodukt, 10 ergibt 0.
    /// </summary>
    public static bool DeutschePrueffzifferStimmt(string neunZiffern)
    {
        if (neunZiffern == null || neunZiffern.Length != 9)
            return false;

        // Starts at 10. Each digit is added mod 10, with 0 replaced by 10, and the result is
        // doubled mod 11. This keeps the product between 1 and 10, never 0.
        var produkt = 10;
        for (var i = 0; i < 8; i++)
        {
            var ziffer = (neunZiffern[i] - '0' + produkt) % 10;
            if (ziffer == 0)
                ziffer = 10;
            produkt = (2 * ziffer) % 11;
        }

        // Because the product is never 0, this value ranges from 1 to 10, and 10 is mapped to 0.
        // For the digits 12345678 the final product is 3, so the check digit must be 8.
        var pruefziffer = 11 - produkt;
        if (pruefziffer == 10)
            pruefziffer = 0;

        return pruefziffer == neunZiffern[8] - '0';
    }
}
