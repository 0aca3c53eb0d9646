/*
 * Actions of an AutomaNet sync run, implicitly numbered 0 to 5.
 */
namespace BribeRio.SharedModels.Integrationen.AutomaNet;

public enum AutomaNetSyncAktion
{
    Create, Update, Delete, Test, Unveraendert, Uebersprungen
}
