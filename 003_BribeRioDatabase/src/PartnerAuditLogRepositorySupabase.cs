/*
 * Reads a company's partner audit entries through the Supabase client after making sure the
 * session is valid, newest first by timestamp and capped at a caller-given count.
 */
using BribeRio.SharedModels.Partner;
using Supabase.Postgrest.Constants;

namespace BribeRio.Database;

/// <summary>
/// Nur lesender Zugriff auf das Partner-Auditlog einer Firma; einen Schreibpfad gibt es hier nicht.
/// </summary>
public class PartnerAuditLogRepositorySupabase : IPartnerAuditLogRepository
{
    private readonly DatabaseSupabase _db;
    private int FirmaId => _db.FirmenModel?.Id ?? 0;

    public PartnerAuditLogRepositorySupabase(DatabaseSupabase db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task<List<PartnerAuditLog>> GetByFirmaIdAsync(int firmaId, int maxEintraege = 100)
    {
        await _db.EnsureSessionValidAsync();
        // The filter uses the firmaId argument, not the signed-in company; with the default, at
        // most the 100 newest entries come back.
        var response = await _db.Client
            .From<PartnerAuditLog>()
            .Where(x => x.FirmaId == firmaId)
            .Order(x => x.Zeitstempel, Ordering.Descending)
            .Limit(maxEintraege)
            .Get();
        return response.Models;
    }
}
