namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Eine Artikelzeile zum Erfassen in der Inventur.
/// </summary>
public sealed record InventurVorbereitungZeile(
    int ProduktId,
    string ArtikelNr,
    string? Bezeichnung,
    string? Ean,
    string? Barcode,
    string? Einheit,
    bool IstDienstleistung,
    bool HatKindArtikel,
    int ReserviertMenge,
    int BestelltMenge)
{
    /// <summary>
    /// Der Anzeigetext: die Bezeichnung, sonst die Artikelnummer, sonst die Produkt-Id.
    /// </summary>
    public string Anzeige
    {
        get
        {
            // A Bezeichnung of only whitespace counts as missing. The fallback is the trimmed
            // ArtikelNr, then for example "Artikel 42" for ProduktId 42.
            if (string.IsNullOrWhiteSpace(Bezeichnung))
            {
                return string.IsNullOrWhiteSpace(ArtikelNr)
                    ? $"Artikel {ProduktId}"
                    : ArtikelNr.Trim();
            }

            return Bezeichnung.Trim();
        }
    }
}
