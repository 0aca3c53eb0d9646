/*
 * Declares the data access for order closings: a filtered list, the current snapshot per repair
 * id, release, three status setters and two evaluations over one shared filter type. Every writing
 * method returns an AuftragsabschlussSnapshot instead of nothing.
 */
using BribeRio.SharedModels.Auftragsabschluss;

namespace BribeRio.Database;

/// <summary>
/// Auftragsabschlüsse und ihre Snapshots.
/// </summary>
public interface IAuftragsabschlussRepository
{
    Task<IReadOnlyList<AuftragsabschlussListeEintrag>> GetListeAsync(AuftragsabschlussFilter filter, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, so a repair id may yield no snapshot and callers must check for
    /// null.
    /// </summary>
    Task<AuftragsabschlussSnapshot?> GetAktuellAsync(int reparaturId, CancellationToken ct = default);
    Task<AuftragsabschlussSnapshot> FreigebenAsync(AuftragsabschlussFreigabe freigabe, CancellationToken ct = default);
    /// <summary>
    /// Billing, shipping and closing status each have their own setter, but all three take the same
    /// change type, AuftragsabschlussStatusaenderung.
    /// </summary>
    Task<AuftragsabschlussSnapshot> SetzeAbrechnungsstatusAsync(AuftragsabschlussStatusaenderung aenderung, CancellationToken ct = default);
    Task<AuftragsabschlussSnapshot> SetzeVersandstatusAsync(AuftragsabschlussStatusaenderung aenderung, CancellationToken ct = default);
    Task<AuftragsabschlussSnapshot> SetzeAbschlussstatusAsync(AuftragsabschlussStatusaenderung aenderung, CancellationToken ct = default);
    Task<IReadOnlyList<AuftragsabschlussAuswertungZeile>> GetAuswertungAsync(AuftragsabschlussAuswertungFilter filter, CancellationToken ct = default);
    Task<IReadOnlyList<AuftragsabschlussArbeitszeitAuswertungZeile>> GetArbeitszeitAuswertungAsync(AuftragsabschlussAuswertungFilter filter, CancellationToken ct = default);
}
