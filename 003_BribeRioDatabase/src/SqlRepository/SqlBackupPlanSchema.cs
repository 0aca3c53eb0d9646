/*
 * Creates a unique index on firma_id of dbo.firma_backup_plan, only if that table exists and lacks
 * the index, so each firma_id can appear in at most one row.
 */
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlRepository;

public static class SqlBackupPlanSchema
{
    public static async Task EnsureUniqueFirmaIndexAsync(string connectionString)
    {
        await using var con = new SqlConnection(connectionString);
        await con.OpenAsync();

        await using var cmd = con.CreateCommand();
        // Both guards make repeated calls harmless; creation still fails with an error if existing
        // rows already share a firma_id.
        cmd.CommandText = @"
IF OBJECT_ID(N'dbo.firma_backup_plan', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes
                   WHERE name = N'UX_firma_backup_plan_firma'
                     AND object_id = OBJECT_ID(N'dbo.firma_backup_plan'))
BEGIN
    CREATE UNIQUE INDEX UX_firma_backup_plan_firma ON dbo.firma_backup_plan(firma_id);
END";
        await cmd.ExecuteNonQueryAsync();
    }
}
