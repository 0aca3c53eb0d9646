using System;
using BribeRio.SharedModels.Calculation;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Ergebnis der Ergänzung einer fehlenden Preisseite.
/// </summary>
public sealed record PreisumrechnungErgebnis(decimal? Netto, decimal? Brutto, PreisumrechnungFehler Fehler)
{
    /// <summary>
    /// Wahr, wenn die fehlende Seite aus der angegebenen Seite herleitbar ist.
    /// </summary>
    public bool IstErfolgreich => Fehler == PreisumrechnungFehler.KeinFehler;
}

public static class Preisseitenumrechnung
{
    /// <summary>
    /// Ergänzt eine fehlende Preisseite unter Verwendung des angegebenen USt-Satzes.
    /// </summary>
    public static PreisumrechnungErgebnis ErgaenzeFehlendePreisseite(decimal? netto, decimal? brutto, decimal? steuersatz)
    {
        if (netto == null && brutto == null)
            return new PreisumrechnungErgebnis(null, null, PreisumrechnungFehler.BeidePreiseFehlen);

        // When both prices are given they are returned as they are, without checking them against
        // the rate.
        if (netto != null && brutto != null)
            return new PreisumrechnungErgebnis(netto, brutto, PreisumrechnungFehler.KeinFehler);

        // With one side but no rate, the given side is passed through together with the error.
        if (steuersatz == null)
            return new PreisumrechnungErgebnis(netto, brutto, PreisumrechnungFehler.SteuersatzFehlt);

        // For example, 19 gives a factor of 1.19.
        var satz = 1m + steuersatz.Value / 100m;

        if (brutto != null)
        {
            // 119.00 / 1.19 gives 100.00, and 10.00 / 1.19 gives 8.40. Halves round away from
            // zero.
            return new PreisumrechnungErgebnis(
                Math.Round(brutto.Value / satz, 2, MidpointRounding.AwayFromZero),
                brutto,
                PreisumrechnungFehler.KeinFehler);
        }

        // netto cannot be null here because the case where both are missing returned above.
        return new PreisumrechnungErgebnis(
            netto,
            Math.Round(netto!.Value * satz, 2, MidpointRounding.AwayFromZero),
            PreisumrechnungFehler.KeinFehler);
    }
}
