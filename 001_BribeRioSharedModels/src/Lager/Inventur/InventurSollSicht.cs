using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Regel der blind erfassten Inventur: Der Soll-Bestand ist sichtbar, wenn nicht blind
/// gezählt wird oder das Recht zur Soll-Sicht vorliegt. Zur Prüfung und in jedem
/// Endzustand ist die Sicht immer frei, weil Abweichungen und Freigabe den Vergleich
/// brauchen.
/// </summary>
public static class InventurSollSicht
{
    public static bool DarfSollSehen(bool blindzaehlung, InventurStatus status, bool rechtSollSehen)
    {
        // Non-short-circuit | on two plain bools gives the same result as ||; the rights flag
        // alone makes the target visible in every status.
        return !blindzaehlung | rechtSollSehen
            || status == InventurStatus.ZurPruefung
            || InventurStatusMaschine.IstEndzustand(status);
    }
}
