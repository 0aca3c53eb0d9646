/*
 * Holds a document's due date, open amount, payment and cancellation flags and discount terms, and
 * derives the end of the discount window from the invoice date plus the discount days.
 */
using System;

namespace BribeRio.SharedModels;

/// <summary>Fälligkeit/Skonto aus den Belegkopf-Feldern, ohne DB-Aufruf.</summary>
public sealed class BelegZahlungsfrist
{
    public int? EinkaufBestellungId { get; set; }

    public DateTime FaelligAm { get; set; }

    public DateTime Rechnungsdatum { get; set; }

    public decimal? SkontoProzent { get; set; }

    public int? SkontoTage { get; set; }

    public decimal OffenerBetrag { get; set; }

    public bool Bezahlt { get; set; }

    public bool IstStorniert { get; set; }

    /// <summary>Datum des Skontofensters (Rechnungsdatum + Skonto-Tage); null wenn keines.</summary>
    public DateTime? SkontoBisDatum
    {
        get
        {
            // A null percent or day count fails the pattern just like zero, so missing or
            // non-positive terms, or an unset invoice date, give no window.
            if (SkontoProzent is not > 0m || SkontoTage is not > 0 || Rechnungsdatum == DateTime.MinValue)
                return null;
            // Date drops the time of day, so the window ends at a calendar day.
            return Rechnungsdatum.Date.AddDays(SkontoTage.Value);
        }
    }
}
