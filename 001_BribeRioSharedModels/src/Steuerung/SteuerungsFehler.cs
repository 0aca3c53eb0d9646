using System;

namespace BribeRio.SharedModels.Steuerung
{
    /// <summary>
    /// Die feste Menge der Fehlerschlüssel eines fehlgeschlagenen Kommandos.
    ///
    /// <para>Genau diese Benennungen werden geschrieben und erwartet, und eine Treiberaussage ergibt
    /// sich nur aus dem festen Fehler-Feld, nicht aus Nachrichtentext.</para>
    /// </summary>
    public static class SteuerungsFehler
    {
        /// <summary>Die ganze Anlage ist nicht antwortbereit.</summary>
        public const string AppNichtErreichbar = "app_nicht_erreichbar";

        /// <summary>
        /// Die Steuerung ist abgeschaltet — ein eigener, von <see cref="AppNichtErreichbar"/>
        /// verschiedener Zustand.
        /// </summary>
        public const string Abgeschaltet = "steuerung_abgeschaltet";

        /// <summary>Treiber ohne Anmeldung.</summary>
        public const string NichtAngemeldet = "nicht_angemeldet";

        /// <summary>Angemeldet, das Befehlsmuster aber jetzt nicht zugelassen.</summary>
        public const string KeinRecht = "kein_recht";

        /// <summary>Unbekannter Befehl.</summary>
        public const string UnbekannterBefehl = "unbekannter_befehl";

        /// <summary>Unzulässige Argumente.</summary>
        public const string UngueltigeArgumente = "ungueltige_argumente";

        /// <summary>
        /// Die Anfrage selbst ist ungültig gebildet. Anders als <see cref="UngueltigeArgumente"/>:
        /// dort sind die Argumente für den Befehl unzulässig — hier ist die Anfrage insgesamt ungültig.
        /// </summary>
        public const string UngueltigeAnfrage = "ungueltige_anfrage";

        /// <summary>
        /// Die Antwort trägt eine andere Version, als der Treiber erwartet hat.
        /// </summary>
        public const string FalscheVersion = "falsche_version";

        /// <summary>
        /// Das Dokument gibt es nicht, oder die Datei fehlt.
        /// </summary>
        public const string NichtGefunden = "nicht_gefunden";

        /// <summary>Die Ausführung hat die zulässige Zeit überschritten.</summary>
        public const string Zeitueberschreitung = "zeitueberschreitung";

        /// <summary>Die Ausführung ist fehlgeschlagen.</summary>
        public const string Fehlgeschlagen = "fehlgeschlagen";

        /// <summary>
        /// Nicht am CMS angemeldet.
        /// </summary>
        public const string CmsNichtAngemeldet = "cms_nicht_angemeldet";

        /// <summary>
        /// Schreibende Steuerung ist ausgeschaltet.
        /// </summary>
        public const string SchreibenAus = "schreiben_aus";

        /// <summary>
        /// Die Auswahl ist nicht eindeutig — keine Mehrausführung, keine Wahl nach Listenreihenfolge.
        /// </summary>
        public const string Mehrdeutig = "mehrdeutig";

        /// <summary>
        /// Der Stand hat sich in der Zwischenzeit geändert.
        /// </summary>
        public const string StandVeraltet = "stand_veraltet";

        /// <summary>
        /// Die empfangene Antwort gehört nicht mehr zur aktuell geöffneten Firma — die Antwort wird
        /// bewusst verworfen statt bestätigt.
        /// </summary>
        public const string FirmaGewechselt = "firma_gewechselt";

        /// <summary>
        /// Die Anfrage wurde bereits beantwortet — das Gegenstück zu <see cref="FirmaGewechselt"/>
        /// für den Fall, dass die Firma nicht gewechselt hat.
        /// </summary>
        public const string BereitsBeantwortet = "bereits_beantwortet";
    }
}
