namespace BribeRio.SharedModels.Positionen;

/// <summary>
/// Art einer Dokumentposition.
/// </summary>
public enum PositionsArt
{
    /// <summary>
    /// Produkt is the default, so an unset art reads as a product.
    /// </summary>
    Produkt,
    Dienstleistung,
    Frei,
    Versand,
    Leerzeile,
}
