using BribeRio.SharedModels;
using BribeRio.SharedModels.Services;

namespace BribeRio.Database;

/// <summary>
/// Änderungen der Dokumentliste seit einem Stand.
/// </summary>
public interface IDokumentListenPatchRepository
{
    Task<Dokument> AnwendenAsync(DokumentListenPatch patch);
}
