namespace BribeRio.SharedModels.Kontierung;

/// <summary>
/// Technischer Zustand eines ML-Modells der Kontierung.
/// </summary>
public enum KontierungsMlStatus
{
    /// <summary>
    /// Inaktiv is 0 and the default. Values follow declaration order.
    /// </summary>
    Inaktiv,
    SammeltDaten,
    Trainierbar,
    Training,
    Aktiv
}
