/*
 * Plain data shapes for reports on order closings. The filter holds an optional UTC time window
 * and an optional employee id. One row type carries the totals of minutes and costs for each
 * closing. A finer row type carries one work-time entry with its employee, activity, duration and
 * labour cost.
 */
using System;

namespace BribeRio.SharedModels.Auftragsabschluss;

public sealed class AuftragsabschlussAuswertungFilter
{
    public DateTime? VonUtc { get; init; }
    public DateTime? BisUtc { get; init; }
    public int? MitarbeiterId { get; init; }
}

public sealed class AuftragsabschlussAuswertungZeile
{
    public int AuftragsabschlussId { get; init; }
    public int FirmaId { get; init; }
    public int ReparaturId { get; init; }
    public int Generation { get; init; }
    public DateTime FreigegebenAmUtc { get; init; }
    public string Auftragsart { get; init; } = "";
    public string ObjektName { get; init; } = "";
    public int Arbeitsminuten { get; init; }
    public decimal Arbeitskosten { get; init; }
    /// <summary>
    /// The material cost is nullable and has its own completeness flag below; nothing in this type
    /// ties the two values together.
    /// </summary>
    public decimal? Materialkosten { get; init; }
    public bool MaterialkostenVollstaendig { get; init; }
}

public sealed class AuftragsabschlussArbeitszeitAuswertungZeile
{
    public int AuftragsabschlussId { get; init; }
    public int FirmaId { get; init; }
    public int ReparaturId { get; init; }
    public int Generation { get; init; }
    public DateTime FreigegebenAmUtc { get; init; }
    public string Auftragsart { get; init; } = "";
    public string ObjektName { get; init; } = "";
    /// <summary>
    /// The employee id is nullable, while the name string beside it defaults to empty rather than
    /// null.
    /// </summary>
    public int? MitarbeiterId { get; init; }
    public string MitarbeiterName { get; init; } = "";
    public string Taetigkeit { get; init; } = "";
    public int DauerMinuten { get; init; }
    public decimal Arbeitskosten { get; init; }
}
