/*
 * A single read operation fetches a firm's partner audit log entries; its entry limit defaults to
 * 100.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels.Partner;

namespace BribeRio.Database;

public interface IPartnerAuditLogRepository
{
    /// <summary>Letzte relevanten Partner-Aktivitäten einer Firma.</summary>
    Task<List<PartnerAuditLog>> GetByFirmaIdAsync(int firmaId, int maxEintraege = 100);
}
