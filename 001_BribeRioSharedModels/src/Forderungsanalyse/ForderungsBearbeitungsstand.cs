namespace BribeRio.SharedModels.Forderungsanalyse
{
    /// <summary>Bearbeitungsstand je Forderung in der Sitzung (Tabelle <c>forderung_bearbeitung_status</c>).</summary>
    public static class ForderungsBearbeitungsstand
    {
        /// <summary>offen — noch nicht ausgewertet (neue Forderung innerhalb der Sitzung).</summary>
        public const string Offen = "offen";
        /// <summary>ausgewertet — in der aktuellen Fassung abgeschlossen und gültig.</summary>
        public const string Ausgewertet = "ausgewertet";
        /// <summary>ungeklaert — braucht eine weitere Klärung; bleibt sichtbar.</summary>
        public const string Ungeklaert = "ungeklaert";
        /// <summary>ausgeschlossen — Duplikat, falscher Kunde, Retoure, falsches Dokument u.a.</summary>
        public const string Ausgeschlossen = "ausgeschlossen";
        /// <summary>fehler — Auswertung oder Speicherung fehlgeschlagen.</summary>
        public const string Fehler = "fehler";

        /// <summary>Gültige Bearbeitungsstände.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> Alle { get; } =
            [Offen, Ausgewertet, Ungeklaert, Ausgeschlossen, Fehler];
    }

    /// <summary>Fallgruppe der letzten Auswertung (Tabelle <c>forderung_bearbeitung_status</c>).</summary>
    public static class ForderungsFallgruppe
    {
        /// <summary>versand_unklar — keine belastbare Empfängeradresse. Vorrang vor Mahnstopp.</summary>
        public const string VersandUnklar = "versand_unklar";
        /// <summary>mahnstopp — Hard-Stop.</summary>
        public const string Mahnstopp = "mahnstopp";
        /// <summary>klaerfall — Zusage, Zusicherung, Streit.</summary>
        public const string Klaerfall = "klaerfall";
        /// <summary>zur_pruefung — schwerer Blocker, nicht gesichert.</summary>
        public const string ZurPruefung = "zur_pruefung";
        /// <summary>vorbereitbar — innerhalb der gewählten Stufenobergrenze.</summary>
        public const string Vorbereitbar = "vorbereitbar";
        /// <summary>abwarten — liegt der Stufenobergrenze zu weit voraus.</summary>
        public const string Abwarten = "abwarten";
        /// <summary>alle_stufen — „Alle Stufen“.</summary>
        public const string AlleStufen = "alle_stufen";
        /// <summary>ausgeschlossen — Dublette, Retoure, falscher Kunde o.ä.</summary>
        public const string Ausgeschlossen = "ausgeschlossen";
        /// <summary>offen — neue Forderung, noch nicht ausgewertet.</summary>
        public const string Offen = "offen";

        /// <summary>Rangfolge Versand-Unklar → Mahnstopp → Klärfall → Zur Prüfung → Vorbereitbar →
        /// Abwarten → Alle Stufen → Ausgeschlossen → Offen.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> Rangfolge { get; } =
            [
                VersandUnklar, Mahnstopp, Klaerfall, ZurPruefung,
                Vorbereitbar, Abwarten, AlleStufen, Ausgeschlossen, Offen,
            ];
    }

    /// <summary>Quellenstand einer Auswertung (Tabelle <c>forderung_bearbeitung_status</c>).</summary>
    public static class ForderungsQuellenstand
    {
        /// <summary>nicht_geprueft — nur lokale und gemerkte Signale wurden geprüft.</summary>
        public const string NichtGeprueft = "nicht_geprueft";
        /// <summary>teilweise — ein Fachsignal ist nicht erfolgreich abschließend prüfbar
        /// (Versand, Archiv, Projektdaten). Nie als „sicher ohne Einschränkung“ behandeln.</summary>
        public const string Teilweise = "teilweise";
        /// <summary>vollstaendig — alle für die Fallgruppe nötigen Fachsignale sind vollständig geprüft.</summary>
        public const string Vollstaendig = "vollstaendig";

        /// <summary>Gültige Quellenstände.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> Alle { get; } =
            [NichtGeprueft, Teilweise, Vollstaendig];
    }
}
