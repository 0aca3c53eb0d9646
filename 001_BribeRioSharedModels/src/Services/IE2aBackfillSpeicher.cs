/*
 * Storage contract for backfilling line identifiers. Per company it fetches or creates a seed
 * anchor, reads the last run, starts and updates runs, and lists a run's open document ids. Per
 * document it reads the document, backs up the prior positions JSON and row version, writes
 * positions, rereads them and logs an entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Services
{
    /// <summary>Speicherzugriff für das Nachtragen der Positionskennungen.</summary>
    public interface IE2aBackfillSpeicher
    {
        Task<Guid> HoleOderErzeugeSeedAnkerAsync(int firmaId, CancellationToken abbruch);

        Task<E2aLaufZeile> LiesLetztenLaufAsync(int firmaId, CancellationToken abbruch);

        Task<E2aLaufZeile> StarteLaufAsync(E2aLaufZeile lauf, CancellationToken abbruch);

        Task AktualisiereLaufAsync(E2aLaufZeile lauf, CancellationToken abbruch);

        Task<IReadOnlyList<int>> LiesOffeneDokumentIdsAsync(int firmaId, int runId, CancellationToken abbruch);

        Task<E2aRohbeleg> LiesBelegAsync(int dokumentId, CancellationToken abbruch);

        /// <summary>
        /// Keeps the earlier positions JSON and row version under the run id and document id.
        /// </summary>
        Task SichereAsync(int runId, int dokumentId, string positionenJsonVorher, string rowVerVorher, CancellationToken abbruch);

        Task<E2aSchreibErgebnis> SchreibePositionenAsync(E2aSchreibauftrag auftrag, CancellationToken abbruch);

        Task<IReadOnlyList<DokumentPositionSnapshot>> LiesPositionenAsync(int dokumentId, CancellationToken abbruch);

        Task ProtokolliereBelegAsync(E2aBelegProtokoll eintrag, CancellationToken abbruch);
    }
}
