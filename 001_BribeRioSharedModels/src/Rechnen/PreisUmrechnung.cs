namespace BribeRio.SharedModels.Rechnen;

/// <summary>
/// Umrechnung zwischen Netto- und Bruttopreisen anhand eines MwSt-Satzes in Prozent.
/// Ein Satz von 0 oder darunter lässt den Betrag unverändert.
/// </summary>
public static class PreisUmrechnung
{
    /// <summary>Netto aus Brutto (Rückrechnung, kaufmännisch gerundet auf 2 Stellen).</summary>
    public static decimal NettoAusBrutto(decimal brutto, decimal mwstSatz)
    {
        var faktor = Faktor(mwstSatz);
        // For example, 100.00 gross at 19 gives 100 / 1.19 = 84.0336, which rounds to 84.03.
        return faktor == 1m ? brutto : Math.Round(brutto / faktor, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Brutto aus Netto (Hinrechnung, kaufmännisch gerundet auf 2 Stellen).</summary>
    public static decimal BruttoAusNetto(decimal netto, decimal mwstSatz)
    {
        var faktor = Faktor(mwstSatz);
        return faktor == 1m ? netto : Math.Round(netto * faktor, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Satzwechsel bei festem Brutto: das Netto wird zum alten Satz in Brutto umgerechnet
    /// und daraus das Netto zum neuen Satz zurückgerechnet.
    /// </summary>
    public static decimal NettoBeiSatzwechselMitFestemBrutto(decimal nettoAlt, decimal satzAlt, decimal satzNeu)
        => NettoAusBrutto(BruttoAusNetto(nettoAlt, satzAlt), satzNeu);

    /// <summary>
    /// A rate of 19 gives factor 1.19. A rate of 0 or below gives 1, and the amount is then
    /// returned unrounded.
    /// </summary>
    private static decimal Faktor(decimal mwstSatz) => mwstSatz <= 0m ? 1m : 1m + mwstSatz / 100m;
}
