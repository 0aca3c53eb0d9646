using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SqlRepository;

/// <summary>Zugriff auf die OSS-Stammdaten: Konfiguration und Steuersaetze.</summary>
public interface IOssKonfigurationRepository
{
    // --- Konfiguration ---
    /// <summary>Die OSS-Konfiguration.</summary>
    Task<OssKonfiguration> LadeAsync();
    /// <summary>Die OSS-Konfiguration samt Revisionsstand fuer optimistische Speicherung.</summary>
    Task<OssKonfigurationsStand> LadeStandAsync();
    /// <summary>Speichert die Konfiguration zum geladenen Stand.</summary>
    Task<OssKonfiguration> SpeichereAsync(OssKonfigurationsStand stand, string benutzer);

    // --- Steuersaetze ---
    /// <summary>Alle Steuersaetze.</summary>
    Task<IReadOnlyList<VatRateRule>> LadeSteuersaetzeAsync();
    /// <summary>Legt einen Steuersatz an oder aktualisiert ihn.</summary>
    Task<VatRateRule> SpeichereSteuersatzAsync(VatRateRule regel, string benutzer);
    /// <summary>Loescht einen Steuersatz.</summary>
    Task<bool> LoescheSteuersatzAsync(long id);
}
