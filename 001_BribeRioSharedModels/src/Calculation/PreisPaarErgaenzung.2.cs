namespace BribeRio.SharedModels.Calculation;

/// <summary>
/// Eingabe für ein Preispaar aus Netto- und Brutto-Feld: ist nur eine Seite vorhanden,
/// erhält die fehlende Seite ihren Wert aus dem vorhandenen Wert und dem Steuersatz.
/// Sind beide oder keine Seite vorhanden, bleiben die Eingabewerte unverändert.
/// </summary>
public static class PreisPaarErgaenzung
{
    /// <param name="ergaenztesNetto">Netto nach Auffüllung (ggf. unverändert).</param>
    /// <param name="ergaenztesBrutto">Brutto nach Auffüllung (ggf. unverändert).</param>
    /// <returns> true, wenn genau eine Seite vorher nicht positiv war und die fehlende aus der anderen Seite plus <paramref name="ustProzent"/> ergänzt wurde.</returns>
    public static bool ErgaenzeFehlendeSeite(decimal netto, decimal brutto, decimal ustProzent, out decimal ergaenztesNetto, out decimal ergaenztesBrutto)
    {
        ergaenztesNetto = netto;
        ergaenztesBrutto = brutto;
        // Zero or negative counts as missing, so a cleared field of 0 is filled like an empty one.
        bool nettoVorhanden = netto > 0m;
        bool bruttoVorhanden = brutto > 0m;
        // Both present is left alone so a user-entered pair is never overwritten, even if it does
        // not match the rate.
        if (nettoVorhanden == bruttoVorhanden)
            return false; // beide fehlen oder beide vorhanden (nichts zu tun)

        if (nettoVorhanden)
            ergaenztesBrutto = PositionPreisKonsistenz.ErwartetesBrutto(netto, ustProzent);
        else
            ergaenztesNetto = PositionPreisKonsistenz.ErwartetesNetto(brutto, ustProzent);
        return true;
    }
}
