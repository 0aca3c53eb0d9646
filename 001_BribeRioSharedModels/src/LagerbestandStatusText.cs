/*
 * Maps a stock status to the key of its display text.
 */
namespace BribeRio.SharedModels;

/// <summary>
/// Textschlüssel des Lagerbestands-Status.
/// </summary>
public static class LagerbestandStatusText
{
    /// <summary>
    /// Kritisch and NichtVerfuegbar have their own keys; any other value falls back to the Ok key.
    /// </summary>
    public static string Schluessel(LagerbestandStatus status) => status switch
    {
        LagerbestandStatus.Kritisch => "ProductEditor.StockStatus.BelowReorderLevel",
        LagerbestandStatus.NichtVerfuegbar => "ProductEditor.StockStatus.NotAvailable",
        _ => "ProductEditor.StockStatus.Ok",
    };
}
