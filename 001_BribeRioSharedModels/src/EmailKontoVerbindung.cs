/*
 * Interprets the numeric login and receive-protocol columns of an EmailKonto. Anmeldung codes 1
 * and 2 map to Microsoft and Google; everything else, including a null account, maps to Passwort.
 * Any login other than Passwort counts as OAuth.
 */
namespace BribeRio.SharedModels
{
    /// <summary>Hilfsfunktionen zur bestehenden <c>int</c>-Spalte <c>anmeldung</c>.</summary>
    public static class EmailKontoVerbindung
    {
        public static EmailAnmeldung Anmeldung(EmailKonto? konto)
            => AusZahl(konto?.Anmeldung ?? 0);

        /// <summary>
        /// For example, 2 gives Google, while 0 or 7 give Passwort.
        /// </summary>
        public static EmailAnmeldung AusZahl(int wert) => wert switch
        {
            1 => EmailAnmeldung.Microsoft,
            2 => EmailAnmeldung.Google,
            _ => EmailAnmeldung.Passwort,
        };

        public static bool IstOAuth(EmailKonto? konto) => Anmeldung(konto) != EmailAnmeldung.Passwort;

        public static bool IstOAuth(EmailAnmeldung anmeldung) => anmeldung != EmailAnmeldung.Passwort;

        /// <summary>Empfangsprotokoll eines Kontos; 1 = POP3, alles andere (auch <c>null</c>) = IMAP.</summary>
        public static EmailEmpfangProtokoll Protokoll(EmailKonto? konto)
            => konto?.EmpfangProtokoll == 1 ? EmailEmpfangProtokoll.Pop3 : EmailEmpfangProtokoll.Imap;

        /// <summary>
        /// A null account counts as IMAP, so this returns false for it.
        /// </summary>
        public static bool IstPop3(EmailKonto? konto) => Protokoll(konto) == EmailEmpfangProtokoll.Pop3;

        /// <summary>Konto mit OAuth-Anmeldung, POP3-Empfang oder gesetzten POP3-Servertagen.</summary>
        public static bool BrauchtMigration332(EmailKonto? konto)
            => konto is not null
                && (Anmeldung(konto) != EmailAnmeldung.Passwort
                    || IstPop3(konto)
                    || konto.Pop3ServerTage.HasValue);
    }
}
