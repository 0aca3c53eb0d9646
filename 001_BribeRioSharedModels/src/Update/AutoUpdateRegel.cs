namespace BribeRio.SharedModels.Update
{
    /// <summary>
    /// Die Lage, aus der sich die Startentscheidung ergibt. Reine Daten - keine Datei, keine Uhr,
    /// keine Registry. Wer das Gesetz braucht, baut die Lage aus allem, was sie anzeigt.
    /// </summary>
    /// <param name="OptionAn">Hinweisdatei <c>auto_update</c> vorhanden.</param>
    /// <param name="Installiert">Version der laufenden Kopie.</param>
    /// <param name="FeedVersion">Version laut geprüftem Feed.</param>
    /// <param name="FeedUrl">Fundstelle des Pakets.</param>
    /// <param name="LaeuftAusInstallationsordner">Sonst ist es Entwicklung, Test und fremde Kopie.</param>
    /// <param name="Sonderstart">Watcher, Updater, Installer, Bereinigung, Cleanup, Start direkt, anderes Manifest.</param>
    /// <param name="AndereInstanzLaeuft">Eine unterstützte Kopie arbeitet gerade.</param>
    /// <param name="GesperrteVersion">Version, die ein früherer Versuch wegen Prüfsumme verworfen hat. Leer: keine.</param>
    /// <param name="BereitVersion">Version eines bereits heruntergeladenen Pakets. Leer: keines.</param>
    /// <param name="FeedHatPruefsumme">Der Feed nennt eine plausible SHA 256.</param>
    public sealed record AutoUpdateLage(
        bool OptionAn,
        string Installiert,
        string FeedVersion,
        string FeedUrl,
        bool LaeuftAusInstallationsordner,
        bool Sonderstart,
        bool AndereInstanzLaeuft,
        string GesperrteVersion,
        string BereitVersion,
        bool FeedHatPruefsumme);

    /// <summary>
    /// Die Startentscheidung als reine Regel, ohne Datei, Uhr und Prozess.
    /// </summary>
    public static class AutoUpdateRegel
    {
        /// <summary>
        /// Die Version, die ein früherer Start wegen ungültiger Prüfsumme verworfen hat.
        /// Sie bleibt nur gesperrt, solange sie neuer ist als die installierte Version.
        /// </summary>
        public static string? GesperrtNachStart(string? letzterVersuch, string installiert)
            => string.IsNullOrWhiteSpace(letzterVersuch)
               || !VersionsVergleich.IstNeuer(letzterVersuch, installiert)
                ? null
                : letzterVersuch;

        /// <summary>
        /// Order matters: nothing unless the feed is newer, then every precondition for automatic
        /// action, then the blocked version. The blocked check comes before the ready check, so a
        /// package rejected for its checksum is never installed.
        /// </summary>
        public static AutoUpdateEntscheidung Entscheide(AutoUpdateLage lage)
        {
            if (string.IsNullOrWhiteSpace(lage.FeedUrl)
                || !VersionsVergleich.IstNeuer(lage.FeedVersion, lage.Installiert))
            {
                return AutoUpdateEntscheidung.Nichts;
            }

            // A missing precondition still shows the newer version, but nothing is downloaded or
            // installed.
            if (!lage.OptionAn
                || lage.Sonderstart
                || !lage.LaeuftAusInstallationsordner
                || !UpdateQuelle.IstErlaubt(lage.FeedUrl)
                || !lage.FeedHatPruefsumme)
            {
                return AutoUpdateEntscheidung.NurAnzeigen;
            }

            if (VersionsVergleich.IstGleich(lage.GesperrteVersion, lage.FeedVersion))
            {
                return AutoUpdateEntscheidung.NurAnzeigen;
            }

            if (VersionsVergleich.IstGleich(lage.BereitVersion, lage.FeedVersion))
            {
                // A downloaded package waits while another instance runs; it is only shown, not
                // downloaded again.
                return !lage.AndereInstanzLaeuft
                    ? AutoUpdateEntscheidung.JetztInstallieren
                    : AutoUpdateEntscheidung.NurAnzeigen;
            }

            // Reached only when the feed is newer, every precondition holds, and the version is
            // neither blocked nor ready.
            return AutoUpdateEntscheidung.ImHintergrundLaden;
        }
    }
}
