/*
 * Repository contract for setting a receipt's state under a mutation context and for loading its
 * history by type and number.
 */
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels;

public interface IBelegZustandRepository
{
    Task<Dokument> SetzeZustandAsync(BelegZustandRequest request, BelegMutationskontext mutation,
        CancellationToken ct = default);
    Task<IReadOnlyList<BelegHistorie>> LadeHistorieAsync(string belegTyp, string belegNummer,
        CancellationToken ct = default);
}
