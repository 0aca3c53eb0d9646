using BribeRio.SharedModels.Integrationen.AutomaNet;

namespace BribeRio.Database.SqlRepository;

public interface IAutomaNetRepository
{
    // --- Konfiguration ---
    Task<AutomaNetKonfiguration> GetKonfigurationAsync();
    /// <summary>Speichert die Konfiguration und liefert die frisch geladene Konfiguration.</summary>
    Task<AutomaNetKonfiguration> SpeichereKonfigurationAsync(AutomaNetKonfiguration konfiguration);

    // --- Sync-Stand je Produkt ---
    Task<AutomaNetProduktSync> GetSyncStandAsync(int produktId);
    /// <summary>
    /// Batch lookup for several product ids in one call, next to the per-id GetSyncStandAsync and
    /// the unfiltered GetAlleSyncStaendeAsync.
    /// </summary>
    Task<IReadOnlyList<AutomaNetProduktSync>> GetSyncStaendeAsync(IEnumerable<int> produktIds);
    Task<IReadOnlyList<AutomaNetProduktSync>> GetAlleSyncStaendeAsync();
    Task<AutomaNetProduktSync> SpeichereSyncStandAsync(AutomaNetProduktSync stand);

    /// <summary>Faellige Produkte — Worker.</summary>
    Task<IReadOnlyList<AutomaNetProduktSync>> GetFaelligeAsync(DateTime jetztUtc, int limit);
    /// <summary>Markiert ein Produkt vor der Aenderung/Loeschung als faellig.</summary>
    Task MerkeAenderungVorAsync(int produktId, string artikelNr, string mpn);
    /// <summary>
    /// Takes only the product id, while the change variant also passes artikelNr and mpn.
    /// </summary>
    Task MerkeLoeschungVorAsync(int produktId);

    /// <summary>Anzahl offener Aenderungen — Dashboard.</summary>
    Task<int> ZaehleOffeneAsync();

    // --- Protokoll ---
    Task ProtokolliereAsync(AutomaNetSyncLogEintrag eintrag);
    /// <summary>
    /// produktId defaults to null, so callers may pass just a limit.
    /// </summary>
    Task<IReadOnlyList<AutomaNetSyncLogEintrag>> GetProtokollAsync(int limit, int? produktId = null);
    Task<int> BeschneideProtokollAsync(int behalteTage);
}
