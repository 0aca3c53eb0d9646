namespace BribeRio.SharedModels.Lager;

/// <summary>
/// Erkennt dokumentarische Hinweiseintraege im Lagerjournal anhand ihres Referenz-Praefixes.
/// </summary>
public static class Journalhinweis
{
    /// <summary>Praefix fuer Hinweise zu Shipments.</summary>
    public const string ShipmentPraefix = "Shipment ";

    /// <summary>Praefix fuer Hinweise zu Webshop-Bestellungen.</summary>
    public const string WebshopPraefix = "Webshop-Bestellung ";

    /// <summary>Praefix fuer Hinweise zu Retouren.</summary>
    public const string RetourePraefix = "Retoure ";

    /// <summary>Identifiziert einen dokumentarischen Hinweiseintrag.</summary>
    public static bool IstHinweisReferenz(string? referenz)
    {
        // Null counts as empty, and leading whitespace is ignored before the prefix check.
        var norm = (referenz ?? string.Empty).TrimStart();
        // Case is ignored, but the trailing space in each prefix is required: "shipment 42"
        // matches, while "Shipments" and a bare "Retoure" do not.
        return norm.StartsWith(ShipmentPraefix, StringComparison.OrdinalIgnoreCase)
            || norm.StartsWith(WebshopPraefix, StringComparison.OrdinalIgnoreCase)
            || norm.StartsWith(RetourePraefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ein Eintrag ohne Bestandswirkung ist ein Hinweiseintrag, bei dem kein Bestand-nachher-Wert gesetzt ist.
    /// </summary>
    public static bool OhneBestandswirkung(string? referenz, int? bestandNachher, int? bestandNachherNach = null) =>
        !bestandNachher.HasValue && !bestandNachherNach.HasValue && IstHinweisReferenz(referenz);
}
