using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.SqlRepository;

/// <summary>Zugriff auf das OSS-Audit-Protokoll (append-only).</summary>
public interface IOssAuditRepository
{
    /// <summary>Audit-Eintraege im Zeitraum (UTC).</summary>
    Task<IReadOnlyList<OssAuditEintrag>> GetAsync(DateTime vonUtc, DateTime bisUtc, int maxAnzahl = 500);
    /// <summary>Protokoll zu einer einzelnen Entitaet (z.B. eine Transaktion).</summary>
    Task<IReadOnlyList<OssAuditEintrag>> GetFuerEntitaetAsync(string entitaetsTyp, string entitaetsId, int maxAnzahl = 200);
    /// <summary>Schreibt einen Eintrag.</summary>
    Task<OssAuditEintrag> AddAsync(OssAuditEintrag eintrag);
}
