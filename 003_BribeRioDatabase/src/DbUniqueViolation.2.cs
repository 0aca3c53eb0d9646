using System;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database;

/// <summary>
/// Erkennt, ob ein Datenbank-Fehler aus dem Bereich "Unique-Verletzung" stammt.
/// 
/// Unterstuetzt den SQL-Server-Fehler <see cref="SqlException"/> (Error 2627/2601) und den
/// Supabase-Postgrest-Fehler <see cref="Supabase.Postgrest.Exceptions.PostgrestException"/>
/// (SQLSTATE 23505 "duplicate key value violates unique constraint").
/// Nuetzlich, um eine Race Condition (UNIQUE-Verletzung) in einen ruhigen Bool umzuwandeln,
/// statt unchecked zu crashen.
/// </summary>
public static class DbUniqueViolation
{
    /// <summary>Prueft einen SQL-Server-Fehlercode (Error 2627/2601) als Unique-Verletzung.</summary>
    public static bool IstSqlNummer(int number)
        => number == 2627 || number == 2601;

    /// <summary>Prueft die Postgrest-Fehlermeldung als Unique-Verletzung (SQLSTATE 23505).</summary>
    public static bool IstPostgrest(string message)
        => message?.Contains("duplicate key", StringComparison.OrdinalIgnoreCase) == true ||
           message?.Contains("23505", StringComparison.Ordinal) == true;
}
