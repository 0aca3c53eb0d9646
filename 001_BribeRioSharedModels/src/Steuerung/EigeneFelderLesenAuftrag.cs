using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Ein Nachschlagen nach den <b>eigenen Feldern</b>.
/// </summary>
public sealed record EigeneFelderLesenAuftrag
{
    /// <summary>
    ///   Nur dieses Modul.
    /// </summary>
    public string? Modul { get; init; }

    /// <summary>
    /// This stays false when the property is absent from the JSON.
    /// </summary>
    public bool MitBeispielen { get; init; }
}
