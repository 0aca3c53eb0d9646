namespace BribeRio.SharedModels.Enums;

/// <summary>Gespeicherter Zustand eines Bildjobs im Kataloglauf. Nur anhaengen.</summary>
public enum BildKiBatchStatus
{
    /// <summary>
    /// Zero, None, means no image job exists.
    /// </summary>
    None = 0,
    Queued = 1,
    Processing = 2,
    Failed = 3,
}
