namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Anzeigestatus eines Mitarbeiters auf der Anwesenheits-Seite des HR-Moduls.
/// Wird nie persistiert, sondern bei jedem Laden aus dem automatisch geklammerten
/// Stempelstand berechnet (<c>StempelungsAgent.ErmittleAlleAktuellenStatus(NachDatum)</c>).
/// </summary>
public enum UserPresenceStatus
{
    /// <summary>
    /// Values are implicit: Online = 0, Inaktiv = 1, Offline = 2. Online is the default.
    /// </summary>
    Online,
    Inaktiv,
    Offline
}
