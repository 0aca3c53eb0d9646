/*
 * Holds two data shapes. The first is a list entry that sums up one released order closing with
 * its ids, display texts, three separate status enums and cost totals. The second is a
 * status-change request that names the closing, gives the new status as a raw integer, and carries
 * a hash and the acting employee.
 */
using System;

namespace BribeRio.SharedModels.Auftragsabschluss;

public sealed class AuftragsabschlussListeEintrag
{
    public int Id { get; init; }
    public int FirmaId { get; init; }
    public int ReparaturId { get; init; }
    public int Generation { get; init; }
    public string Auftragsnummer { get; init; } = "";
    public string Auftragsart { get; init; } = "";
    public string KundeName { get; init; } = "";
    public string ObjektName { get; init; } = "";
    public string MangelberichtNummer { get; init; } = "";
    public string LaufkartenNummer { get; init; } = "";
    public AuftragsabschlussStatus Status { get; init; }
    public AuftragsabschlussAbrechnungsstatus Abrechnungsstatus { get; init; }
    public AuftragsabschlussVersandstatus Versandstatus { get; init; }
    public DateTime FreigegebenAmUtc { get; init; }
    public int Arbeitsminuten { get; init; }
    public decimal Arbeitskosten { get; init; }
    public decimal? Materialkosten { get; init; }
    public bool MaterialkostenVollstaendig { get; init; }
}

public sealed class AuftragsabschlussStatusaenderung
{
    public Guid RequestId { get; init; }
    public int AuftragsabschlussId { get; init; }
    /// <summary>
    /// The status travels as a plain int, not as the AuftragsabschlussStatus enum, so nothing in
    /// this type limits it to defined enum values.
    /// </summary>
    public int StatusWert { get; init; }
    public string PayloadHash { get; init; } = "";
    public int? MitarbeiterId { get; init; }
    public string BearbeiterName { get; init; } = "";
}
