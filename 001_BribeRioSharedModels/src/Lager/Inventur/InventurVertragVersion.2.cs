using System.Globalization;

namespace BribeRio.SharedModels.Lager.Inventur
{
    /// <summary>
    /// Die Fassung des mobilen Vertrags für die Inventur (W-1ef). Client und
    /// Rechner sprechen sie hier aus, damit es nur eine Fassung gibt.
    /// </summary>
    public static class InventurVertragVersion
    {
        /// <summary>Die Fassung, die dieses Bündel spricht.</summary>
        public const int Aktuell = 1;

        /// <summary>Die älteste Fassung, die der Rechner noch versteht.</summary>
        public const int Mindestens = 1;

        /// <summary>
        /// Der Kopf, in dem Client und Rechner ihre Fassung melden.
        /// </summary>
        public const string Kopf = "X-BribeRio-InventurVertrag";

        /// <summary>
        /// Liest die vom Client gemeldete Fassung. Fehlt der Kopf oder ist er
        /// unlesbar oder nicht positiv, gilt die kleinste.
        /// </summary>
        public static int Lies(string? kopfwert)
            => string.IsNullOrWhiteSpace(kopfwert)
               || !int.TryParse(kopfwert.Trim(),
                      NumberStyles.Integer, CultureInfo.InvariantCulture, out var fassung)
               || fassung <= 0
                   ? 1
                   : fassung;

        /// <summary>
        /// Prüft den gemeldeten Wert gegen die gesprochene Fassung.
        ///
        /// <para>Bewusst als Ergebnis statt als geworfene Ausnahme: beide Seiten
        /// melden den Befund auf ihre Weise, befinden aber dasselbe.</para>
        /// </summary>
        public static VertragsPruefung Pruefe(string? kopfwert)
        {
            // Missing, blank, non-numeric, zero or negative header values all become 1, so an old
            // client that sends no header is treated as version 1.
            var fassung = Lies(kopfwert);

            // Lies never returns less than 1, so this refusal can only occur once Mindestens is
            // raised above 1.
            if (fassung < Mindestens)
                return new VertragsPruefung(false,
                    $"Diese BribeRio-Installation spricht die Fassung {fassung} der mobilen "
                    + $"Inventur; der Server erwartet mindestens {Mindestens}. Bitte aktualisieren "
                    + "Sie BribeRio und starten Sie den Abgleich erneut.");

            // A client newer than the server is refused rather than served in an older version;
            // for example header "2" against Aktuell 1 fails here.
            if (fassung > Aktuell)
                return new VertragsPruefung(false,
                    $"Diese BribeRio-Installation spricht die Fassung {fassung} der mobilen "
                    + $"Inventur, der Server erst {Aktuell}. Der Server wird gerade aktualisiert — "
                    + "versuchen Sie es in einigen Minuten noch einmal.");

            // Only values from Mindestens to Aktuell inclusive reach this point, currently just 1.
            return VertragsPruefung.Ok;
        }
    }
}
