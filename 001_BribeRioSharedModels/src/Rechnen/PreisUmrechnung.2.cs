namespace BribeRio.SharedModels.Rechnen;

/// <summary>
/// Preisumrechnung über den MwSt-Faktor (Netto/Brutto). Kaufmännische Rundung auf Cent.
/// </summary>
public static class PreisUmrechnung
{
    /// <summary>MwSt-Faktor: 1 + Satz/100; ein satzloser Steuersatz (≤ 0) lässt den Preis unverändert.</summary>
    public static decimal NettoAusBrutto(decimal brutto, decimal mwstSatz)
    {
        var faktor = Faktor(mwstSatz);
        // Example: 119.00 at 19 % gives factor 1.19 and a net price of 100.00. A rate of 0 or
        // below returns the input unrounded.
        return faktor == 1m ? brutto : Math.Round(brutto / faktor, 2, MidpointRounding.AwayFromZero);
    }

    public static decimal BruttoAusNetto(decimal netto, decimal mwstSatz)
    {
        var faktor = Faktor(mwstSatz);
        // Rounding is to cents, with midpoints away from zero, so 0.125 becomes 0.13. Example:
        // 100.00 at 7 % gives 107.00.
        return faktor == 1m ? netto : Math.Round(netto * faktor, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Preiswechsel bei Steuersatzwechsel mit festem Bruttopreis:
    /// aus dem alten Netto wird das Brutto zum alten Satz berechnet und daraus das Netto zum neuen Satz.
    /// </summary>
    public static decimal NettoBeiSatzwechselMitFestemBrutto(decimal nettoAlt, decimal satzAlt, decimal satzNeu) =>
        NettoAusBrutto(BruttoAusNetto(nettoAlt, satzAlt), satzNeu);

    private static decimal Faktor(decimal mwstSatz) => mwstSatz > 0 ? 1m + mwstSatz / 100m : 1m;
}
