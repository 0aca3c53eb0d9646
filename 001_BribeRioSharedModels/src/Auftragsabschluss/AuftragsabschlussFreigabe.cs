/*
 * Request to release an order closing: a request id, the repair id, an optional employee, two hash
 * strings and a snapshot that defaults to a fresh instance.
 */
using System;

namespace BribeRio.SharedModels.Auftragsabschluss;

public sealed class AuftragsabschlussFreigabe
{
    public Guid RequestId { get; init; }
    public int ReparaturId { get; init; }
    public int? MitarbeiterId { get; init; }
    public string PayloadHash { get; init; } = "";
    public string QuellenHash { get; init; } = "";
    public AuftragsabschlussSnapshot Snapshot { get; init; } = new();
}
