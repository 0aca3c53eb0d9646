/*
 * Decides whether a campaign step is allowed from the current status and which status follows it.
 * Refusals carry a readable reason. Pruefe first handles reopening, then blocks every other step
 * from the end states, then maps each remaining step to its result. ErlaubteSchritte calls Pruefe
 * once for each value of the step enum and keeps the allowed ones.
 */
namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Entscheidung der Übergangsregeln – mit Begründung statt einer nackten Zahl.
/// </summary>
public sealed record InventurKampagneUebergang(bool Erlaubt, string? Grund, InventurKampagneStatus Ziel)
{
    /// <summary>
    /// An allowed transition always has a null reason.
    /// </summary>
    public static InventurKampagneUebergang Ok(InventurKampagneStatus ziel)
        => new(true, null, ziel);

    /// <summary>
    /// On refusal, Ziel holds the unchanged status, so callers can read Ziel as the resulting
    /// status in both cases.
    /// </summary>
    public static InventurKampagneUebergang Nein(InventurKampagneStatus bleibt, string grund)
        => new(false, grund, bleibt);
}

/// <summary>
/// Die Übergangsregeln der Inventur-Kampagne.
/// </summary>
public static class InventurKampagneStatusMaschine
{
    /// <summary>Endzustände: abgeschlossen oder storniert.</summary>
    public static bool IstEndzustand(InventurKampagneStatus status)
        => status is InventurKampagneStatus.Abgeschlossen or InventurKampagneStatus.Storniert;

    public static InventurKampagneUebergang Pruefe(
        InventurKampagneStatus aktuell,
        InventurKampagneSchritt schritt)
    {
        // Das Wieder-Oeffnen wird zuerst geprueft – vom Endzustand aus, den
        // das allgemeine Schema unten sonst sofort verweigert: Nur ein
        // abgeschlossener Verlauf kehrt zurueck. Eine stornierte Kampagne
        // verlaesst den Endzustand nie wieder.
        if (schritt == InventurKampagneSchritt.WiederOeffnen)
        {
            // Example: Abgeschlossen with WiederOeffnen gives Ok(Laufend). Laufend or Storniert
            // with WiederOeffnen is refused and keeps its current status.
            return aktuell == InventurKampagneStatus.Abgeschlossen
                ? InventurKampagneUebergang.Ok(InventurKampagneStatus.Laufend)
                : InventurKampagneUebergang.Nein(aktuell,
                    "Nur eine abgeschlossene Inventur-Kampagne kann wieder "
                    + "geöffnet werden.");
        }

        // Only steps other than reopening get this far, so every such step from an end state is
        // refused.
        if (IstEndzustand(aktuell))
        {
            // Only the two end states can reach this point, so anything that is not Abgeschlossen
            // is Storniert.
            var begruendung = aktuell == InventurKampagneStatus.Abgeschlossen
                ? "abgeschlossen"
                : "storniert";
            return InventurKampagneUebergang.Nein(aktuell,
                $"Die Inventur-Kampagne ist bereits {begruendung} und kann nicht "
                + "mehr verändert werden.");
        }

        // Scope and responsibility changes keep the status. Freigeben leads to Laufend from any
        // non-end state, including Laufend itself. Abschliessen is allowed only from Laufend, and
        // Stornieren only from Vorbereitung. The default arm catches step values with no named
        // member.
        return schritt switch
        {
            InventurKampagneSchritt.UmfangAendern
                => InventurKampagneUebergang.Ok(aktuell),

            InventurKampagneSchritt.ZustaendigkeitenAendern
                => InventurKampagneUebergang.Ok(aktuell),

            InventurKampagneSchritt.Freigeben
                => InventurKampagneUebergang.Ok(InventurKampagneStatus.Laufend),

            InventurKampagneSchritt.Abschliessen
                => aktuell == InventurKampagneStatus.Laufend
                    ? InventurKampagneUebergang.Ok(InventurKampagneStatus.Abgeschlossen)
                    : InventurKampagneUebergang.Nein(aktuell,
                        "Eine Kampagne in Vorbereitung hat noch nichts gezählt. "
                        + "Zuerst Regale freigeben."),

            InventurKampagneSchritt.Stornieren
                => aktuell == InventurKampagneStatus.Vorbereitung
                    ? InventurKampagneUebergang.Ok(InventurKampagneStatus.Storniert)
                    : InventurKampagneUebergang.Nein(aktuell,
                        "Eine laufende Kampagne kann nicht storniert werden. "
                        + "Stornieren Sie stattdessen die einzelnen Sitzungen."),

            _ => InventurKampagneUebergang.Nein(aktuell, $"Unbekannter Schritt: {schritt}"),
        };
    }

    /// <summary>Welche Schritte die Kampagne in ihrem Zustand zulässt.</summary>
    public static IReadOnlyList<InventurKampagneSchritt> ErlaubteSchritte(InventurKampagneStatus aktuell)
        => Enum.GetValues<InventurKampagneSchritt>()
            .Where(s => Pruefe(aktuell, s).Erlaubt)
            .ToList();
}
