/*
 * Holds the filters for the employee evaluation. Jahr defaults to the current year when the object
 * is built, Monat null selects the whole year, and the other filters are optional.
 */
namespace BribeRio.SharedModels.HrAuswertung;

/// <summary>
/// Filterparameter der Mitarbeiterauswertung.
/// </summary>
public class AuswertungFilter
{
    public int Jahr { get; set; } = DateTime.Now.Year;
    /// <summary>Null = Gesamtjahr; 1–12 = Kalendermonat.</summary>
    public int? Monat { get; set; }
    public int? MitarbeiterId { get; set; }
    public string? Abteilung { get; set; }
    public string? Position { get; set; }
}
