namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Hörzustand einer Warenannahme-Station.
/// Der Server darf diesen Wert festlegen. Darstellung und Wiedergabe bleiben
/// Sache der Stationen; Benutzerlautstärke und -stummschaltung bleiben lokal.
/// </summary>
public enum StationTon
{
    /// <summary>
    /// Zero makes Normal the default when the server has set nothing; the numbers are not ordered
    /// by urgency, so compare by name, not magnitude.
    /// </summary>
    Normal = 0,
    Alarm = 1,
    Warnung = 2,
    Erledigt = 3,
    Aus = 4,
    Akzent = 5,
    Gruen = 6,
    Neutral = 7,
    Rot = 8,
}
