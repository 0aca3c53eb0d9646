/*
 * Loads a payment state for one firm's documents, then attempts to book payment changes,
 * optionally with documents, against that state.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database;

public interface IDokumentZahlungsAtomik
{
    Task<DokumentZahlungsStand> LadeAsync(int firmaId, IReadOnlyCollection<int> dokumentIds);

    Task<bool> VersucheBuchenAsync(DokumentZahlungsStand stand, Guid userId,
        IReadOnlyList<ZahlungsMutation> zahlungen,
        IReadOnlyList<Dokument>? dokumente = null);
}
