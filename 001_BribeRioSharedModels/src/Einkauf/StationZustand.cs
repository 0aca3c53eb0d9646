namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Bearbeitungszustand einer Warenannahme-Station.
/// Offen bedeutet, dass die Lieferung in diese Station noch gehört.
/// Aktuell bedeutet, dass sie dort aufgelegt und geprüft wird.
/// </summary>
public enum StationZustand
{
    /// <summary>
    /// Numeric order is not process order: Aktuell is 2 although it comes before Erledigt in the
    /// flow.
    /// </summary>
    Offen = 0,
    Erledigt = 1,
    Aktuell = 2,
}
