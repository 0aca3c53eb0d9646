namespace BribeRio.SharedModels.Services;

/// <summary>Artikelnummern in Vergleichsform.</summary>
public static class CatalogReferenceIndex
{
    /// <summary>Nur Buchstaben und Ziffern, groß geschrieben; leer ohne Nummer.</summary>
    public static string Normalize(string? artikelNr) =>
        new string((artikelNr ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
