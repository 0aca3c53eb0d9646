/*
 * Turns a recovery state and the feed check result into ready-to-show texts, display kinds and
 * button switches for the management view, using localized keys under one shared prefix. Berechne
 * splits three ways: no state yet, recovery not installed, and installed. In each branch the feed
 * result decides the status text, while a rejected feed adds a warning hint. Groesse formats byte
 * counts for the offer text, and Satz merges the collected hints into one sentence or null.
 */
using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Services;

/// <summary>
/// Fertige Anzeige-Bausteine der Verwaltung für die Recovery-Umgebung — alle Schlüssel liegen
/// im Abschnitt „Verwaltung.Recovery.“ der Sprachdateien. So bleibt die Ansicht selbst ohne eigene Bedingungen
/// und prüfbar: die Entscheidung wird einmal getroffen, hier, und gelesen.
/// </summary>
public sealed record RecoveryAnzeigeTexte(
    string Pille,
    AnzeigeArt PillenArt,
    string Status,
    string? Hinweis,
    AnzeigeArt HinweisArt,
    bool Installieren,
    bool Starten,
    bool Aktualisieren,
    string AktualisierenText,
    bool Entfernen,
    bool Webseite);

public static class RecoveryAnzeige
{
    /// <summary>
    /// Every key built in this class starts with this prefix, e.g. V + "Status.Offline".
    /// </summary>
    private const string V = "Verwaltung.Recovery.";

    public static RecoveryAnzeigeTexte Berechne(RecoveryStand? stand, InstallerSprache s)
    {
        // With no state yet, all actions stay off and only the "being checked" texts appear.
        if (stand == null)
            return new RecoveryAnzeigeTexte(s.T(V + "Pille.WirdGeprueft"), AnzeigeArt.Neutral,
                s.T(V + "Status.WirdGeprueft"), null, AnzeigeArt.Neutral,
                false, false, false, "", false, false);

        var f = stand.Feed;
        // feed is non-null only when the result is Bereit and carries a feed, so later checks on
        // feed also imply a ready feed.
        var feed = f.IstBereit ? f.Feed : null;

        var teile = new List<string>();
        var hinweisArt = AnzeigeArt.Neutral;
        if (f.Lage == RecoveryFeedLage.Abgelehnt)
        {
            // A rejection without a reason falls back to the content reason, so the reason key
            // always resolves to "Grund.<code>".
            teile.Add(s.F(V + "Hinweis.Abgelehnt",
                s.T(V + "Grund." + (f.Grund ?? RecoveryFeedLeser.Gruende.Inhalt))));
            hinweisArt = AnzeigeArt.Warnung;
        }

        if (!stand.Installiert)
        {
            // An Abgelehnt feed drops to the default "not installed" text; its reason shows only
            // in the hint.
            var status = f.Lage switch
            {
                RecoveryFeedLage.Bereit when feed != null => s.F(V + "Status.Angebot",
                                                                 feed.Anzeigename, Groesse(feed.Groesse, s)),
                RecoveryFeedLage.FehltNoch => s.T(V + "Status.FehltNoch"),
                RecoveryFeedLage.Offline => s.T(V + "Status.Offline"),
                RecoveryFeedLage.NichtGeprueft => s.T(V + "Status.Fragt"),
                _ => s.T(V + "Status.NichtInstalliert"),
            };

            // Mit bereitem Feed lässt sich installieren; ohne bleibt nur die Webseite.
            return new RecoveryAnzeigeTexte(
                s.T(V + "Pille.NichtInstalliert"), AnzeigeArt.Neutral,
                status, Satz(teile), hinweisArt,
                Installieren: feed != null, Starten: false, Aktualisieren: false, "",
                Entfernen: stand.ResteDa, Webseite: feed == null);
        }

        // When the feed describes the installed version, its display name is reused; otherwise the
        // installed version is formatted, or "unknown" when it is missing.
        var fassung = feed != null && RecoveryFassung.IstGleich(feed.Fassung, stand.Fassung)
            ? feed.Anzeigename
            : stand.Fassung == null
                ? s.T(V + "Fassung.Unbekannt")
                : RecoveryFassung.Anzeige(stand.Fassung);

        var update = stand.UpdateVerfuegbar;
        var status2 = update
            ? s.F(V + "Status.Update", fassung, feed.Anzeigename)
            : f.Lage == RecoveryFeedLage.Bereit
                ? s.F(V + "Status.Aktuell", fassung)
                : f.Lage == RecoveryFeedLage.FehltNoch
                    ? s.F(V + "Status.InstalliertOhneFeed", fassung)
                    : s.F(V + "Status.Installiert", fassung);

        // Läuft die Umgebung, steht dieser Hinweis an erster Stelle.
        if (stand.Laeuft)
            teile.Insert(0, s.T(V + "Hinweis.Laeuft"));

        return new RecoveryAnzeigeTexte(
            Pille: update ? s.T(V + "Pille.Update") : fassung,
            PillenArt: update ? AnzeigeArt.Warnung : AnzeigeArt.Primaer,
            Status: status2,
            Hinweis: Satz(teile),
            HinweisArt: hinweisArt,
            Installieren: false,
            Starten: true,
            Aktualisieren: update,
            AktualisierenText: update ? s.F(V + "Knopf.Aktualisieren", feed.Anzeigename) : "",
            Entfernen: true,
            Webseite: f.Lage == RecoveryFeedLage.FehltNoch);
    }

    /// <summary>
    /// Divides by 1,048,576 and keeps one decimal in the chosen culture, e.g. 52,428,800 bytes
    /// gives "50.0 MB" ("50,0 MB" in German).
    /// </summary>
    public static string Groesse(long bytes, InstallerSprache s)
        => (bytes / (1024.0 * 1024.0)).ToString("0.0", s.Kultur) + " MB";

    /// <summary>
    /// Returns null for no hints, so the hint area stays empty instead of showing a blank string.
    /// </summary>
    private static string? Satz(List<string> teile) => teile.Count == 0 ? null : string.Join(" ", teile);
}
