/*
 * Flags a line as free shipping when both amounts are zero and its title is a shipping word.
 */
namespace BribeRio.SharedModels.Einkauf;

/// <summary>Erkennt kostenlose Versandzeilen.</summary>
public static class EinkaufVersandZeile
{
    public static bool IstKostenlos(string? bezeichnung, decimal? netto, decimal? brutto = null)
    {
        if (netto == 0m && (brutto == null || brutto == 0m))
        {
            var titel = bezeichnung?.Trim().ToLowerInvariant();
            // Exact match after trimming and lowercasing: " Shipping " counts, "Versand DHL" does
            // not.
            return titel is "versand" or "versandkosten" or "shipping" or "shipping costs";
        }

        return false;
    }
}
