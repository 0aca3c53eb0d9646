/*
 * Adds to the payment atomics an attempt to create a document against a loaded
 * DokumentZahlungsStand; the result is nullable.
 */
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database;

public interface IDokumentAnlageAtomik : IDokumentZahlungsAtomik
{
    Task<Dokument?> VersucheAnlegenAsync(DokumentZahlungsStand stand, Guid userId, Dokument dokument,
        int quelleId, string linkTyp, Guid operationId, string? planJson = null,
        string? erwarteterPlanJson = null);
}
