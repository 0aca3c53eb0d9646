using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Services;

/// <summary>
/// Die Anzeigetexte des GUARD-Schilds für Pille, Status, Hinweis und die Knöpfe Installieren, Starten, Aktualisieren und Entfernen.
/// </summary>
public sealed record GuardAnzeigeTexte(string Pille, AnzeigeArt PillenArt, string Status, string? Hinweis, AnzeigeArt HinweisArt,
    bool Installieren, bool Starten, bool Aktualisieren, string AktualisierenText, bool Entfernen);

/// <summary>Die Abbildung eines Schild-Standes in die Anzeige-Texte.</summary>
public static class GuardAnzeige
{
    private const string V = "Verwaltung.Guard.";

    /// <summary>
    /// Die Texte des Schilds. Ohne Stand läuft gerade die Prüfung. Ohne Installation entscheidet das Angebot des Feeds über den Status und den Knopf Installieren.
    /// Mit Installation steht die Fassung in der Pille, bei einem verfügbaren Update ersetzt durch den Update-Hinweis mit dem Knopf Aktualisieren.
    /// Ein abgelehnter Feed schreibt seinen Grund als Warnung in den Hinweis.
    /// </summary>
    public static GuardAnzeigeTexte Berechne(GuardStand? stand, BribeRio.Installer.Localization.InstallerSprache s)
    {
        // While the check runs, every button is off.
        if (stand is null)
            return new GuardAnzeigeTexte(s.T(V + "Pille.WirdGeprueft"), AnzeigeArt.Neutral, s.T(V + "Status.WirdGeprueft"), null, AnzeigeArt.Neutral, false, false, false, "", false);

        var ergebnis = stand.Feed;
        // The offer is only used when the feed is ready; the other states leave it null.
        var feed = ergebnis.IstBereit ? ergebnis.Feed : null;
        var hinweise = new List<string>();
        var hinweisArt = AnzeigeArt.Neutral;
        // A rejection without a reason falls back to the "inhalt" reason text. Only a rejection
        // makes the hint a warning.
        if (ergebnis.Lage == GuardFeedLage.Abgelehnt) { hinweise.Add(s.F(V + "Hinweis.Abgelehnt", s.T(V + $"Grund.{ergebnis.Grund ?? "inhalt"}"))); hinweisArt = AnzeigeArt.Warnung; }

        if (!stand.Installiert)
        {
            //   Das Angebot nennt seinen Anzeigenamen und seine Größe.
            var status = ergebnis.Lage switch
            {
                GuardFeedLage.Bereit when feed is not null => s.F(V + "Status.Angebot", feed.Anzeigename, Groesse(feed.Groesse, s)),
                GuardFeedLage.FehltNoch => s.T(V + "Status.FehltNoch"),
                GuardFeedLage.Offline => s.T(V + "Status.Offline"),
                GuardFeedLage.NichtGeprueft => s.T(V + "Status.Fragt"),
                _ => s.T(V + "Status.NichtInstalliert"),
            };
            // Install needs an offer. Remove is offered without an installation only when
            // leftovers remain.
            return new(s.T(V + "Pille.NichtInstalliert"), AnzeigeArt.Neutral, status, HinweisSatz(hinweise), hinweisArt,
                feed is not null, false, false, "", stand.ResteDa);
        }

        //   Gleicht die installierte Fassung dem Angebot, zeigt der Schild dessen Anzeigenamen, sonst die gelesene Fassung
        //   oder, wenn sie sich nicht lesen lässt, den Text für eine unbekannte Fassung.
        string anzeige;
        if (feed is not null && ProgrammFassung.IstGleich(feed.Fassung, stand.Fassung))
            anzeige = feed.Anzeigename;
        else
            anzeige = ProgrammFassung.Lies(stand.Fassung) is null ? s.T(V + "Fassung.Unbekannt") : ProgrammFassung.Anzeige(stand.Fassung);
        // An update reads the offer's display name, so it expects a ready feed.
        var update = stand.UpdateVerfuegbar;
        // Without a ready feed the text says only "installed", since it cannot claim the installed
        // version is current.
        var status2 = update
            ? s.F(V + "Status.Update", anzeige, feed.Anzeigename)
            : ergebnis.Lage == GuardFeedLage.Bereit ? s.F(V + "Status.Aktuell", anzeige) : s.F(V + "Status.Installiert", anzeige);

        //   Ein laufender Vorgang steht vorn im Hinweis.
        if (stand.Laeuft) hinweise.Insert(0, s.T(V + "Hinweis.Laeuft"));

        // When installed, Start and Remove are always on and Install is off. The running hint
        // keeps the hint style set by the rejection.
        return new(
            update ? s.T(V + "Pille.Update") : anzeige,
            update ? AnzeigeArt.Warnung : AnzeigeArt.Erfolg,
            status2, HinweisSatz(hinweise), hinweisArt,
            false, true, update,
            update ? s.F(V + "Knopf.Aktualisieren", feed.Anzeigename) : "",
            true);
    }

    /// <summary>Eine Byte-Zahl als Megabyte mit einer Stelle, auf der Sprache des Ausgabestandes.</summary>
    public static string Groesse(long bytes, BribeRio.Installer.Localization.InstallerSprache s) => ((bytes) / 1048576.0).ToString("0.0", s.Kultur) + " MB";

    /// <summary>Die Hinweiszeile: die Teile in ihrer Reihenfolge mit Leerzeichen verbunden, ohne Teile gibt sie nichts.</summary>
    private static string? HinweisSatz(List<string> teile) => teile.Count == 0 ? null : string.Join(" ", teile);
}
