using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    /// <summary>Repository für den Sync-Stand je Ordner.</summary>
    public interface IEmailSyncStateRepository
    {
        /// <summary>
        /// State is kept per account and folder path, matching the key of the mail cache.
        /// </summary>
        Task<EmailSyncStateModel> GetAsync(int kontoId, string folderPath);
        Task<IReadOnlyList<EmailSyncStateModel>> GetAllAsync(int kontoId);
        /// <summary>
        /// Inserts the state for a new folder and overwrites it for a known one.
        /// </summary>
        Task UpsertAsync(EmailSyncStateModel state);
        /// <summary>
        /// Remove together with the cached mails of the folder, or the next sync starts from a
        /// stale position.
        /// </summary>
        Task RemoveAsync(int kontoId, string folderPath);

        /// <summary>Ordnet Bestands-Sync-Stände (KontoId=0) dem angegebenen Konto zu.</summary>
        Task BackfillKontoIdAsync(int kontoId);
    }
}
