using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Das Ergebnis eines versuchten Schritts.
/// 
/// <para>Neben dem <c>bool</c> liefert es den Grund einer Ablehnung und den
/// Status, in dem die Inventur danach steht.</para>
/// </summary>
public sealed record InventurUebergangErgebnis(
    bool Erlaubt,
    string? Grund,
    InventurStatus Ziel)
{
    /// <summary>
    /// Success carries the new status in Ziel and never a reason.
    /// </summary>
    public static InventurUebergangErgebnis Ok(InventurStatus ziel)
        => new(true, null, ziel);

    /// <summary>
    /// A refusal puts the unchanged status into Ziel, so callers can read Ziel whatever the
    /// outcome.
    /// </summary>
    public static InventurUebergangErgebnis Nein(InventurStatus bleibt, string grund)
        => new(false, grund, bleibt);
}

/// <summary>
/// Die Übergangstabelle der Warenaufnahme.
/// </summary>
public static class InventurStatusMaschine
{
    /// <summary>
    /// Abgeschlossen and Storniert are terminal: Pruefe refuses every step from them.
    /// </summary>
    public static bool IstEndzustand(InventurStatus status)
        => status is InventurStatus.Abgeschlossen or InventurStatus.Storniert;

    /// <summary>
    /// Gezählt werden darf in einer offenen, laufenden oder zur Prüfung
    /// liegenden Inventur.
    /// </summary>
    public static bool DarfGezaehltWerden(InventurStatus status)
        => status is InventurStatus.Offen
                  or InventurStatus.InBearbeitung or InventurStatus.ZurPruefung;

    /// <summary>
    /// Die Positionsauswahl darf nur im Entwurf geändert werden.
    /// </summary>
    public static bool DarfPositionsauswahlGeaendertWerden(InventurStatus status)
        => status == InventurStatus.Entwurf;

    /// <summary>
    /// Artikel dürfen aufgenommen werden, solange gezählt werden darf, und
    /// zusätzlich im Entwurf.
    /// </summary>
    public static bool DarfArtikelAufgenommenWerden(InventurStatus status)
        => DarfGezaehltWerden(status) || status == InventurStatus.Entwurf;

    /// <summary>
    /// Pruefe only judges a step; it changes nothing, and the caller applies Ziel.
    /// </summary>
    public static InventurUebergangErgebnis Pruefe(InventurStatus aktuell, InventurSchritt schritt)
    {
        // This check must come before the switch, because Stornieren below is allowed without a
        // condition and would otherwise cancel a completed count or cancel one twice.
        if (IstEndzustand(aktuell))
        {
            var abgeschlossen = aktuell == InventurStatus.Abgeschlossen ? "abgeschlossen" : "storniert";
            return InventurUebergangErgebnis.Nein(aktuell,
                $"Die Inventur ist bereits {abgeschlossen} und kann nicht mehr verändert werden.");
        }

        // Only the first count moves Offen to InBearbeitung. Counting during ZurPruefung is
        // allowed and keeps that status. Zurueckweisen goes back to InBearbeitung, not Offen.
        // Abschliessen is reached only through ZurPruefung.
        return schritt switch
        {
            InventurSchritt.Starten => aktuell == InventurStatus.Entwurf
                ? InventurUebergangErgebnis.Ok(InventurStatus.Offen)
                : InventurUebergangErgebnis.Nein(aktuell,
                    "Nur eine Inventur im Entwurf kann gestartet werden."),

            InventurSchritt.Zaehlen => DarfGezaehltWerden(aktuell)
                ? InventurUebergangErgebnis.Ok(
                    aktuell == InventurStatus.Offen ? InventurStatus.InBearbeitung : aktuell)
                : InventurUebergangErgebnis.Nein(aktuell,
                    "In diesem Status kann nicht gezählt werden. Die Inventur muss zuerst gestartet werden."),

            InventurSchritt.ZurPruefungGeben => aktuell switch
            {
                InventurStatus.ZurPruefung => InventurUebergangErgebnis.Nein(aktuell,
                    "Die Inventur liegt bereits zur Prüfung."),
                InventurStatus.Offen or InventurStatus.InBearbeitung
                    => InventurUebergangErgebnis.Ok(InventurStatus.ZurPruefung),
                _ => InventurUebergangErgebnis.Nein(aktuell,
                    "Nur eine laufende Inventur kann zur Prüfung gegeben werden."),
            },

            InventurSchritt.Zurueckweisen => aktuell == InventurStatus.ZurPruefung
                ? InventurUebergangErgebnis.Ok(InventurStatus.InBearbeitung)
                : InventurUebergangErgebnis.Nein(aktuell,
                    "Zurückgeben ist nur möglich, solange die Inventur zur Prüfung liegt."),

            InventurSchritt.Abschliessen => aktuell == InventurStatus.ZurPruefung
                ? InventurUebergangErgebnis.Ok(InventurStatus.Abgeschlossen)
                : InventurUebergangErgebnis.Nein(aktuell,
                    "Die Inventur muss zuerst zur Prüfung freigegeben werden, bevor sie abgeschlossen werden kann."),

            // Stornieren ist in jedem nicht abgeschlossenen Status zulässig.
            InventurSchritt.Stornieren => InventurUebergangErgebnis.Ok(InventurStatus.Storniert),

            _ => InventurUebergangErgebnis.Nein(aktuell, $"Unbekannter Schritt: {schritt}"),
        };
    }

    /// <summary>
    /// Alle Schritte, die vom aktuellen Status aus gehen.
    /// </summary>
    public static IReadOnlyList<InventurSchritt> ErlaubteSchritte(InventurStatus aktuell)
        => Enum.GetValues<InventurSchritt>()
            .Where(s => Pruefe(aktuell, s).Erlaubt)
            .ToList();
}
