using System;

namespace BribeRio.SharedModels;

/// <summary>
/// Zahlungs- und Skonto-Sicht auf ein Einkaufsbeleg.
/// </summary>
public sealed class BelegZahlungsfrist
{
    /// <summary>
    /// Referenz auf <c>einkauf_bestellung.id</c> (nullabel).
    /// </summary>
    public int? EinkaufBestellungId { get; set; }

    public DateTime FaelligAm { get; set; }
    /// <summary>
    /// DateTime.MinValue counts as unset and yields no SkontoBisDatum. Otherwise, with both Skonto
    /// values above zero, the date part plus SkontoTage is the deadline, e.g. day 3 plus 14 gives
    /// day 17.
    /// </summary>
    public DateTime Rechnungsdatum { get; set; }
    public decimal? SkontoProzent { get; set; }
    public int? SkontoTage { get; set; }
    public decimal OffenerBetrag { get; set; }
    public bool Bezahlt { get; set; }
    public bool IstStorniert { get; set; }

    /// <summary>
    /// Zahlung mit Skonto bis zu diesem Datum möglich.
    /// </summary>
    public DateTime? SkontoBisDatum =>
        SkontoProzent is > 0 && SkontoTage is > 0 && Rechnungsdatum != DateTime.MinValue
            ? Rechnungsdatum.Date.AddDays(SkontoTage.Value)
            : null;
}
