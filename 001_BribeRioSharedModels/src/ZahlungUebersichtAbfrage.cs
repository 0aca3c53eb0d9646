/*
 * Three data shapes: an immutable query record carrying nullable filters, flags and a sort choice,
 * and two mutable classes holding a result's rows, optional KPI and optional groups.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels;

/// <summary>
/// As a sealed record with init-only properties, equal queries compare equal, and changes need a
/// with-expression copy.
/// </summary>
public sealed record ZahlungUebersichtAbfrage
{
    public DateTime? Von { get; init; }
    public DateTime? Bis { get; init; }
    public string? Suchtext { get; init; }
    public string? Quelle { get; init; }
    public string? Zahlungsart { get; init; }
    public bool OhneZahlungsart { get; init; }
    public int? BankverbindungId { get; init; }
    public int? PaypalKontoId { get; init; }
    public bool OhneKonto { get; init; }
    public Guid? UserId { get; init; }
    public string? Status { get; init; }
    public ZahlungUebersichtSortierung Sortierung { get; init; }
    public bool Aufsteigend { get; init; }
}

public sealed class ZahlungUebersichtGruppe
{
    public string? Zahlungsart { get; set; }
    public int? BankverbindungId { get; set; }
    public int? PaypalKontoId { get; set; }
    public int Anzahl { get; set; }
    public decimal Summe { get; set; }
}

public sealed class ZahlungUebersichtErgebnis
{
    /// <summary>
    /// Starts as an empty list, so rows are never null, while Kpi and Gruppen stay null until set.
    /// </summary>
    public List<ZahlungseingangUebersichtItem> Zeilen { get; set; } = new();
    public ZahlungseingangUebersichtKpi? Kpi { get; set; }
    public List<ZahlungUebersichtGruppe>? Gruppen { get; set; }
}
