/*
 * Display tones for case deadlines and case statuses, plus the repository contract for complaint
 * cases. The contract creates a case, adds positions, loads a case and lists cases by filter. It
 * changes the header together with an expected version and creates, changes and reads contacts,
 * either for one case or for several cases in one call. Every method is asynchronous, and its
 * cancellation token is optional.
 */
using BribeRio.SharedModels.RechnungsRadar;
using BribeRio.SharedModels.Zahlungen;

namespace BribeRio.SharedModels.Reklamationen;

public enum FallFristTon
{
    Ohne,
    Ruhig,
    Knapp,
    Ueberfaellig,
}

public enum FallStatusTon
{
    Entwurf,
    Laufend,
    Wartend,
    Erledigt,
    Storniert,
}

public interface IFallRepository
{
    /// <summary>
    /// Creation returns the full FallAggregat, not just the header.
    /// </summary>
    Task<FallAggregat> AnlegenAsync(FallAnlageRequest request, CancellationToken ct = default);
    Task<ReklamationPosition> PositionHinzufuegenAsync(int fallId, FallPositionRequest position, CancellationToken ct = default);
    Task<FallAggregat> HoleAsync(int fallId, CancellationToken ct = default);
    Task<IReadOnlyList<Reklamation>> ListeAsync(FallFilter filter, CancellationToken ct = default);
    /// <summary>
    /// Besides the new header, takes the version the caller expects as a long; callers pass the
    /// version they loaded.
    /// </summary>
    Task<Reklamation> AendereKopfAsync(Reklamation kopf, long erwarteteVersion, CancellationToken ct = default);
    Task<ReklamationKontakt> KontaktAnlegenAsync(ReklamationKontakt kontakt, CancellationToken ct = default);
    Task<ReklamationKontakt> KontaktAendernAsync(ReklamationKontakt kontakt, CancellationToken ct = default);
    Task<IReadOnlyList<ReklamationKontakt>> KontakteAsync(int fallId, CancellationToken ct = default);
    /// <summary>
    /// Batch form of KontakteAsync: a single call for a collection of case IDs, returning the
    /// contact lists keyed by case ID.
    /// </summary>
    Task<IReadOnlyDictionary<int, IReadOnlyList<ReklamationKontakt>>> KontakteZuFaellenAsync(IReadOnlyCollection<int> fallIds, CancellationToken ct = default);
}
