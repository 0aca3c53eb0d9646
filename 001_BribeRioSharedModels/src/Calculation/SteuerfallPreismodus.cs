namespace BribeRio.SharedModels.Calculation;

/// <summary>
/// Preiseingabe-Modus je Stammsatz abhängig von steuerfreier Lieferung und den
/// Brutto-/Netto-Einstellungen.
/// </summary>
public static class SteuerfallPreismodus
{
    public const string Netto = "Netto";
    public const string Brutto = "Brutto";

    /// <summary>
    /// Liefert den zu setzenden Preismodus (null = nicht setzen) und den Zustand des Brutto-Schalters.
    /// </summary>
    public static (string? PreisModus, bool BruttoToggle) Bestimme(bool steuerfreieLieferung, bool bruttoAktiv, bool automatischNetto)
    {
        // For tax-free deliveries an active gross setting switches entry to net while keeping the
        // gross toggle on; otherwise the mode is left as is.
        if (steuerfreieLieferung)
        {
            return bruttoAktiv ? (Netto, true) : (null, automatischNetto);
        }
        // Gross mode is forced only when automatic net is on and gross is not already active.
        if (!automatischNetto || bruttoAktiv)
            return (null, false);
        return (Brutto, false);
    }
}
