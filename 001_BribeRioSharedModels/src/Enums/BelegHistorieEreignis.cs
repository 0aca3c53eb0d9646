namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Fachliche Ereignisart der neutralen <c>BelegHistorie</c>. Bewusst NICHT identisch mit einem
/// Workflowstatus: Bearbeitung und Lieferfortschritt laufen parallel,
/// Abschluss ist manuell und Stornierung ist teilbar.
///
/// Werte NUR anhaengen; bestehende Werte werden nicht umbenannt, entfernt oder umsortiert.
/// </summary>
public enum BelegHistorieEreignis
{
    /// <summary>
    /// Gaps of ten allow related events to be placed later without renumbering.
    /// </summary>
    Erstellt = 0,
    BearbeitungsstatusGeaendert = 10,
    LieferfortschrittGeaendert = 20,
    Abgeschlossen = 30,
    Storniert = 40,
    StornoAufgehoben = 50,
    Teilstorniert = 60,
}
