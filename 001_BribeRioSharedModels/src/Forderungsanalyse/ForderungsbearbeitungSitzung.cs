namespace BribeRio.SharedModels.Forderungsanalyse
{
    /// <summary>Stand der Bearbeitungssitzung (Tabelle <c>forderungs_bearbeitung</c>).</summary>
    public static class ForderungsSitzungsstatus
    {
        /// <summary>laeuft</summary>
        public const string Laeuft = "laeuft";
        /// <summary>pausiert</summary>
        public const string Pausiert = "pausiert";
        /// <summary>abgeschlossen</summary>
        public const string Abgeschlossen = "abgeschlossen";
        /// <summary>abgebrochen</summary>
        public const string Abgebrochen = "abgebrochen";

        /// <summary>Gültige Zustände.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> Alle { get; } =
            [Laeuft, Pausiert, Abgeschlossen, Abgebrochen];

        /// <summary>Beendet = abgeschlossen oder abgebrochen.</summary>
        public static bool IstBeendet(string status)
        {
            // Ordinal comparison against the exact lowercase constants, so "Abgeschlossen", null
            // or any unknown value returns false. Those values are treated like a running or
            // paused session.
            return status == Abgeschlossen || status == Abgebrochen;
        }
    }

    /// <summary>Befüllungsart der Sitzung (Tabelle <c>forderungs_bearbeitung</c>).</summary>
    public static class ForderungsAuswahlart
    {
        /// <summary>alle_offenen — der gesamte offene Bestand.</summary>
        public const string AlleOffenen = "alle_offenen";
        /// <summary>kunde — alle offenen Forderungen eines Kunden.</summary>
        public const string Kunde = "kunde";
        /// <summary>rechnungen — eine gewählte Teilmenge.</summary>
        public const string Rechnungen = "rechnungen";

        /// <summary>Gültige Besetzungsarten.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> Alle { get; } =
            [AlleOffenen, Kunde, Rechnungen];
    }
}
