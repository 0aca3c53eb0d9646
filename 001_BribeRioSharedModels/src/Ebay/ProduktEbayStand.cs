using System;

namespace BribeRio.SharedModels.Ebay;

/// <summary>
/// Bestimmt den Standzustand eines importierten eBay-Produkts. Ein Produkt ist
/// nur dann live, wenn sein eBay-Ende in der Zukunft liegt. Ist das Ende
/// vorbei, gilt es als beendet, wenn der Importstand nicht vor dem Ende liegt,
/// sonst als veraltet.
/// </summary>
public static class ProduktEbayStand
{
    /// <summary>
    /// Matched against ImportFunction after trimming, ignoring case.
    /// </summary>
    public const string ImportKennung = "eBay";

    /// <summary>
    /// Bestimmt den eBay-Stand aus Angebotsende, Importstand und aktuellem Zeitpunkt.
    /// </summary>
    public static ProduktEbaySichtbarkeit Bestimme(
        DateTime angebotsEnde,
        DateTime? standAm,
        DateTime jetzt)
    {
        // Years before 2000, including default(DateTime), count as no listing end.
        if (!IstDatum(angebotsEnde))
            return ProduktEbaySichtbarkeit.NichtAufEbay;

        // UTC-Werte werden in Ortszeit verglichen.
        var ende = Lokal(angebotsEnde);
        // The end must be strictly later than now. An end equal to now already counts as past.
        if (ende > Lokal(jetzt))
            return ProduktEbaySichtbarkeit.Live;

        // An import taken on or after the end is Beendet. An earlier import, or none at all, is
        // Veraltet.
        if (standAm is DateTime datum &&
            IstDatum(datum) &&
            Lokal(datum) >= ende)
            return ProduktEbaySichtbarkeit.Beendet;

        return ProduktEbaySichtbarkeit.Veraltet;
    }

    public static ProduktEbaySichtbarkeit Bestimme(Produkt? produkt, DateTime jetzt)
        => produkt is null
            ? ProduktEbaySichtbarkeit.NichtAufEbay
            : Bestimme(produkt.ListingEndTime, StandAm(produkt), jetzt);

    /// <summary>
    /// Der importierte eBay-Stand darf nur für eBay-Produkte herangezogen
    /// werden; bei manuellen Produkten bleibt der Stand leer.
    /// </summary>
    public static DateTime? StandAm(Produkt produkt)
    {
        // Returns null for a null product, another import function, or an import date before 2000.
        if (produkt is null ||
            !string.Equals(
                produkt.ImportFunction?.Trim(),
                ImportKennung,
                StringComparison.OrdinalIgnoreCase) ||
            !IstDatum(produkt.ImportDate))
            return null;

        return produkt.ImportDate;
    }

    private static bool IstDatum(DateTime wert)
        => wert.Year >= 2000;

    /// <summary>
    /// Local and Unspecified values are returned unchanged, so both are treated as local time.
    /// </summary>
    private static DateTime Lokal(DateTime wert)
        => wert.Kind == DateTimeKind.Utc
            ? wert.ToLocalTime()
            : wert;
}
