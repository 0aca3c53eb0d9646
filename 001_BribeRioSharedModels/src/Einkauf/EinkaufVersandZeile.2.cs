namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Woran eine Positionszeile als Versandzeile zu erkennen ist.
/// </summary>
public static class EinkaufVersandZeile
{
    /// <summary>
    /// Versand/Fracht zu 0,00 € mit dem Wortlaut eines Versandkostenpostens.
    /// </summary>
    public static bool IstKostenlos(string? bezeichnung, decimal? netto, decimal? brutto = null)
    {
        // Only a zero net amount counts; a gross amount, when given, must be zero too, so a null
        // net never matches.
        if (netto == 0m && (brutto is null || brutto == 0m))
        {
            // Trimmed and lower-cased so that spacing and case in the invoice text do not matter.
            var k = bezeichnung?.Trim().ToLowerInvariant();
            return k is "versand" or "versandkosten" or "shipping" or "shipping costs";
        }

        return false;
    }
}
