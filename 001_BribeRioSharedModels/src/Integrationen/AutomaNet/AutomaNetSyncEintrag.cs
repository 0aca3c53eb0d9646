/*
 * Sync state and action for AutomaNet entries; both enums contain Uebersprungen with the value 5,
 * but they are separate types and need a cast to be compared.
 */
namespace BribeRio.SharedModels.Integrationen.AutomaNet;

public enum AutomaNetSyncStatus
{
    Unbekannt = 0,
    Ausstehend = 1,
    Erfolgreich = 2,
    Fehlgeschlagen = 3,
    LoeschenAusstehend = 4,
    Uebersprungen = 5,
    Geloescht = 6,
}

public enum AutomaNetSyncAktion
{
    Create = 0,
    Update = 1,
    Delete = 2,
    Test = 3,
    Unveraendert = 4,
    Uebersprungen = 5,
}
