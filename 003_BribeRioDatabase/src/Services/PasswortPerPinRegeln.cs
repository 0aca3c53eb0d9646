namespace BribeRio.Database.Services
{
    /// <summary>
    /// Die Entscheidungsregeln hinter „Passwort per PIN ändern“ — ohne die
    /// Datenbank, daher getrennt von der Datenbankseite prüfbar.
    /// </summary>
    public static class PasswortPerPinRegeln
    {
        /// <summary>Vorprüfung von Kennung und PIN, noch vor jedem Datenbankzugriff.</summary>
        public static PasswortPerPinErgebnisArt PruefeEingabe(string kennung, string pin)
        {
            // Whitespace-only input counts as missing, and the PIN is trimmed before its format is
            // checked.
            if (string.IsNullOrWhiteSpace(kennung) || string.IsNullOrWhiteSpace(pin))
                return PasswortPerPinErgebnisArt.EingabeFehlt;

            // A malformed PIN or identifier gets the same result as an unknown one, so the reply
            // never shows which part was wrong.
            if (!BribeRio.SharedModels.PinFormat.IsValid(pin.Trim()))
                return PasswortPerPinErgebnisArt.KennungOderPinUnbekannt;

            if (!UserCredentialService.ValidateLoginIdentifier(kennung).Valid)
                return PasswortPerPinErgebnisArt.KennungOderPinUnbekannt;

            return PasswortPerPinErgebnisArt.Weiter;
        }

        /// <summary>
        /// Bewertet den Befund der Datenbankprüfung: Tabelle, PIN-Spalte, Kennung
        /// und zuletzt die PIN-Treffer.
        /// </summary>
        public static PasswortPerPinErgebnisArt BewerteBefund(PasswortPerPinBefund befund)
        {
            if (!befund.OoUsersVorhanden)
                return PasswortPerPinErgebnisArt.KeineLokaleDatenbank;

            // A missing PIN column is reported like a wrong PIN, not as a separate state.
            if (!befund.PinSpalteVorhanden)
                return PasswortPerPinErgebnisArt.KennungOderPinUnbekannt;

            if (!befund.KennungGefunden)
                return PasswortPerPinErgebnisArt.KennungOderPinUnbekannt;

            if (befund.PinTreffer <= 0)
                return PasswortPerPinErgebnisArt.KennungOderPinUnbekannt;

            return PasswortPerPinErgebnisArt.Erfolg;
        }
    }
}
