using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Ergebnis/Grund, warum ein Service-Auftrag abgeschlossen wird. Hinterlegt in
/// Werkstatt-Einstellungen den Beleg-Text, mit dem der Artikel auf ein
/// Ersatzteil-Bestellkonto gebucht wird (Plan §11: „ohne Erfolg“, „Ausschuss“ …).
/// Persistenz als String (<see cref="JsonStringEnumConverter"/> im LagerModellsAgent).
/// </summary>
public enum ServiceAuftragAbschlussErgebnis
{
    /// <summary>Kein Ersatzteil-Bestellkonto-Beleg — Standard-Terminal-Abschluss.</summary>
    [Description("—")]
    Keines,

    /// <summary>
    /// Keines is 0, so a default or unset value means "no booking record". It shows the dash text.
    /// </summary>
    [Description("Erfolgreich repariert")]
    ErfolgreichRepariert,

    [Description("Ohne Erfolg")]
    OhneErfolg,

    /// <summary>
    /// Pausiert is also a result value here, separate from the repair status of the same name.
    /// </summary>
    [Description("Pausiert")]
    Pausiert,

    [Description("Ausschuss")]
    Ausschuss
}
