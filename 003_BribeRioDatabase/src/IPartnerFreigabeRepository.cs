using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels.Partner;

namespace BribeRio.Database;

/// <summary>
/// Shares are always read per link together with the owning company id, so the lookup stays within
/// that company.
/// </summary>
public interface IPartnerFreigabeRepository
{
    /// <summary>Alle Freigaben einer Verknüpfung.</summary>
    Task<List<PartnerFreigabe>> GetByVerknuepfungAsync(int verknuepfungId, int firmaId);

    /// <summary>
    /// Upsert aller übergebenen Freigaben — existiert bereits ein Eintrag,
    /// wird er aktualisiert; sonst neu angelegt.
    /// </summary>
    Task UpsertManyAsync(List<PartnerFreigabe> freigaben);
}
