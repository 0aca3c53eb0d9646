namespace BribeRio.SharedModels.Web;

/// <summary>
/// Zustand des Feldes <c>is_hidden</c> der Website-Tabelle <c>products</c>.
/// </summary>
public enum ProduktWebsiteSichtbarkeit
{
    /// <summary>
    /// <c>is_hidden</c> liegt vor und ist <c>false</c>.
    /// </summary>
    Online,

    /// <summary>
    /// <c>is_hidden</c> liegt vor und ist <c>true</c>.
    /// </summary>
    Offline,

    /// <summary>
    /// Das Produkt ist im Shop nicht vorhanden.
    /// </summary>
    NichtImShop,

    /// <summary>
    /// <c>is_hidden</c> konnte nicht geprüft werden.
    /// </summary>
    Ungeprueft
}
