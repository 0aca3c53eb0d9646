namespace BribeRio.SharedModels.Forderungsanalyse
{
    /// <summary>Art eines manuell gepflegten Forderungsvermerks (Tabelle <c>forderungs_vermerke</c>).</summary>
    public static class ForderungVermerkArt
    {
        /// <summary>zusage — Kunde hat verbindlich zugesagt.</summary>
        public const string Zusage = "zusage";
        /// <summary>streit — Rechnungsstreit, inhaltlicher Einwand, Ratenzahlung.</summary>
        public const string Streit = "streit";
        /// <summary>blocker — formaler/technischer Blocker.</summary>
        public const string Blocker = "blocker";
        /// <summary>zahlungsbehauptung — Kunde behauptet Zahlung; zunächst Zahlungszuordnungsfall.</summary>
        public const string Zahlungsbehauptung = "zahlungsbehauptung";
        /// <summary>zustaendig — zuständiger Mitarbeiter eines Sachverhalts.</summary>
        public const string Zustaendig = "zustaendig";
        /// <summary>wiedervorlage — Wiedervorlage.</summary>
        public const string Wiedervorlage = "wiedervorlage";
        /// <summary>notiz — allgemeine Information.</summary>
        public const string Notiz = "notiz";

        /// <summary>Gültige Vermerkarten.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> Alle { get; } =
            [
                Zusage, Streit, Blocker, Zahlungsbehauptung, Zustaendig, Wiedervorlage, Notiz,
            ];
    }

    /// <summary>Freie Blockerart.</summary>
    public static class ForderungBlockerArt
    {
        /// <summary>bestellnummer_fehlt.</summary>
        public const string BestellnummerFehlt = "bestellnummer_fehlt";
        /// <summary>leistungsnachweis_fehlt.</summary>
        public const string LeistungsnachweisFehlt = "leistungsnachweis_fehlt";
        /// <summary>korrektur_ausstehend.</summary>
        public const string KorrekturAusstehend = "korrektur_ausstehend";
        /// <summary>ansprechpartner_falsch.</summary>
        public const string AnsprechpartnerFalsch = "ansprechpartner_falsch";
        /// <summary>reklamation.</summary>
        public const string Reklamation = "reklamation";
        /// <summary>sonstiges.</summary>
        public const string Sonstiges = "sonstiges";

        /// <summary>Die festen, freien Blockerarten.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> Alle { get; } =
            [
                BestellnummerFehlt, LeistungsnachweisFehlt, KorrekturAusstehend,
                AnsprechpartnerFalsch, Reklamation, Sonstiges,
            ];
    }

    /// <summary>Lebenszyklus eines Vermerks (Tabelle <c>forderungs_vermerke</c>).</summary>
    public static class ForderungVermerkStatus
    {
        /// <summary>vorschlag — KI-Vorschlag, wirkt nicht steuernd.</summary>
        public const string Vorschlag = "vorschlag";
        /// <summary>bestaetigt — gültig, kann Stop/Klärfall auslösen.</summary>
        public const string Bestaetigt = "bestaetigt";
        /// <summary>verworfen — mit Begründung ersetzt/aufgehoben.</summary>
        public const string Verworfen = "verworfen";
        /// <summary>erledigt — Kunde hat geliefert, Aufgabe geschlossen.</summary>
        public const string Erledigt = "erledigt";

        /// <summary>Gültige Vermerk-Lebenszyklen.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> Alle { get; } =
            [Vorschlag, Bestaetigt, Verworfen, Erledigt];
    }

    /// <summary>Herkunft eines Vermerks (Tabelle <c>forderungs_vermerke</c>).</summary>
    public static class ForderungVermerkHerkunft
    {
        /// <summary>manuell — vom Mitarbeiter angelegt.</summary>
        public const string Manuell = "manuell";
        /// <summary>ki — KI-Vorschlag.</summary>
        public const string Ki = "ki";
        /// <summary>regel — aus Signalen abgeleitet.</summary>
        public const string Regel = "regel";

        /// <summary>Gültige Herkünfte.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> Alle { get; } =
            [Manuell, Ki, Regel];
    }

    /// <summary>Währung avisierter Forderungsbeträge.</summary>
    public static class ForderungsWaehrung
    {
        /// <summary>Standardwährung der Forderungen.</summary>
        public const string Standard = "EUR";

        /// <summary>Die Forderungswährung eines Dokuments — stets EUR.</summary>
        public static string Von(Dokument dokument)
        {
            return Standard;
        }

        /// <summary>Eine Währung nach Großschreibung und Trim; leer wird EUR.</summary>
        public static string Normalisiere(string waehrung)
        {
            // Null and whitespace-only input both become an empty string here, so the next line
            // maps them to the standard currency.
            var w = (waehrung ?? "").Trim();
            // Only whitespace and case change. The code is not checked against any list, so " usd
            // " becomes "USD" and "xyz" becomes "XYZ". Invariant upper-casing keeps the result
            // independent of the thread culture, so for example a Turkish culture does not turn
            // "i" into a dotted capital. Any non-empty result is passed through unchanged, so
            // callers comparing with Standard should normalise both sides first.
            return w.Length < 1 ? Standard : w.ToUpperInvariant();
        }
    }
}
