using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.SharedModels;

/// <summary>
/// <c>kunden.mahnstopp_bemerkung</c> (Migration 338) fehlt auf der Prod-DB. PostgREST
/// kennt die Spalte dann nicht und lehnt JEDEN K-INSERT/-UPDATE ab; ohne Klassifikation
/// landete die Meldung (<c>Invalid column name '…'</c>) roh beim Anwender. SharedModels-Typ,
/// damit Desktop und iOS dieselbe Erkennung nutzen.
/// </summary>
public sealed class KundeMahnstoppBemerkungNichtVerfuegbarException : InvalidOperationException
{
    /// <summary>
    /// Fixed user-facing text. The raw database message survives only in the inner exception.
    /// </summary>
    public const string Meldung =
        "Für die Bemerkung zum Mahnstopp braucht die Datenbank ein Update (Migration 338).";

    public KundeMahnstoppBemerkungNichtVerfuegbarException(Exception? innen = null)
        : base(Meldung, innen)
    {
    }

    /// <summary>
    /// Reduces ex to text via Fehlertext and applies the string overload, so both share one rule.
    /// The text must name MahnstoppBemerkung and also carry one of the listed error markers. Null
    /// or blank text never matches.
    /// </summary>
    public static bool IstFehlend(Exception? ex) =>
        IstFehlend(InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));

    /// <summary>
    /// Nur echte Meldungen des fehlenden <c>kunden.mahnstopp_bemerkung</c> — kein fremdes
    /// <c>does not exist</c>, das den Fallback ungewollt einschalten würde.
    /// </summary>
    public static bool IstFehlend(string? text) =>
        !string.IsNullOrWhiteSpace(text)
        && text.Contains("MahnstoppBemerkung", StringComparison.OrdinalIgnoreCase)
        && (
            text.Contains("PGRST204", StringComparison.Ordinal)
            || text.Contains("42703", StringComparison.Ordinal)
            || text.Contains("could not find the", StringComparison.OrdinalIgnoreCase)
            || text.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Invalid column name", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Ungültiger Spaltenname", StringComparison.OrdinalIgnoreCase));
}
