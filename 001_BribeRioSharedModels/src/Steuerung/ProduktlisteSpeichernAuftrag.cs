/*
 * Request record for creating or changing a product list; every member is nullable, so a field
 * left unset stays null instead of taking a default value.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Auftrag, eine Produktliste anzulegen oder zu ändern.
/// </summary>
public sealed record ProduktlisteSpeichernAuftrag
{
    public Guid? Id { get; init; }

    public int? Version { get; init; }

    public string? RequestId { get; init; }

    public string? Name { get; init; }

    public ProduktlisteKiEinstellungen? Aenderungen { get; init; }

    public IReadOnlyList<string>? Entfernen { get; init; }

    public bool? ZeitplanAus { get; init; }
}
