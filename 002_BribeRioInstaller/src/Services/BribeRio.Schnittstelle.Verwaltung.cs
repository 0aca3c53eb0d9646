using BribeRio.SharedModels;
using BribeRio.SharedModels.Update;
using System.IO.Compression;

namespace BribeRio.Installer.Services;

/// <summary>
/// Was die Kachel in der Verwaltung anzeigt.
/// </summary>
/// <param name="Pille">Die kurze Statuszeile.</param>
/// <param name="PillenArt">Die Farbe der Pille.</param>
/// <param name="Status">Die ausführliche Zeile darunter.</param>
/// <param name="Installieren"><c>true</c>, wenn die Schaltfläche „Installieren“ gilt.</param>
/// <param name="Einrichten"><c>true</c>, wenn „Einrichten“ gilt.</param>
/// <param name="Entfernen"><c>true</c>, wenn „Entfernen“ gilt.</param>
public sealed record SchnittstelleAnzeigeTexte(
    string Pille,
    AnzeigeArt PillenArt,
    string Status,
    bool Installieren,
    bool Einrichten,
    bool Entfernen);

/// <summary>
/// Übersetzt den Zustand in den Wortlaut der Kachel.
/// </summary>
public static class SchnittstelleAnzeige
{
    /// <summary>
    /// Prefix of every text key, e.g. "Verwaltung.Schnittstelle.Pille.Laeuft".
    /// </summary>
    private const string V = "Verwaltung.Schnittstelle.";

    /// <summary>
    /// Berechnet die Pille, den Status und die Schaltflächen.
    /// </summary>
    /// <param name="stand">Der gelesene Zustand; <c>null</c> zeigt „wird geprüft“.</param>
    /// <param name="ordner">Der Pfad des Programmordners, für den Fehlerhinweis.</param>
    /// <param name="s">Die Oberflächensprache.</param>
    public static SchnittstelleAnzeigeTexte Berechne(
        SchnittstelleStand? stand, string ordner, Localization.InstallerSprache s)
    {
        // While the state is still being read, all three buttons stay off.
        if (stand is null)
        {
            return new(s.T($"{V}Pille.WirdGeprueft"), AnzeigeArt.Neutral,
                       s.T($"{V}Status.WirdGeprueft"),
                       false, false, false);
        }

        // A missing or blank version shows as "–" in the status lines.
        var fassung = string.IsNullOrWhiteSpace(stand.Fassung) ? "–" : stand.Fassung;
        var angebot = stand.AngebotFassung is not null;

        // The branches are ordered, and each one assumes the earlier ones did not match.
        // "Installieren" is offered only while the program is absent and the catalogue has a
        // usable offer.
        if (!stand.Installiert && !stand.DienstVorhanden)
        {
            return new(s.T($"{V}Pille.NichtInstalliert"), AnzeigeArt.Neutral,
                       angebot
                           ? s.F($"{V}Status.Angebot", stand.AngebotFassung!)
                           : s.T($"{V}Status.KeinAngebot"),
                       angebot, false, false);
        }

        if (!stand.Installiert)
        {
            // Der Dienst ist da, das Programm nicht: „Entfernen“ bleibt
            // angeboten, damit sich der Dienst aufräumen lässt.
            return new(s.T($"{V}Pille.ProgrammFehlt"), AnzeigeArt.Fehler,
                       s.F($"{V}Status.ProgrammFehlt", ordner),
                       angebot, false, true);
        }

        // The program is there but the service is not. "Einrichten" depends only on the setup
        // program being present, and "Entfernen" stays on.
        if (!stand.DienstVorhanden)
        {
            return new(s.T($"{V}Pille.NichtEingerichtet"), AnzeigeArt.Warnung,
                       s.F($"{V}Status.NichtEingerichtet", fassung, ordner),
                       false, stand.EinrichtungDa, true);
        }

        // From here on the service exists, so only its running state picks the pill colour. The
        // buttons are the same as in the branch before.
        if (!stand.DienstLaeuft)
        {
            return new(s.T($"{V}Pille.Angehalten"), AnzeigeArt.Warnung,
                       s.F($"{V}Status.Angehalten", fassung),
                       false, stand.EinrichtungDa, true);
        }

        return new(s.T($"{V}Pille.Laeuft"), AnzeigeArt.Ok,
                   s.F($"{V}Status.Laeuft", fassung),
                   false, stand.EinrichtungDa, true);
    }
}
