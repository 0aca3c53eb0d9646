using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels.Partner;

namespace BribeRio.Database;

/// <summary>
/// Data-access contract for partner links between companies, covering lookup, invite codes, insert
/// and update.
/// </summary>
public interface IPartnerVerknuepfungRepository
{
    /// <summary>
    /// Alle Verknüpfungen einer Firma (eigene Juristische Person).
    /// </summary>
    Task<List<PartnerVerknuepfung>> GetByFirmaIdAsync(int firmaId, CancellationToken ct = default);

    /// <summary>
    /// Finds a link by its invite code; the return type is nullable, so the result is null when no
    /// link has that code.
    /// </summary>
    Task<PartnerVerknuepfung?> GetByEinladungscodeAsync(string einladungscode);

    /// <summary>
    /// Legt eine neue Verknüpfung an und liefert sie mit ihrer
    /// Datenbank-Identity zurück.
    /// </summary>
    Task<PartnerVerknuepfung> InsertAsync(PartnerVerknuepfung verknuepfung);

    /// <summary>
    /// Updates an existing link; unlike insert, it returns nothing.
    /// </summary>
    Task UpdateAsync(PartnerVerknuepfung verknuepfung);
}
