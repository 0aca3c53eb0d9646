/*
 * Stores and reads free-form key/value pairs attached to a record in one SQL Server table. Each
 * pair is scoped by the firm id from the injected provider, a module name and a record id. Every
 * public method takes a fresh connection from the factory, uses it, and disposes it before
 * returning; the two delegates are the only state shared between calls. Reads return
 * case-insensitive dictionaries keyed by column key. Writes either replace a record's whole set
 * inside one transaction, upsert or delete a single pair, or delete by record or by column. Null
 * or empty values are skipped or deleted on write, and the counting and listing queries ignore
 * values that are blank after trimming.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Variante: Lookup-Tabelle module_record_custom_values.
    /// Generische Zuordnung pro
    /// (firma_id, module_name, record_id, column_unique_key).
    /// </summary>
    public sealed class SqlModuleRecordCustomValuesRepository : IModuleRecordCustomValuesRepository
    {
        /// <summary>
        /// Only GetByRecordsAsync interpolates this constant into its SQL; the other queries spell
        /// the table name literally, so a rename has to touch both.
        /// </summary>
        private const string Tbl = "module_record_custom_values";

        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Invoked once at the start of each operation, so every call is scoped to whatever firm
        /// the provider returns at that moment.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;

        public SqlModuleRecordCustomValuesRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
        }

        /// <summary>
        /// Returns every pair stored for one record, or an empty dictionary if there are none.
        /// Unlike the write methods, a record id of zero or below is not rejected here; it is
        /// simply queried.
        /// </summary>
        public async Task<Dictionary<string, string?>> GetByRecordAsync(string moduleName, int recordId)
        {
            if (string.IsNullOrWhiteSpace(moduleName)) throw new ArgumentNullException(nameof(moduleName));
            int firmaId = _firmaIdProvider();
            var dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT [column_unique_key], [value]
FROM dbo.[module_record_custom_values]
WHERE [firma_id] = @firma AND [module_name] = @mod AND [record_id] = @rid;";
            cmd.Parameters.AddWithValue("@firma", firmaId);
            cmd.Parameters.AddWithValue("@mod", moduleName);
            cmd.Parameters.AddWithValue("@rid", recordId);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var key = r.IsDBNull(0) ? null : r.GetString(0);
                var val = r.IsDBNull(1) ? null : r.GetString(1);
                // Rows with a null or empty key are dropped. Because the dictionary ignores case,
                // rows whose keys differ only in casing collapse into one entry, and the last row
                // read wins.
                if (!string.IsNullOrEmpty(key)) dict[key] = val;
            }
            return dict;
        }

        /// <summary>
        /// Batch form of GetByRecordAsync that returns record id to pairs. A record with no stored
        /// pairs is absent from the result rather than mapped to an empty dictionary, so callers
        /// should use TryGetValue.
        /// </summary>
        public async Task<Dictionary<int, Dictionary<string, string?>>> GetByRecordsAsync(
            string moduleName, IEnumerable<int> recordIds)
        {
            if (string.IsNullOrWhiteSpace(moduleName)) throw new ArgumentNullException(nameof(moduleName));
            // Non-positive and duplicate ids are removed first, so [5, 0, 5, -2, 7] becomes [5,
            // 7]. A null or fully filtered list returns an empty result before the firm provider
            // is called or a connection is opened.
            var ids = (recordIds ?? Array.Empty<int>()).Where(i => i > 0).Distinct().ToList();
            var result = new Dictionary<int, Dictionary<string, string?>>();
            if (ids.Count == 0) return result;

            int firmaId = _firmaIdProvider();
            await using var con = _connectionFactory();
            await con.OpenAsync();

            // IN-Clause in Blöcken, um den SQL-Server nicht mit tausenden Parametern zu überladen.
            const int chunkSize = 1000;
            // With 2500 ids there are three passes, at offsets 0, 1000 and 2000, of 1000, 1000 and
            // 500 ids. Each pass binds at most 1002 parameters, which stays below SQL Server's
            // limit of 2100 per command.
            for (int offset = 0; offset < ids.Count; offset += chunkSize)
            {
                var chunk = ids.Skip(offset).Take(chunkSize).ToList();
                await using var cmd = con.CreateCommand();
                var paramNames = new List<string>(chunk.Count);
                for (int i = 0; i < chunk.Count; i++)
                {
                    // Names restart at @id0 in every pass; this works because each pass builds a
                    // new command.
                    var p = "@id" + i;
                    paramNames.Add(p);
                    cmd.Parameters.AddWithValue(p, chunk[i]);
                }
                cmd.Parameters.AddWithValue("@firma", firmaId);
                cmd.Parameters.AddWithValue("@mod", moduleName);
                // Only generated parameter names are joined into the IN list. The id values
                // themselves travel as parameters.
                cmd.CommandText = $@"
SELECT [record_id], [column_unique_key], [value]
FROM dbo.[{Tbl}]
WHERE [firma_id] = @firma AND [module_name] = @mod
  AND [record_id] IN ({string.Join(",", paramNames)});";

                // The reader is disposed at the end of each pass, before the next command runs on
                // the same connection. SqlClient allows only one open reader per connection unless
                // multiple active result sets are enabled.
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    int rid = r.GetInt32(0);
                    var key = r.IsDBNull(1) ? null : r.GetString(1);
                    var val = r.IsDBNull(2) ? null : r.GetString(2);
                    if (string.IsNullOrEmpty(key)) continue;
                    if (!result.TryGetValue(rid, out var dict))
                    {
                        dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                        result[rid] = dict;
                    }
                    dict[key] = val;
                }
            }
            return result;
        }

        /// <summary>
        /// Replaces the record's entire set with the given pairs. A record id of zero or below
        /// returns without touching the database. A null dictionary is treated as empty, so it
        /// deletes every existing pair for the record.
        /// </summary>
        public async Task SaveRecordAsync(
            string moduleName, int recordId, IDictionary<string, string?> values)
        {
            if (string.IsNullOrWhiteSpace(moduleName)) throw new ArgumentNullException(nameof(moduleName));
            if (recordId <= 0) return;
            values ??= new Dictionary<string, string?>();
            int firmaId = _firmaIdProvider();

            await using var con = _connectionFactory();
            await con.OpenAsync();
            // The cast is needed because BeginTransactionAsync returns DbTransaction, while
            // SqlCommand.Transaction requires a SqlTransaction.
            await using var tx = (SqlTransaction)await con.BeginTransactionAsync();
            try
            {
                // 1) Bestehende Werte löschen (wir überschreiben das gesamte Tupelset).
                await using (var del = con.CreateCommand())
                {
                    // SqlClient rejects a command on a connection with a pending transaction
                    // unless the command is enlisted in that transaction. Every command in this
                    // block therefore gets tx.
                    del.Transaction = tx;
                    del.CommandText = @"
DELETE FROM dbo.[module_record_custom_values]
WHERE [firma_id] = @firma AND [module_name] = @mod AND [record_id] = @rid;";
                    del.Parameters.AddWithValue("@firma", firmaId);
                    del.Parameters.AddWithValue("@mod", moduleName);
                    del.Parameters.AddWithValue("@rid", recordId);
                    await del.ExecuteNonQueryAsync();
                }

                // 2) Neue Paare INSERTen (nur nicht-leere Werte).
                foreach (var kvp in values)
                {
                    // Pairs with a whitespace key are skipped. Pairs with a null or empty value
                    // are skipped in the next check, but a whitespace-only value is still
                    // inserted.
                    if (string.IsNullOrWhiteSpace(kvp.Key)) continue;
                    if (string.IsNullOrEmpty(kvp.Value)) continue;
                    await using var ins = con.CreateCommand();
                    ins.Transaction = tx;
                    ins.CommandText = @"
INSERT INTO dbo.[module_record_custom_values]
([firma_id],[module_name],[record_id],[column_unique_key],[value],[last_modified])
VALUES (@firma,@mod,@rid,@key,@val,@lm);";
                    ins.Parameters.AddWithValue("@firma", firmaId);
                    ins.Parameters.AddWithValue("@mod", moduleName);
                    ins.Parameters.AddWithValue("@rid", recordId);
                    ins.Parameters.AddWithValue("@key", kvp.Key);
                    ins.Parameters.AddWithValue("@val", (object?)kvp.Value ?? DBNull.Value);
                    // The timestamp is taken per row, so rows written in one save can differ
                    // slightly in last_modified.
                    ins.Parameters.AddWithValue("@lm", DateTime.UtcNow);
                    await ins.ExecuteNonQueryAsync();
                }

                // Committing only after every insert makes the delete and the inserts succeed or
                // fail together. An exception from any insert leaves the old set in place.
                await tx.CommitAsync();
            }
            catch
            {
                // Errors from the rollback are swallowed so that the original exception is the one
                // rethrown.
                try { await tx.RollbackAsync(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Upserts or removes a single pair, without a transaction. A blank module name or key
        /// throws, while a record id of zero or below returns silently.
        /// </summary>
        public async Task SetValueAsync(string moduleName, int recordId, string columnUniqueKey, string? value)
        {
            if (string.IsNullOrWhiteSpace(moduleName)) throw new ArgumentNullException(nameof(moduleName));
            if (string.IsNullOrWhiteSpace(columnUniqueKey)) throw new ArgumentNullException(nameof(columnUniqueKey));
            if (recordId <= 0) return;
            int firmaId = _firmaIdProvider();

            await using var con = _connectionFactory();
            await con.OpenAsync();

            // A null or empty value deletes the pair instead of storing it. A whitespace-only
            // value falls through to the MERGE and is stored.
            if (string.IsNullOrEmpty(value))
            {
                // Leerer Wert -> Paar entfernen.
                await using var del = con.CreateCommand();
                del.CommandText = @"
DELETE FROM dbo.[module_record_custom_values]
WHERE [firma_id] = @firma AND [module_name] = @mod AND [record_id] = @rid AND [column_unique_key] = @key;";
                del.Parameters.AddWithValue("@firma", firmaId);
                del.Parameters.AddWithValue("@mod", moduleName);
                del.Parameters.AddWithValue("@rid", recordId);
                del.Parameters.AddWithValue("@key", columnUniqueKey);
                await del.ExecuteNonQueryAsync();
                return;
            }

            await using var cmd = con.CreateCommand();
            // The MERGE matches on all four scope columns. A matching row gets the new value and
            // timestamp; otherwise one row is inserted, all in a single statement.
            cmd.CommandText = @"
MERGE dbo.[module_record_custom_values] AS T
USING (SELECT @firma AS firma_id, @mod AS module_name, @rid AS record_id, @key AS column_unique_key) AS S
ON (T.[firma_id] = S.firma_id AND T.[module_name] = S.module_name AND T.[record_id] = S.record_id AND T.[column_unique_key] = S.column_unique_key)
WHEN MATCHED THEN UPDATE SET [value] = @val, [last_modified] = @lm
WHEN NOT MATCHED THEN INSERT ([firma_id],[module_name],[record_id],[column_unique_key],[value],[last_modified])
                       VALUES (@firma,@mod,@rid,@key,@val,@lm);";
            cmd.Parameters.AddWithValue("@firma", firmaId);
            cmd.Parameters.AddWithValue("@mod", moduleName);
            cmd.Parameters.AddWithValue("@rid", recordId);
            cmd.Parameters.AddWithValue("@key", columnUniqueKey);
            cmd.Parameters.AddWithValue("@val", (object?)value ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@lm", DateTime.UtcNow);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Removes all pairs of one record for the current firm and module. A record id of zero or
        /// below returns without a query.
        /// </summary>
        public async Task DeleteRecordAsync(string moduleName, int recordId)
        {
            if (string.IsNullOrWhiteSpace(moduleName)) throw new ArgumentNullException(nameof(moduleName));
            if (recordId <= 0) return;
            int firmaId = _firmaIdProvider();

            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[module_record_custom_values]
WHERE [firma_id] = @firma AND [module_name] = @mod AND [record_id] = @rid;";
            cmd.Parameters.AddWithValue("@firma", firmaId);
            cmd.Parameters.AddWithValue("@mod", moduleName);
            cmd.Parameters.AddWithValue("@rid", recordId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Removes one column's values across every record of the module for the current firm. A
        /// blank key returns silently here, whereas SetValueAsync throws on one.
        /// </summary>
        public async Task DeleteColumnAsync(string moduleName, string columnUniqueKey)
        {
            if (string.IsNullOrWhiteSpace(moduleName)) throw new ArgumentNullException(nameof(moduleName));
            if (string.IsNullOrWhiteSpace(columnUniqueKey)) return;
            int firmaId = _firmaIdProvider();

            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.[module_record_custom_values]
WHERE [firma_id] = @firma AND [module_name] = @mod AND [column_unique_key] = @key;";
            cmd.Parameters.AddWithValue("@firma", firmaId);
            cmd.Parameters.AddWithValue("@mod", moduleName);
            cmd.Parameters.AddWithValue("@key", columnUniqueKey);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Counts non-blank values per column key. Every requested key is pre-seeded with 0, and
        /// keys returned by the query are added even if they were not requested. Requesting
        /// ["a","b"] against stored counts a:3 and c:1 yields {a:3, b:0, c:1}.
        /// </summary>
        public async Task<Dictionary<string, int>> CountValuesByColumnAsync(
            string moduleName, IReadOnlyCollection<string> columnUniqueKeys)
        {
            if (string.IsNullOrWhiteSpace(moduleName)) throw new ArgumentNullException(nameof(moduleName));
            int firmaId = _firmaIdProvider();

            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in (columnUniqueKeys ?? Array.Empty<string>()))
            {
                if (!string.IsNullOrWhiteSpace(key)) result[key] = 0;
            }

            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            // The query groups by the exact stored key and excludes null values and values that
            // become empty after trimming spaces.
            cmd.CommandText = @"
SELECT [column_unique_key], COUNT(*)
FROM dbo.[module_record_custom_values]
WHERE [firma_id] = @firma AND [module_name] = @mod
  AND [value] IS NOT NULL AND LTRIM(RTRIM([value])) <> N''
GROUP BY [column_unique_key];";
            cmd.Parameters.AddWithValue("@firma", firmaId);
            cmd.Parameters.AddWithValue("@mod", moduleName);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                if (r.IsDBNull(0)) continue;
                var key = r.GetString(0);
                int count = r.GetInt32(1);
                if (string.IsNullOrWhiteSpace(key)) continue;
                // Counts are added rather than assigned because the dictionary ignores case. If
                // the database groups "A" (2 rows) and "a" (1 row) separately, they merge into one
                // entry with 3.
                result[key] = (result.TryGetValue(key, out var prev) ? prev : 0) + count;
            }
            return result;
        }

        /// <summary>
        /// Returns up to max non-blank values of one column, newest last_modified first, with ties
        /// ordered by ascending record id. A blank key or a max of zero or below returns an empty
        /// list without opening a connection.
        /// </summary>
        public async Task<List<CustomFieldValueEntry>> GetColumnValuesAsync(
            string moduleName, string columnUniqueKey, int max)
        {
            if (string.IsNullOrWhiteSpace(moduleName)) throw new ArgumentNullException(nameof(moduleName));
            var liste = new List<CustomFieldValueEntry>();
            if (string.IsNullOrWhiteSpace(columnUniqueKey) || max <= 0) return liste;

            int firmaId = _firmaIdProvider();
            await using var con = _connectionFactory();
            await con.OpenAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP (@max) [record_id], [value], [last_modified]
FROM dbo.[module_record_custom_values]
WHERE [firma_id] = @firma AND [module_name] = @mod AND [column_unique_key] = @key
  AND [value] IS NOT NULL AND LTRIM(RTRIM([value])) <> N''
ORDER BY [last_modified] DESC, [record_id] ASC;";
            // TOP takes its row limit from this parameter, so the limit is bound like any other
            // value and is not spliced into the SQL text.
            cmd.Parameters.AddWithValue("@max", max);
            cmd.Parameters.AddWithValue("@firma", firmaId);
            cmd.Parameters.AddWithValue("@mod", moduleName);
            cmd.Parameters.AddWithValue("@key", columnUniqueKey);

            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // A null value is mapped to an empty string and a null timestamp to
                // DateTime.MinValue, so entries never carry nulls.
                liste.Add(new CustomFieldValueEntry(
                    r.GetInt32(0),
                    r.IsDBNull(1) ? string.Empty : r.GetString(1),
                    r.IsDBNull(2) ? DateTime.MinValue : r.GetDateTime(2)));
            }
            return liste;
        }
    }
}
