using System.Runtime.CompilerServices;
using BribeRio.SharedModels.Mcp;
using BribeRio.SharedModels.Steuerung;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>Eingabe der Befähigung „Masken-Verträge lesen“.</summary>
public sealed record VertraegeLesenAuftrag
{
    /// <summary>Die Liste, auf der gesucht wird.</summary>
    public string? Filter { get; init; }

    /// <summary>Suchwort(e).</summary>
    public string? Suche { get; init; }
}

/// <summary>Eingabe der Befähigung „Masken-Vertrag öffnen“.</summary>
public sealed record VertraegeVertragAuftrag
{
    /// <summary>
    /// If absent from the JSON, this stays 0.
    /// </summary>
    public int VertragId { get; init; }
}

/// <summary>Eingabe der Befähigung „Masken-Vertrag prüfen“.</summary>
public sealed record VertraegePruefenAuftrag
{
    public string? Art { get; init; }

    /// <summary>
    /// This is null when absent, unlike VertragId in VertraegeVertragAuftrag, which falls back to
    /// 0.
    /// </summary>
    public int? VertragId { get; init; }
}

/// <summary>Eingabe der Befähigung „Beleg in den Masken-Vertrag schreiben“.</summary>
public sealed record VertraegeEntwurfAuftrag
{
    /// <summary>
    /// If absent from the JSON, this stays 0.
    /// </summary>
    public int BelegId { get; init; }
}
