namespace BribeRio.Database
{
    /// <summary>
    /// Art des Ausgangs, den das Ändern einer Login-Kennung nehmen kann.
    /// </summary>
    public enum LoginKennungErgebnisArt
    {
        /// <summary>Die Kennung wurde neu gesetzt.</summary>
        Erfolg,

        /// <summary>Die eingegebene Kennung entspricht der bereits gesetzten.</summary>
        Unveraendert,

        /// <summary>Die Kennung ist leer oder enthält unzulässige Zeichen.</summary>
        Ungueltig,

        /// <summary>Zur Bestätigung wurde kein oder ein falsches aktuelles Passwort angegeben.</summary>
        PasswortFalsch,

        /// <summary>Die Kennung ist bereits einem anderen Benutzer zugewiesen.</summary>
        KennungVergeben,

        /// <summary>Der Benutzer hat keinen lokalen Datensatz.</summary>
        KeinLokalerBenutzer
    }
    /// <summary>
    /// Outcomes of setting a password. Erfolg is 0 and so the default of the type, which means an
    /// unassigned result reads as success. KeinBenutzer and KeineKennung are separate outcomes
    /// because an account can exist without a login name.
    /// </summary>
    public enum PasswortSetzenErgebnisArt
    {
        /// <summary>Das Passwort wurde gesetzt.</summary>
        Erfolg,

        /// <summary>Das angegebene Passwort erfüllt die Vorgaben nicht.</summary>
        Ungueltig,

        /// <summary>Der Bediener hat keine Berechtigung, dieses Konto zu ändern.</summary>
        KeineBerechtigung,

        /// <summary>Es gibt kein lokales Konto zu dem Login.</summary>
        KeinBenutzer,

        /// <summary>Das Konto hat keine Login-Kennung; es kann kein Passwort festgelegt werden.</summary>
        KeineKennung,

        /// <summary>Die Login-Kennung ist für den Server nicht brauchbar; das Passwort bleibt unverändert.</summary>
        KennungUnbrauchbar,

        /// <summary>Der Server weist die Login-Kennung als bereits vergeben zurück.</summary>
        KennungVergeben
    }
}
