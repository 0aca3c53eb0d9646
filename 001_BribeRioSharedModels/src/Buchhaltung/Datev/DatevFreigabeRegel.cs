using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Zentralisiert die „Wann darf ein Beleg in den DATEV-Export?“-Regel. SSOT.
/// Abschluss/Verbleib sind physische Dokumentzustände, getrennt von den
/// Freigabe-Status; nur inhaltlich geprüfte Belege sind exportierbar.
/// </summary>
public static class DatevFreigabeRegel
{
    public static bool IstExportierbar(FreigabeStatus status, FreigabeWorkflowConfig? konfiguration)
    {
        // Without a configuration the default settings decide the open and incoming states.
        FreigabeWorkflowConfig k = konfiguration ?? new FreigabeWorkflowConfig();
        return status switch
        {
            FreigabeStatus.Freigegeben => true,
            FreigabeStatus.ZurZahlungGeplant => true,
            FreigabeStatus.FreigabeOffen => !k.FreigabeAktiv,
            FreigabeStatus.Eingegangen => !k.FreigabeAktiv && !k.PruefungAktiv,
            _ => false,
        };
    }
}
