namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Typ eines Kalender-Ereignisses. Eintraege gelten auf EINEM gemeinsamen Kalender fuer alle
/// und werden ueber den Typ gefiltert. Die Werte sind fest vergeben und werden nie umsortiert.
/// </summary>
public enum CalendarEventTyp
{
    // --- Benutzerwaehlbare Kalendereinträge ---

    Termin = 0,
    /// <summary>
    /// Values 0 to 1 are the only types users can choose; the higher ranges are set by modules.
    /// </summary>
    Kundentermin = 1,

    // --- Zahlungs- und Angebots-Erinnerungen ---

    RechnungFaellig = 10,
    /// <summary>
    /// Payment and quote reminders occupy the 10 range.
    /// </summary>
    SkontoFrist = 11,
    Mahnfrist = 12,
    AngebotNachfass = 13,

    // --- Material- und Versandmodul ---

    Lieferung = 20,
    /// <summary>
    /// Material and shipping types occupy the 20 range.
    /// </summary>
    Versand = 21,
    Wartung = 22,
    /// <summary>
    /// Erinnerung and Auftrag each use their own decade.
    /// </summary>
    Erinnerung = 30,
    Auftrag = 40,

    // --- Abwesenheit ---

    Urlaub = 50,
    /// <summary>
    /// Absence-related types are calendar entries here, distinct from the approved absence records.
    /// </summary>
    Krankheit = 51,
    Abwesenheit = 52,
    Schulung = 53,
    Aussendienst = 54,

    /// <summary>
    /// Aufgabe opens the 60 range.
    /// </summary>
    Aufgabe = 60,

    Geburtstag = 70,
    MeldeFrist = 80,
}
