namespace BribeRio.SharedModels.Calculation;

/// <summary>
/// Gemeinsame Logik für Netto-/Brutto-Preisfelder: den aktuellen Wert ins jeweils andere Feld umrechnen.
/// </summary>
public static class PositionPreisNachfuehrung
{
    /// <summary>
    /// Brutto aus dem Netto; null, wenn kein positives Netto vorliegt.
    /// </summary>
    public static decimal? BruttoFuerStammsatz(decimal netto, decimal ustProzent)
        => netto <= 0m ? null : PositionPreisKonsistenz.ErwartetesBrutto(netto, ustProzent);

    /// <summary>
    /// Reverse of BruttoFuerStammsatz: a zero or negative gross yields null rather than a computed
    /// net, so callers leave the net field untouched.
    /// </summary>
    public static decimal? NettoFuerStammsatz(decimal brutto, decimal ustProzent)
        => brutto <= 0m ? null : PositionPreisKonsistenz.ErwartetesNetto(brutto, ustProzent);

    /// <summary>
    /// Brutto nach einer Netto-Eingabe; null, wenn das Bruttofeld nicht gesperrt ist.
    /// </summary>
    public static decimal? BruttoNachNettoEingabe(decimal netto, decimal ustProzent, bool bruttoFeldGesperrt)
        => !bruttoFeldGesperrt ? null : BruttoFuerStammsatz(netto, ustProzent);

    /// <summary>
    /// Netto nach einer Brutto-Eingabe; null, wenn das Nettofeld nicht gesperrt ist.
    /// </summary>
    public static decimal? NettoNachBruttoEingabe(decimal brutto, decimal ustProzent, bool nettoFeldGesperrt)
        => !nettoFeldGesperrt ? null : NettoFuerStammsatz(brutto, ustProzent);

    /// <summary>
    /// Brutto nach einem Wechsel des Steuersatzes bei stehenbleibendem Netto.
    ///
    /// Ohne positives Netto: null. Bei einem neuen Satz von 0 % entspricht das Brutto dem Netto.
    /// Wurde vor der Steuerfreiheit ein positives Brutto zum selben Netto gemerkt, gilt dieses
    /// wieder; sonst wird das Brutto aus Netto und neuem Satz berechnet.
    /// </summary>
    public static decimal? BruttoNachSteuerautomatik(decimal netto, decimal neuerSatz, decimal? nettoVorSteuerfreiheit, decimal? bruttoVorSteuerfreiheit)
    {
        // A missing or non-positive net gives nothing to derive from, so the gross field is not
        // changed.
        if (netto <= 0m)
            return null;
        // Checked before the remembered gross so that a tax-free rate always yields gross equal to
        // net, even when a gross was remembered.
        if (neuerSatz <= 0m)
            return PositionPreisKonsistenz.ErwartetesBrutto(netto, 0m);
        // The remembered gross only applies if the net has not moved since it was stored;
        // otherwise it would no longer match the net.
        if (
            bruttoVorSteuerfreiheit is {} b
            && b > 0m
            && nettoVorSteuerfreiheit == netto
        )
            return b;
        // Fallback when nothing usable was remembered, e.g. the net was edited while the rate was
        // zero.
        return PositionPreisKonsistenz.ErwartetesBrutto(netto, neuerSatz);
    }
}
