using System;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// POP3-Postfach-Operation ohne die Tabelle `Email_Pop3_Abholung` (Migration 333).
    /// IMAP bleibt unberührt, weil dessen Pfade diese Tabelle nie lesen oder schreiben.
    /// </summary>
    public sealed class EmailPop3NichtVerfuegbarException : InvalidOperationException
    {
        /// <summary>Eine Stelle für den Anzeigetext, damit UI, Dienst und Tests dieselbe Aussage tragen.</summary>
        public const string Meldung = "POP3-Postfächer brauchen ein Datenbank-Update (Migration 333). "
                                    + "Bitte Ihren Administrator, es einzuspielen. IMAP-Postfächer laufen weiter.";

        /// <summary>
        /// The text is always Meldung, whatever the cause. The underlying database error survives
        /// only as InnerException, so anyone needing the server's own message must read it there.
        /// </summary>
        public EmailPop3NichtVerfuegbarException(Exception? innen = null)
            : base(Meldung, innen) { }

        /// <summary>Erkennt den typischen fehlende-Tabelle-Fehler (PGRST205 usw.) auf der Tabelle Email_Pop3_Abholung.</summary>
        public static bool IstFehlend(Exception? ex)
            => IstFehlend(InventurKampagnenNichtVerfuegbarException.Fehlertext(ex));

        /// <summary>Gleiche Erkennung für schon als Text vorliegende Fehlermeldungen (etwa aus einem JSON-RPC-Fehler).</summary>
        public static bool IstFehlend(string? text)
            => !string.IsNullOrWhiteSpace(text)
            && text.Contains("Email_Pop3_Abholung", StringComparison.OrdinalIgnoreCase)
            && (text.Contains("PGRST205", StringComparison.Ordinal)
                || text.Contains("42P01", StringComparison.Ordinal)
                || text.Contains("could not find the table", StringComparison.OrdinalIgnoreCase)
                || text.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Invalid object name", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Ungültiger Objektname", StringComparison.OrdinalIgnoreCase));
    }
}
