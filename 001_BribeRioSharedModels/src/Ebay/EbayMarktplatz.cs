namespace BribeRio.SharedModels.Ebay;

/// <summary>
/// Marktplatz-Kennung einer Landangabe:
/// eBay-Marktplatz-Schlüssel, ISO-3166-Zwei-Zeichen-Code und Waehrung.
/// Was sich nicht zuordnen lässt, gilt als eBay-Deutschland.
/// </summary>
public static class EbayMarktplatz
{
    /// <summary>
    /// Fallback for blank or unknown input in MarktplatzId and Waehrung.
    /// </summary>
    public const string StandardMarktplatz = "EBAY_DE";
    public const string StandardWaehrung = "EUR";

    /// <summary>
    /// Keys are matched ignoring case, so "de" finds DE. Only the codes listed here match. Full
    /// names such as "Österreich" fall to the defaults.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Eintrag> Bekannt =
        new Dictionary<string, Eintrag>(StringComparer.OrdinalIgnoreCase)
        {
            ["DE"] = new Eintrag("EBAY_DE", "DE", "EUR"),
            ["AT"] = new Eintrag("EBAY_AT", "AT", "EUR"),
            ["IT"] = new Eintrag("EBAY_IT", "IT", "EUR"),
            ["FR"] = new Eintrag("EBAY_FR", "FR", "EUR"),
            ["ES"] = new Eintrag("EBAY_ES", "ES", "EUR"),
            ["BE"] = new Eintrag("EBAY_BE", "BE", "EUR"),
            ["NL"] = new Eintrag("EBAY_NL", "NL", "EUR"),
            ["IE"] = new Eintrag("EBAY_IE", "IE", "EUR"),
            ["PL"] = new Eintrag("EBAY_PL", "PL", "PLN"),
            ["CH"] = new Eintrag("EBAY_CH", "CH", "CHF"),
            ["CA"] = new Eintrag("EBAY_CA", "CA", "CAD"),
            ["USA"] = new Eintrag("EBAY_US", "US", "USD"),
            ["US"] = new Eintrag("EBAY_US", "US", "USD"),
        };

    /// <summary>
    /// Der eBay-Marktplatz-Schlüssel zur Landangabe; bleibt die Landangabe
    /// leer oder unbekannt, gilt <see cref="StandardMarktplatz"/>.<br />
    /// <c>MarktplatzId("DE") == "EBAY_DE"</c>;
    /// <c>MarktplatzId("Österreich") == "EBAY_DE"</c> (unbekannt).
    /// </summary>
    public static string MarktplatzId(string land) =>
        Finde(land)?.MarktplatzId ?? StandardMarktplatz;

    /// <summary>
    /// ISO-3166-Zwei-Zeichen-Code zur Landangabe. Eine leere Angabe ergibt
    /// <see cref="string.Empty"/>; eine unbekannte wird getrimmt und in
    /// Großbuchstaben unverändert zurückgegeben.
    /// </summary>
    public static string LandIso2(string land) =>
        string.IsNullOrWhiteSpace(land)
            ? ""
            : Finde(land)?.LandIso2 ?? land.Trim().ToUpperInvariant();

    /// <summary>
    /// Waehrung zur Landangabe; bleibt die Landangabe leer oder unbekannt, gilt
    /// <see cref="StandardWaehrung"/>.
    /// </summary>
    public static string Waehrung(string land) =>
        Finde(land)?.Waehrung ?? StandardWaehrung;

    private static Eintrag? Finde(string land)
    {
        // Returning null lets every caller choose its own default. LandIso2 tests for blank input
        // before calling this.
        if (string.IsNullOrWhiteSpace(land)) return null;
        // Only the outer whitespace is trimmed, so " at " finds AT, but "A T" does not.
        return Bekannt.TryGetValue(land.Trim(), out var eintrag) ? eintrag : null;
    }

    private sealed record Eintrag(
        string MarktplatzId, string LandIso2, string Waehrung);
}
