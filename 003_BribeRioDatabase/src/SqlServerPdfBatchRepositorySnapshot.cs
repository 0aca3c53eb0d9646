/*
 * Binds a SQL Server connection string to one firm id and user id, and creates connections only
 * for callers whose requested pair matches that binding.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database;

internal sealed class SqlServerPdfBatchRepositorySnapshot : IBribeRioPdfBatchRepository
{
    private readonly string _connectionString;

    public SqlServerPdfBatchRepositorySnapshot(string connectionString, string remoteIdentity, int firmaId, Guid userId)
    {
        _connectionString = connectionString;
        RemoteIdentity = remoteIdentity;
        FirmaId = firmaId;
        UserId = userId;
    }

    public string ProviderTag => "sqlserver";
    public string RemoteIdentity { get; }
    public int FirmaId { get; }
    public Guid UserId { get; }

    public void EnsureTenant(int requestedFirmaId, Guid requestedUserId)
    {
        // Both values must match; bound firm 5 with requested firm 6 throws even when the user ids
        // agree.
        if (requestedFirmaId != FirmaId || requestedUserId != UserId)
            throw new PdfBatchRepositoryTenantMismatchException();
    }

    internal SqlConnection CreateConnection(int requestedFirmaId, Guid requestedUserId)
    {
        EnsureTenant(requestedFirmaId, requestedUserId);
        // Returned unopened; the caller owns the connection and must dispose it.
        return new SqlConnection(_connectionString);
    }

    /// <summary>
    /// Nothing to release, since no connection is kept here.
    /// </summary>
    public void Dispose()
    {
    }
}
