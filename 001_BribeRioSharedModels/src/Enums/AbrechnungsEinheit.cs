using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Abrechnungseinheit an einer Position (Angebots-, Auftrags- oder Rechnungsposition).
/// Wert 0 = "Stunde" ist der Standard für Positionen ohne gesetzte Einheit.
/// Werte dürfen nur angehängt, nie umsortiert oder entfernt werden.
/// </summary>
public enum AbrechnungsEinheit
{
    /// <summary>
    /// Zero is Stunde, so any position whose unit was never set is billed by the hour.
    /// </summary>
    [Description("Stunde")]    Stunde = 0,
    [Description("Pauschal")]  Pauschal = 1,
    [Description("Tag")]       Tag = 2,
    [Description("Monat")]     Monat = 3,
    [Description("Minute")]    Minute = 4,
    [Description("Woche")]     Woche = 5,
    [Description("Jahr")]      Jahr = 6,

    /// <summary>
    /// Values from here on are quantity units rather than time units; the numbering stays
    /// continuous because stored values depend on it.
    /// </summary>
    [Description("Stück")]     Stueck = 7,
    [Description("Meter")]     Meter = 8,
    [Description("Quadratmeter")] Quadratmeter = 9,
    [Description("Kubikmeter")] Kubikmeter = 10,
    [Description("Kilometer")] Kilometer = 11,
    [Description("Kilogramm")] Kilogramm = 12,
    [Description("Gramm")]     Gramm = 13,
    [Description("Tonne")]     Tonne = 14,
    [Description("Liter")]     Liter = 15,
    [Description("Paket")]     Paket = 16,
    [Description("Palette")]   Palette = 17,
    [Description("Karton")]    Karton = 18,
}
