namespace BribeRio.SharedModels.Eingang;

using System;

/// <summary>Filter für Eingangsvorgänge. BisUtc ist im Archivmodus inklusiv.</summary>
public sealed class EingangFilter
{
    public string? Suchtext { get; init; }

    public EingangsvorgangStatus? Status { get; init; }

    public int? ReparaturId { get; init; }

    public int? KundeId { get; init; }

    public string? Sendungsnummer { get; init; }

    public DateTime? VonUtc { get; init; }

    public DateTime? BisUtc { get; init; }

    public bool BisUtcExklusiv { get; init; }

    /// <summary>
    /// Liefert den SQL-kompatiblen höchsten UTC-Wert eines inklusiven Tages- oder Minutenbereichs.
    /// PostgreSQL speichert timestamptz mit Mikrosekunden; deshalb wird der SQL-Praedikatwert 
    /// bewusst auf Mikrosekundenpraezision abgesenkt, damit Datensaetze mit Ticks aus dem
    /// folgenden 100-Nanosekunden-Intervall nicht aus dem Archivfilter fallen.
    /// </summary>
    public DateTime? HoleInklusiveBisUtcFuerMikrosekunden()
    {
        if (!BisUtcExklusiv || BisUtc is null)
        {
            return BisUtc;
        }

        var ticks = BisUtc.Value.Ticks;
        // Zero ticks is DateTime.MinValue; subtracting one tick would give a negative value, so it
        // is rejected.
        if (ticks == 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(BisUtc));
        }

        // Exclusive bound minus one tick, floored to whole microseconds (10 ticks): an exclusive
        // 00:00:00 becomes 23:59:59.999999 of the previous day.
        return new DateTime((ticks - 1) / 10L * 10L, DateTimeKind.Utc);
    }

    public int Limit { get; init; } = 100;

    public int Offset { get; init; }

    public bool NurAktiv { get; init; } = true;

    public void Validiere()
    {
        EingangRepositoryVertrag.PruefePagination(Limit, Offset);
        EingangRepositoryVertrag.PruefeUtc(VonUtc, nameof(VonUtc));
        EingangRepositoryVertrag.PruefeUtc(BisUtc, nameof(BisUtc));
        // Equal bounds are rejected too, so an empty range never reaches the query.
        if (VonUtc is not null && BisUtc is not null && BisUtc <= VonUtc)
        {
            throw new ArgumentException("BisUtc muss nach VonUtc liegen.");
        }
    }
}
