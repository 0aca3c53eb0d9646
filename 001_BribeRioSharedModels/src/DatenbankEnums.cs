/*
 * Database backend choice and SQL Server authentication mode.
 */
namespace BribeRio.SharedModels;

public enum DatabaseMode
{
    SqlServerLocal = 0,
    SupabaseCloud = 1
}

public enum SqlAuthMode
{
    Windows = 0,
    SqlLogin = 1
}
