/*
 * Declares the storage for AutomaNet integration: one configuration, per-product sync states,
 * queued changes and deletions, and a sync log that can be trimmed by age.
 */
using BribeRio.SharedModels.Integrationen.AutomaNet;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public interface IAutomaNetRepository
    {
        Task<AutomaNetKonfiguration> GetKonfigurationAsync();
        Task<AutomaNetKonfiguration> SpeichereKonfigurationAsync(AutomaNetKonfiguration konfiguration);
        Task<AutomaNetProduktSync> GetSyncStandAsync(int produktId);
        /// <summary>
        /// Loads the states for the given product ids, while GetAlleSyncStaendeAsync loads all of
        /// them with no filter.
        /// </summary>
        Task<IReadOnlyList<AutomaNetProduktSync>> GetSyncStaendeAsync(IEnumerable<int> produktIds);
        Task<IReadOnlyList<AutomaNetProduktSync>> GetAlleSyncStaendeAsync();
        Task<AutomaNetProduktSync> SpeichereSyncStandAsync(AutomaNetProduktSync stand);
        /// <summary>
        /// Takes a current UTC time and a limit, and returns at most that many due sync states.
        /// </summary>
        Task<IReadOnlyList<AutomaNetProduktSync>> GetFaelligeAsync(DateTime jetztUtc, int limit);
        /// <summary>
        /// Takes the product id together with artikelNr and mpn, whereas MerkeLoeschungVorAsync
        /// takes only the id.
        /// </summary>
        Task MerkeAenderungVorAsync(int produktId, string artikelNr, string mpn);
        Task MerkeLoeschungVorAsync(int produktId);
        Task<int> ZaehleOffeneAsync();
        Task ProtokolliereAsync(AutomaNetSyncLogEintrag eintrag);
        /// <summary>
        /// produktId defaults to null, so the log can be read for all products or for one.
        /// </summary>
        Task<IReadOnlyList<AutomaNetSyncLogEintrag>> GetProtokollAsync(int limit, int? produktId = null);
        /// <summary>
        /// Takes a number of days to keep and returns an int.
        /// </summary>
        Task<int> BeschneideProtokollAsync(int behalteTage);
    }
}
