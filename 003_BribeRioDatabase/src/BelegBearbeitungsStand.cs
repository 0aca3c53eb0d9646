using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Ein geladener Beleg zusammen mit der Version, unter der er bearbeitet wird.
/// </summary>
/// <param name="Beleg">Der Beleg.</param>
/// <param name="Version">Die Version des geladenen Standes.</param>
public sealed record BelegBearbeitungsStand(
    BelegModel Beleg,
    string Version);
