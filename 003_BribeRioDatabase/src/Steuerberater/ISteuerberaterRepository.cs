/*
 * Declares a Steuerberater store: IstVerfuegbar reports availability, two queries return access
 * and event rows, and three commands act on a mandate identified by a long id.
 */
using BribeRio.SharedModels.Steuerberater;

namespace BribeRio.Database.Steuerberater;

public interface ISteuerberaterRepository
{
    bool IstVerfuegbar { get; }
    Task<IReadOnlyList<SteuerberaterZugangZeile>> ZugaengeAsync(CancellationToken ct);
    Task<IReadOnlyList<SteuerberaterEreignisZeile>> EreignisseAsync(long? vorId, CancellationToken ct);
    Task ZurueckziehenAsync(long mandatId, CancellationToken ct);
    /// <summary>
    /// Takes a version together with the new Freigaben and returns an int.
    /// </summary>
    Task<int> FreigabenSetzenAsync(long mandatId, SteuerberaterFreigaben f, int version, CancellationToken ct);
    Task EntziehenAsync(long mandatId, CancellationToken ct);
}
