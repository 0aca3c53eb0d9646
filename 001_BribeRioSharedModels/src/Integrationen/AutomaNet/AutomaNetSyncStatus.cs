/*
 * Sync states of an AutomaNet record, implicitly numbered from 0 (Unbekannt) to 7.
 */
namespace BribeRio.SharedModels.Integrationen.AutomaNet;

public enum AutomaNetSyncStatus
{
    Unbekannt,
    Ausstehend,
    Erfolgreich,
    Fehlgeschlagen,
    LoeschenAusstehend,
    Uebersprungen,
    Geloescht,
    Ausgelistet
}
