/*
 * Creates a model's SQL Server table in dbo when it is missing and adds columns the model gained
 * later, all derived from the type by reflection. EnsureTableAsync takes the table name from
 * TabellenName and the column list from Spalten, which maps each property through SqlTyp. It then
 * builds two batches: a guarded CREATE TABLE, and one guarded ALTER TABLE ADD per non-key column.
 * Both batches run in that order on one connection, so a freshly created table already has every
 * column and the additions find nothing to do.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using System.Text;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database
{
    /// <summary>
    /// Legt die Tabelle eines Modells in dbo an, falls sie fehlt, und ergänzt fehlende Spalten.
    /// Tabellen- und Spaltennamen kommen aus [Table]/[Column]/[PrimaryKey], sonst aus den Namen.
    /// Bestehende Spalten werden nie geändert oder entfernt, so dass wiederholte Läufe nichts tun.
    /// </summary>
    public static class SqlSchemaMigrator
    {
        public static Task EnsureTableAsync<T>(string connectionString) => EnsureTableAsync(connectionString, typeof(T));

        public static async Task EnsureTableAsync(string connectionString, Type type)
        {
            ArgumentNullException.ThrowIfNull(type);
            var tabelle = TabellenName(type);
            var spalten = Spalten(type);
            // Closing brackets are doubled, so a name like a]b becomes dbo.[a]]b] and stays one
            // identifier; the same string reaches OBJECT_ID and COL_LENGTH through @tabelle.
            var vollName = "dbo.[" + tabelle.Replace("]", "]]") + "]";

            var anlegen = "IF OBJECT_ID(@tabelle, N'U') IS NULL\nCREATE TABLE " + vollName + " (\n    "
                + string.Join(",\n    ", spalten.Select(s => s.Definition)) + ");";
            // Spalten, die nach dem ersten Anlegen ins Modell gekommen sind, werden angefügt.
            var ergaenzen = new StringBuilder();
            for (int i = 0; i < spalten.Count; i++)
            {
                // Key columns are left out here, so an existing table that lacks its key column
                // never gets one added; index i must match the @ci bound below.
                if (spalten[i].IstSchluessel) continue;
                ergaenzen.Append("IF COL_LENGTH(@tabelle, @c").Append(i).Append(") IS NULL ALTER TABLE ").Append(vollName)
                   .Append(" ADD ").Append(spalten[i].Definition).Append(";\n");
            }

            await using var con = new SqlConnection(connectionString);
            await con.OpenAsync();
            // The CREATE batch must run before the additions, so that COL_LENGTH finds the new
            // columns and adds nothing.
            foreach (var sql in new[] { anlegen, ergaenzen.ToString() })
            {
                // The additions batch is empty when the model has no non-key columns.
                if (sql.Length == 0) continue;
                await using var cmd = new SqlCommand(sql, con);
                cmd.Parameters.AddWithValue("@tabelle", vollName);
                // Each column name is bound as @c0, @c1, … in both commands, using the same
                // indexes the ALTER statements were built with.
                for (int i = 0; i < spalten.Count; i++)
                    cmd.Parameters.AddWithValue("@c" + i, spalten[i].Name);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        private sealed record Spalte(string Name, string Definition, bool IstSchluessel);

        private static string TabellenName(Type type)
        {
            // The Supabase [Table] is read by name, so its assembly needs no compile-time reference here.
            var supabase = type.GetCustomAttributes(true)
                .FirstOrDefault(a => a.GetType().FullName == "Supabase.Postgrest.Attributes.TableAttribute");
            var name = supabase?.GetType().GetProperty("Name")?.GetValue(supabase) as string
                ?? type.GetCustomAttribute<TableAttribute>()?.Name;
            // A blank name from either attribute yields the class name; since ?? only skips null,
            // an empty Supabase name does not fall back to the DataAnnotations [Table].
            return string.IsNullOrWhiteSpace(name) ? type.Name : name;
        }

        private static List<Spalte> Spalten(Type type)
        {
            var ergebnis = new List<Spalte>();
            // Names are compared ignoring case; the first property to claim a name keeps it, and
            // later duplicates are skipped.
            var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var eigenschaften = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            // A model with [Column]/[PrimaryKey] names its columns; its other properties are helpers.
            bool nurBenannte = eigenschaften.Any(p => p.GetCustomAttributes(true).Any(IstSpaltenAttribut));
            foreach (var p in eigenschaften)
            {
                if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0) continue;
                var attribute = p.GetCustomAttributes(true);
                var pk = attribute.FirstOrDefault(a => a.GetType().FullName == "Supabase.Postgrest.Attributes.PrimaryKeyAttribute");
                var column = attribute.FirstOrDefault(a => a.GetType().FullName == "Supabase.Postgrest.Attributes.ColumnAttribute");
                bool uebergehen = attribute.Any(a => a.GetType().Name is "NotMappedAttribute" or "SQLiteIgnoreAttribute" or "SkipSqlSchemaMigrationAttribute"
                    || (a.GetType().Name == "JsonIgnoreAttribute" && pk is null && column is null));
                if (uebergehen || (nurBenannte && !attribute.Any(IstSpaltenAttribut))) continue;

                // Precedence is the Supabase key name, then the Supabase column name, then the
                // DataAnnotations [Column] name, then the property name; Text turns empty strings
                // into null, so they fall through.
                var name = Text(pk, "ColumnName") ?? Text(column, "ColumnName")
                    ?? p.GetCustomAttribute<ColumnAttribute>()?.Name ?? p.Name;
                if (!gesehen.Add(name)) continue;

                var quoted = "[" + name.Replace("]", "]]") + "]";
                var typ = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                if (pk is not null)
                {
                    // A key the database fills: identity for numbers, NEWID() for Guids.
                    bool selbst = pk.GetType().GetProperty("ShouldInsert")?.GetValue(pk) is true;
                    // When ShouldInsert is true, no IDENTITY or default is added; key types other
                    // than int, long and Guid never get one.
                    var zusatz = selbst ? "" : typ == typeof(int) || typ == typeof(long) ? " IDENTITY(1,1)" : typ == typeof(Guid) ? " DEFAULT NEWID()" : "";
                    // Keys are inserted at index 0, so CREATE TABLE lists them first. Example: an
                    // int key without ShouldInsert gives [id] INT NOT NULL IDENTITY(1,1) PRIMARY
                    // KEY.
                    ergebnis.Insert(0, new Spalte(name, $"{quoted} {SqlTyp(p, typ)} NOT NULL{zusatz} PRIMARY KEY", true));
                }
                else
                {
                    // Every non-key column is nullable, so adding one to a table that already
                    // holds rows needs no default value.
                    ergebnis.Add(new Spalte(name, $"{quoted} {SqlTyp(p, typ)} NULL", false));
                }
            }
            return ergebnis;
        }

        private static bool IstSpaltenAttribut(object a)
            => a is ColumnAttribute || a.GetType().FullName is "Supabase.Postgrest.Attributes.ColumnAttribute" or "Supabase.Postgrest.Attributes.PrimaryKeyAttribute";

        private static string? Text(object? attribut, string eigenschaft)
            => attribut?.GetType().GetProperty(eigenschaft)?.GetValue(attribut) as string is { Length: > 0 } s ? s : null;

        private static string SqlTyp(PropertyInfo p, Type typ)
        {
            // Enums map to INT whatever their underlying type; int? arrives here already
            // unwrapped.
            if (typ.IsEnum || typ == typeof(int)) return "INT";
            if (typ == typeof(long)) return "BIGINT";
            if (typ == typeof(short)) return "SMALLINT";
            if (typ == typeof(byte)) return "TINYINT";
            if (typ == typeof(bool)) return "BIT";
            if (typ == typeof(double)) return "FLOAT";
            if (typ == typeof(float)) return "REAL";
            if (typ == typeof(DateTime)) return "DATETIME2";
            if (typ == typeof(DateTimeOffset)) return "DATETIMEOFFSET";
            if (typ == typeof(TimeSpan)) return "TIME";
            if (typ == typeof(Guid)) return "UNIQUEIDENTIFIER";
            if (typ == typeof(byte[])) return "VARBINARY(MAX)";
            if (typ == typeof(decimal))
            {
                // [SqlDecimal(precision, scale)] is read by name, like the other model attributes.
                var dez = p.GetCustomAttributes(true).FirstOrDefault(a => a.GetType().Name == "SqlDecimalAttribute");
                var precision = dez?.GetType().GetProperty("Precision")?.GetValue(dez);
                var scale = dez?.GetType().GetProperty("Scale")?.GetValue(dez);
                // Without [SqlDecimal], precision and scale default to 18 and 2, giving
                // DECIMAL(18,2).
                return $"DECIMAL({Convert.ToInt32(precision ?? 18)},{Convert.ToInt32(scale ?? 2)})";
            }
            var laenge = p.GetCustomAttribute<MaxLengthAttribute>()?.Length;
            // Text and everything stored as JSON text.
            return laenge is > 0 and <= 4000 ? $"NVARCHAR({laenge})" : "NVARCHAR(MAX)";
        }
    }
}
