/*
 * Storage contract for complaint cases: create a case, add lines, load one case or a filtered list
 * of headers, change the header, and create, change or list contacts.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.SharedModels.Reklamationen
{
    /// <summary>Speicherzugriff auf Reklamationsfälle.</summary>
    public interface IFallRepository
    {
        Task<FallAggregat> AnlegenAsync(FallAnlageRequest request, CancellationToken ct = default);

        Task<ReklamationPosition> PositionHinzufuegenAsync(int fallId, FallPositionRequest position, CancellationToken ct = default);

        Task<FallAggregat> HoleAsync(int fallId, CancellationToken ct = default);

        Task<IReadOnlyList<Reklamation>> ListeAsync(FallFilter filter, CancellationToken ct = default);

        /// <summary>
        /// Takes the changed header together with the version the caller expects the stored header
        /// to have.
        /// </summary>
        Task<Reklamation> AendereKopfAsync(Reklamation kopf, long erwarteteVersion, CancellationToken ct = default);

        Task<ReklamationKontakt> KontaktAnlegenAsync(ReklamationKontakt kontakt, CancellationToken ct = default);

        Task<ReklamationKontakt> KontaktAendernAsync(ReklamationKontakt kontakt, CancellationToken ct = default);

        Task<IReadOnlyList<ReklamationKontakt>> KontakteAsync(int fallId, CancellationToken ct = default);

        /// <summary>
        /// Batch form of KontakteAsync: one call returns the contacts for a whole set of case ids,
        /// keyed by id.
        /// </summary>
        Task<IReadOnlyDictionary<int, IReadOnlyList<ReklamationKontakt>>> KontakteZuFaellenAsync(IReadOnlyCollection<int> fallIds, CancellationToken ct = default);
    }
}
