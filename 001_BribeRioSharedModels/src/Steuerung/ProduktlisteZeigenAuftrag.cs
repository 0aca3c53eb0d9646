using System;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Auftrag, eine Produktliste anzuzeigen.
/// </summary>
public sealed record ProduktlisteZeigenAuftrag
{
    /// <summary>
    /// Not nullable, unlike the save request's Id; it always holds some value.
    /// </summary>
    public Guid Id { get; init; }
}
