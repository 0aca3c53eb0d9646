using System;

namespace BribeRio.Database;

/// <summary>
/// Mandantenbezogenes Schreib-Repository für den PDF-Import.
/// Jede Instanz ist an genau eine Firma gebunden.
/// </summary>
public interface IBribeRioPdfBatchRepository : IDisposable
{
    /// <summary>
    /// Identität des verwendeten Systems (nur Log/Diagnose).
    /// </summary>
    string ProviderTag { get; }

    /// <summary>
    /// Anbieter-interner Identitäts-Schlüssel der Gegenstelle.
    /// </summary>
    string RemoteIdentity { get; }

    /// <summary>
    /// Firma-Tenant, an den diese Instanz gebunden ist.
    /// </summary>
    int FirmaId { get; }

    /// <summary>
    /// Benutzer-ID, an die diese Instanz gebunden ist.
    /// </summary>
    Guid UserId { get; }

    /// <summary>
    /// Stellt die <see cref="FirmaId"/>-Bindung sicher bzw. lehnt bei
    /// Konflikten ab.
    /// </summary>
    void EnsureTenant(int firmaId, Guid userId);
}
