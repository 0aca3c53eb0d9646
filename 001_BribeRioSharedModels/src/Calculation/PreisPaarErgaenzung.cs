namespace BribeRio.SharedModels.Calculation
{
    /// <summary>
    /// Paar-Ergänzung bei Speicherung: fehlt eine der beiden
    /// Preisseiten (Netto/Brutto), wird sie von der vorhandenen über den aktuellen
    /// Steuersatz ergänzt.
    /// </summary>
    public static class PreisPaarErgaenzung
    {
        /// <summary>Ergänzt eine fehlende Preisseite; gibt true bei Änderung zurück.</summary>
        public static bool ErgaenzeFehlendeSeite(
            decimal netto,
            decimal brutto,
            decimal ustProzent,
            out decimal ergaenztesNetto,
            out decimal ergaenztesBrutto)
        {
            // The outputs start as the inputs, so on false they hold the unchanged values.
            ergaenztesNetto = netto;
            ergaenztesBrutto = brutto;

            bool nettoVorhanden = netto > 0m;
            bool bruttoVorhanden = brutto > 0m;
            // This returns false when both sides are present or both are missing. Only a value
            // above zero counts as present, so a negative value counts as missing.
            if (nettoVorhanden == bruttoVorhanden)
            {
                return false;
            }

            if (nettoVorhanden)
            {
                ergaenztesBrutto = PositionPreisKonsistenz.ErwartetesBrutto(netto, ustProzent);
            }
            else
            {
                ergaenztesNetto = PositionPreisKonsistenz.ErwartetesNetto(brutto, ustProzent);
            }

            return true;
        }
    }
}
