namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Die steuerliche Vorgabe einer Webshop-Bestellung.
/// </summary>
public sealed class WebshopSteuervorgabe
{
    /// <summary>Inland (§1 Abs. 1 Nr. 1 UStG) -- kein OSS-Meldezeitraum.</summary>
    public const string Inland = "Inland";

    /// <summary>EU-USt-Gebiet, Besteuerung im Verbrauchsmitgliedstaat.</summary>
    public const string Oss = "Oss";

    /// <summary>Innergemeinschaftliche Lieferung, steuerfrei.</summary>
    public const string Innergemeinschaftlich = "Innergemeinschaftlich";

    /// <summary>Ausfuhr in ein Drittland (§4 Nr. 1 Buchst. a UStG).</summary>
    public const string Ausfuhr = "Ausfuhr";

    /// <summary>Steuersatz in Prozent; 0 bei steuerfreien Vorgaengen.</summary>
    public decimal SatzProzent { get; init; }

    /// <summary>
    /// Steuerart, eine der Konstanten dieser Klasse.
    /// </summary>
    public string Steuerart { get; init; } = "";

    /// <summary>Lieferland als ISO-Code; <c>null</c>, wenn nicht zweistellig angegeben.</summary>
    public string? LieferlandIso2 { get; init; }

    /// <summary>
    /// Bestellnummer, getrimmt; <c>null</c>, wenn leer.
    /// </summary>
    public string? BestellNummer { get; init; }

    /// <summary>
    /// Innergemeinschaftliche Lieferung und Ausfuhr sind steuerfrei.
    /// </summary>
    public bool IstSteuerfrei => Steuerart is Innergemeinschaftlich
                              or Ausfuhr;

    /// <summary>
    /// Baut die Vorgabe aus dem Steuermodus des Shops.
    /// Anderer Wert als die bekannten Werte? null -- kein Vorgang.
    /// </summary>
    public static WebshopSteuervorgabe? Aus(
        string? taxMode,
        decimal taxRate,
        string? lieferlandIso2,
        string? bestellNummer = null)
    {
        // Matching ignores case and surrounding whitespace, so " OSS " gives Oss.
        var steuerart = Normalisiere(taxMode);
        if (steuerart is null)
        {
            return null; // unbekannt -- kein Vorgang
        }

        // "Oss" ohne Satz ist nicht verwertbar.
        if (steuerart == Oss && taxRate <= 0m)
        {
            // Oss with a zero or negative rate is dropped like an unknown mode. Other modes accept
            // any rate.
            return null;
        }

        // The country is only checked for length, not against any list. Anything else becomes
        // null.
        var iso = (lieferlandIso2 ?? string.Empty).Trim().ToUpperInvariant();
        // Tax-free modes force the rate to 0 whatever the shop sent. Inland and Oss keep the given
        // rate.
        return new WebshopSteuervorgabe
        {
            Steuerart = steuerart,
            SatzProzent = steuerart is Innergemeinschaftlich
                                     or Ausfuhr
                ? 0m : taxRate,
            LieferlandIso2 = iso.Length == 2 ? iso : null,
            BestellNummer = string.IsNullOrWhiteSpace(bestellNummer) ? null : bestellNummer.Trim(),
        };
    }

    /// <summary>
    /// Only these four spellings are recognised. Anything else, including an empty value, yields
    /// null.
    /// </summary>
    private static string? Normalisiere(string? taxMode) => (taxMode ?? string.Empty)
        .Trim().ToLowerInvariant() switch
    {
        "inland" => Inland,
        "oss" => Oss,
        "innergemeinschaftlich" => Innergemeinschaftlich,
        "ausfuhr" => Ausfuhr,
        _ => null,
    };
}
