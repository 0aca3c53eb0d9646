/*
 * Three DATEV repositories: an export journal of exported receipts and batches with their files, a
 * per-firm profile, and a log of transfer attempts with their events. The journal and transfer
 * interfaces each have an IstBereitAsync check that returns a bool.
 */
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Buchhaltung.Datev;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public interface IDatevExportJournalRepository
    {
        Task<bool> IstBereitAsync(CancellationToken ct = default);
        Task<IReadOnlyList<DatevExportierterBeleg>> GetAktiveBelegeAsync(CancellationToken ct = default);
        Task<IReadOnlyList<DatevStapelInfo>> GetStapelAsync(CancellationToken ct = default);
        /// <summary>
        /// Returns a batch file as a byte array for an int stapelId.
        /// </summary>
        Task<byte[]> GetDateiAsync(int stapelId, CancellationToken ct = default);
        /// <summary>
        /// Takes a DatevStapelAuftrag and returns a DatevStapelAnlage.
        /// </summary>
        Task<DatevStapelAnlage> LegeStapelAnAsync(DatevStapelAuftrag auftrag, CancellationToken ct = default);
        /// <summary>
        /// Takes a reason and a user name, and returns a bool.
        /// </summary>
        Task<bool> NimmStapelZurueckAsync(int stapelId, string grund, string benutzerName, CancellationToken ct = default);
    }

    public interface IDatevProfilRepository
    {
        /// <summary>
        /// Takes no firm id, unlike most other getters.
        /// </summary>
        Task<DatevProfil> GetByFirmaAsync();
        /// <summary>
        /// Inserts or updates the profile and returns a DatevProfil.
        /// </summary>
        Task<DatevProfil> UpsertAsync(DatevProfil profil);
    }

    public interface IDatevUebertragungRepository
    {
        Task<bool> IstBereitAsync(CancellationToken ct = default);
        /// <summary>
        /// Returns a DatevUebertragungsAnlage.
        /// </summary>
        Task<DatevUebertragungsAnlage> LegeVersuchAnAsync(DatevUebertragungsAuftrag auftrag, CancellationToken ct = default);
        Task SchreibeEreignisAsync(DatevUebertragungsEreignis ereignis, CancellationToken ct = default);
        Task<IReadOnlyList<DatevUebertragungsStand>> GetStaendeAsync(CancellationToken ct = default);
        /// <summary>
        /// Lists the events of one attempt, selected by an int versuchId.
        /// </summary>
        Task<IReadOnlyList<DatevUebertragungsEreignisInfo>> GetEreignisseAsync(int versuchId, CancellationToken ct = default);
    }
}
