/*
 * Builds parameterized INSERT and UPDATE statements for a model type by matching its public
 * read/write properties against the live columns of a dbo table, which are read from SQL Server's
 * catalog views. BuildInsertAsync and BuildUpdateAsync each load the table schema, cached per
 * connection string and table, and the property map, cached per type. They choose the columns,
 * generate the SQL, and return a plan. The caller then calls that plan's FillParams for each model
 * to bind the values. During binding, firm and user columns are taken from an SqlRepoContext,
 * early DateTimes are clamped, enums become integers, objects bound for text columns are
 * serialized to JSON, and null parameters are typed from the schema. Both caches are static, so
 * every builder instance shares them.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Reflection;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database;

/// <summary>
/// Liest DB-Schema (SqlConnection) und baut dynamische INSERT/UPDATE-Plans auf Basis eines Modells.
/// Der Mapping-Name wird nach außen nur über [Column(...)] / [PrimaryKey(...)] geregelt.
/// </summary>
public sealed class SqlAutoCommandBuilder
	{
	/// <summary>
	/// Only schemas with at least one column are stored here, so a table that does not exist yet is
	/// read again on every call until it appears.
	/// </summary>
	private static readonly ConcurrentDictionary<string, SqlTableSchema> _schemaCache = new();

	/// <summary>
	/// Holds one case-insensitive column-name-to-property dictionary per model type, built by
	/// GetColumnMap and then reused by every plan for that type.
	/// </summary>
	private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> _mapCache = new();

	/// <summary>
	/// Holds the SQL text, the ordered columns it binds and the columns that must not resolve to
	/// null. Map and schema are the cached instances, so they are shared with other plans.
	/// </summary>
	public sealed class SqlInsertPlan<T> where T : class, new()
		{
		private readonly Dictionary<string, PropertyInfo> _map;
		private readonly SqlTableSchema _schema;

		public string Table { get; }
		public string Sql { get; }
		public IReadOnlyList<string> Columns { get; }
		public IReadOnlyCollection<string> RequiredColumns { get; }

		internal SqlInsertPlan(string table, string sql, List<string> cols, HashSet<string> required, Dictionary<string, PropertyInfo> map,
			SqlTableSchema schema)
			{
			Table = table; Sql = sql; Columns = cols; RequiredColumns = required; _map = map; _schema = schema;
			}

		/// <summary>
		/// Adds one parameter per column, in Columns order, named "@" plus the column name as
		/// BuildInsertSql expects. Parameters are only added, never cleared, so each call needs a
		/// command without them. A required column that resolves to null throws before anything
		/// runs; whitespace text for NOT NULL columns is passed through, so it does not trip this
		/// check.
		/// </summary>
		public void FillParams(SqlCommand cmd, T model, SqlRepoContext ctx)
			{
			foreach (var col in Columns)
				{
				var val = ResolveValue(col, model, ctx);

				if (RequiredColumns.Contains(col) && val == null)
					throw new InvalidOperationException($"Pflichtfeld fehlt: dbo.{Table}.{col}");

				AddTypedParameter(cmd, col, val, _schema);
				}
			}

		/// <summary>
		/// Tries sources in this order: the context for the firm and user columns, so model
		/// properties mapped to those names are ignored on insert; then a directly mapped property;
		/// then a "Json" column built from its base property; otherwise null.
		/// </summary>
		private object? ResolveValue(string col, T model, SqlRepoContext ctx)
			{
			if (col.Equals("firma_id", StringComparison.OrdinalIgnoreCase) || col.Equals("firma_id", StringComparison.OrdinalIgnoreCase)) return ctx.firma_id;
			if (col.Equals("user_id", StringComparison.OrdinalIgnoreCase) || col.Equals("UserId", StringComparison.OrdinalIgnoreCase)) return ctx.UserId;

			if (_map.TryGetValue(col, out var prop))
				{
				var val = prop.GetValue(model);
				if (val == null) return null;
				// Values below the lower bound of SQL Server's datetime type, such as
				// default(DateTime), are raised to that bound.
				if (val is DateTime dt && dt < new DateTime(1753, 1, 1))
				    return new DateTime(1753, 1, 1);
				
				var propType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;

				// Enums bind as their underlying integral value; an int-based member with value 2
				// is sent as int 2, not as its name.
				if (propType.IsEnum)
					{
					var underlying = Enum.GetUnderlyingType(propType);
					return Convert.ChangeType(val, underlying, CultureInfo.InvariantCulture);
					}

				// Blank strings become NULL, except for a known NOT NULL column, where the
				// original string is kept so the value stays non-null.
				if (val is string s && string.IsNullOrWhiteSpace(s))
					{
					// NOT NULL-Textspalten werden normalisiert, damit keine DBNull-Zuweisung fehlschlägt.
					if (_schema.Columns.TryGetValue(col, out var textCol) && !textCol.IsNullable) return s;
					return null;
					}

				// Every other non-null value, such as a list or nested object, goes through
				// NormalizeValueForSql, which may turn it into JSON text.
				return NormalizeValueForSql(col, val, _schema);
				}

			// For a column such as "RezepturJson", the last four characters are cut to find the
			// property mapped as "Rezeptur". A string passes through, with blank becoming null;
			// anything else is serialized with default System.Text.Json options.
			if (col.EndsWith("Json", StringComparison.OrdinalIgnoreCase))
				{
				var baseName = col.Substring(0, col.Length - 4);
				if (_map.TryGetValue(baseName, out var prop2))
					{
					var val = prop2.GetValue(model);
					if (val == null) return null;
					if (val is string s) return string.IsNullOrWhiteSpace(s) ? null : s;
					return System.Text.Json.JsonSerializer.Serialize(val);
					}
				}

			// A column with no source yields null, which AddTypedParameter turns into a typed
			// DBNull unless the required check in FillParams throws first.
			return null;
			}
		}

	/// <summary>
	/// Mirrors the insert plan, but the key column, and the firm column when IncludeFirmaIdInWhere
	/// is set, are left out of SetColumns and bound only as WHERE parameters.
	/// </summary>
	public sealed class SqlUpdatePlan<T> where T : class, new()
		{
		private readonly Dictionary<string, PropertyInfo> _map;
		private readonly SqlTableSchema _schema;

		public string Table { get; }
		public string Sql { get; }
		public IReadOnlyList<string> SetColumns { get; }
		public IReadOnlyCollection<string> RequiredSetColumns { get; }
		public string IdColumn { get; }
		public string FirmaIdColumn { get; }
		public bool IncludeFirmaIdInWhere { get; }

		internal SqlUpdatePlan(string table, string sql, List<string> setCols, HashSet<string> requiredSetCols,
			Dictionary<string, PropertyInfo> map, SqlTableSchema schema, string idColumn, string firmaIdColumn, bool includeFirmaIdInWhere)
			{
			Table = table; Sql = sql; SetColumns = setCols; RequiredSetColumns = requiredSetCols; _map = map; _schema = schema;
			IdColumn = idColumn; FirmaIdColumn = firmaIdColumn; IncludeFirmaIdInWhere = includeFirmaIdInWhere;
			}

		public void FillParams(SqlCommand cmd, T model, SqlRepoContext ctx, int idValue)
			{
			foreach (var col in SetColumns)
				{
				var val = ResolveValue(col, model, ctx);
				if (RequiredSetColumns.Contains(col) && val == null)
					throw new InvalidOperationException($"Pflichtfeld fehlt: dbo.{Table}.{col}");
				AddTypedParameter(cmd, col, val, _schema);
				}

			cmd.Parameters.AddWithValue($"@{IdColumn}", idValue);
			if (IncludeFirmaIdInWhere) cmd.Parameters.AddWithValue($"@{FirmaIdColumn}", ctx.firma_id);
			}

		/// <summary>
		/// Unlike the insert path, firma_id is not taken from ctx here; when it is a SET column,
		/// its value comes from the model property. Enums reach their conversion through
		/// NormalizeValueForSql, and a null property value returns null from there.
		/// </summary>
		private object? ResolveValue(string col, T model, SqlRepoContext ctx)
			{
			if (col.Equals("user_id", StringComparison.OrdinalIgnoreCase) || col.Equals("UserId", StringComparison.OrdinalIgnoreCase)) return ctx.UserId;
			if (_map.TryGetValue(col, out var prop))
				{
				var val = prop.GetValue(model);
				if (val is string s && string.IsNullOrWhiteSpace(s))
					{
					if (_schema.Columns.TryGetValue(col, out var textCol) && !textCol.IsNullable) return s;
					return null;
					}

				if (val is DateTime dt && dt < new DateTime(1753, 1, 1))
				    return new DateTime(1753, 1, 1);
                    
				return NormalizeValueForSql(col, val, _schema);
				}

			// Same "Json" column fallback as on insert: strings pass through with blank becoming
			// null, other objects are serialized.
			if (col.EndsWith("Json", StringComparison.OrdinalIgnoreCase))
				{
				var baseName = col.Substring(0, col.Length - 4);
				if (_map.TryGetValue(baseName, out var prop2))
					{
					var val = prop2.GetValue(model);
					if (val == null) return null;
					if (val is string s) return string.IsNullOrWhiteSpace(s) ? null : s;
					return System.Text.Json.JsonSerializer.Serialize(val);
					}
				}

			return null;
			}
		}

	/// <summary>
	/// Values supplied per call: firma_id is written on insert and restricts UPDATE rows, and
	/// UserId fills user_id or UserId columns on both paths.
	/// </summary>
	public sealed class SqlRepoContext
		{
		public int firma_id { get; }
		public Guid UserId { get; }
		public SqlRepoContext(int firma_id, Guid userId) { this.firma_id = firma_id; UserId = userId; }
		}

	/// <summary>
	/// Column names are compared ignoring case, so a model name like "Name" matches a column
	/// "name". An empty Columns means OBJECT_ID found no such table.
	/// </summary>
	public sealed class SqlTableSchema
		{
		public string Table { get; init; } = "";
		public Dictionary<string, SqlColumnSchema> Columns { get; init; }
			= new(StringComparer.OrdinalIgnoreCase);
		}

	/// <summary>
	/// One column as read from sys.columns. Precision and scale are read as 0 when the query
	/// returns NULL, and a precision of 0 keeps AddTypedParameter from setting them.
	/// </summary>
	public sealed class SqlColumnSchema
		{
		public string Name { get; init; } = "";
		public string DataType { get; init; } = "";
		public bool IsNullable { get; init; }
		public bool IsIdentity { get; init; }
		public bool HasDefault { get; init; }
		public byte NumericPrecision { get; init; }
		public byte NumericScale { get; init; }
		}

	/// <summary>
	/// Candidates are the mapped column names, plus a "Json" column for any name missing from the
	/// table, plus firma_id, user_id or UserId when the table has them. For example, a model with
	/// Name and Rezeptur on a table with an identity id, Name, RezepturJson and firma_id yields
	/// Name, RezepturJson and firma_id. The SQL and FillParams use one list, so their order stays
	/// aligned.
	/// </summary>
	public async Task<SqlInsertPlan<T>> BuildInsertAsync<T>(SqlConnection con, string tableName, SqlTransaction? tx = null,
		IEnumerable<string>? excludeColumns = null)
	    where T : class, new()
	    {
	    var schema = await GetSchemaAsync(con, tableName, tx);
	    var map = GetColumnMap<T>();

	    // Mit JSON-Feldern ergänzen (z. B. RezepturJson)
	    var mappedSet = map.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
	    foreach (var key in map.Keys)
	        {
	        // The "Json" column is added only when the plain name is absent, so a table with both
	        // columns binds the plain one.
	        if (!schema.Columns.ContainsKey(key) && schema.Columns.ContainsKey(key + "Json"))
	            mappedSet.Add(key + "Json");
	        }

	    if (schema.Columns.ContainsKey("firma_id")) mappedSet.Add("firma_id");
	    if (schema.Columns.ContainsKey("user_id")) mappedSet.Add("user_id");
	    if (schema.Columns.ContainsKey("UserId")) mappedSet.Add("UserId");
	    if (schema.Columns.ContainsKey("ProduktID")) mappedSet.Add("id");

	    // This runs after the candidates are built but before filtering, so an unknown table
	    // reports as missing instead of as having no mappable columns.
	    if (schema.Columns.Count == 0)
	        throw new InvalidOperationException($"Tabelle 'dbo.{tableName}' wurde nicht in der Datenbank gefunden. Bitte Migration ausführen (z.B. 005_VersandModule.sql).");
	        
	    var insertCols = mappedSet
	        .Where(c => schema.Columns.TryGetValue(c, out var ci) && !ci.IsIdentity)
	        .Where(c => !c.Equals("id", StringComparison.OrdinalIgnoreCase))
	        .Where(c => !IsRowVersion(schema, c))
	        .Where(c => excludeColumns == null || !excludeColumns.Contains(c, StringComparer.OrdinalIgnoreCase))
	        .Distinct(StringComparer.OrdinalIgnoreCase)
	        .ToList();
	    
	    // Reached when nothing survives the filters: identity columns, any column named id,
	    // rowversion columns and excluded names are dropped.
	    if (insertCols.Count == 0)
	        throw new InvalidOperationException($"Keine mapbaren Spalten für INSERT in 'dbo.{tableName}' gefunden. Prüfe ob die Column-Attribute des Modells mit den DB-Spalten übereinstimmen.");

	    // Pflichtfelder = NOT NULL, keine Default, nicht Identity
	    var required = insertCols
	        .Where(c => schema.Columns.TryGetValue(c, out var ci) && !ci.IsNullable && !ci.HasDefault && !ci.IsIdentity)
	        .ToHashSet(StringComparer.OrdinalIgnoreCase);

	    // SQL
	    var sql = BuildInsertSql(tableName, insertCols);
	    // The required set holds NOT NULL columns without a default constraint; identity columns
	    // were already removed above.
	    return new SqlInsertPlan<T>(tableName, sql, insertCols, required, map, schema);
	    }


	/// <summary>
	/// Unlike insert, the firm and user columns are not added automatically. They are SET only when
	/// the model maps them, and idColumn is removed rather than a literal "id".
	/// </summary>
	public async Task<SqlUpdatePlan<T>> BuildUpdateAsync<T>(SqlConnection con, string tableName,
		string idColumn = "id", string firmaIdColumn = "firma_id", SqlTransaction? tx = null, IEnumerable<string>? excludeColumns = null)
	    where T : class, new()
	    {
	    var schema = await GetSchemaAsync(con, tableName, tx);
	    var map = GetColumnMap<T>();

	    // The table named Firmen never gets the firm filter; other tables get it only if they have
	    // firmaIdColumn. For Firmen the result is just WHERE [id] = @id.
	    var includeFirmaIdInWhere = !tableName.Equals("Firmen", StringComparison.OrdinalIgnoreCase)
	        && schema.Columns.ContainsKey(firmaIdColumn);

	    var mappedSet = map.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
	    foreach (var key in map.Keys)
	        {
	        if (!schema.Columns.ContainsKey(key) && schema.Columns.ContainsKey(key + "Json"))
	            mappedSet.Add(key + "Json");
	        }

	    if (schema.Columns.Count == 0)
	        throw new InvalidOperationException($"Tabelle 'dbo.{tableName}' wurde nicht in der Datenbank gefunden. Bitte Migration ausführen (z.B. 005_VersandModule.sql).");

	    // SETS: mapped columns ∩ DB columns, minus id/firma in where, minus identity
	    var setCols = mappedSet
	        .Where(c => schema.Columns.TryGetValue(c, out var ci) && !ci.IsIdentity)
	        .Where(c => !c.Equals(idColumn, StringComparison.OrdinalIgnoreCase))
	        .Where(c => includeFirmaIdInWhere ? !c.Equals(firmaIdColumn, StringComparison.OrdinalIgnoreCase) : true)
	        .Where(c => !IsRowVersion(schema, c))
	        .Where(c => excludeColumns == null || !excludeColumns.Contains(c, StringComparer.OrdinalIgnoreCase))
	        .Distinct(StringComparer.OrdinalIgnoreCase)
	        .ToList();

	    // Same required rule as on insert, applied to the SET columns only.
	    var required = setCols
	        .Where(c => schema.Columns.TryGetValue(c, out var ci) && !ci.IsNullable && !ci.HasDefault && !ci.IsIdentity)
	        .ToHashSet(StringComparer.OrdinalIgnoreCase);

	    var sql = BuildUpdateSql(tableName, setCols, idColumn, firmaIdColumn, includeFirmaIdInWhere);
	    return new SqlUpdatePlan<T>(tableName, sql, setCols, required, map, schema, idColumn, firmaIdColumn, includeFirmaIdInWhere);
	    }

	/// <summary>
	/// Column names of the table, read from the database on every call (not from the schema cache),
	/// compared ignoring case.
	/// </summary>
	public async Task<IReadOnlySet<string>> SpaltenAsync(SqlConnection con, string tableName, SqlTransaction? tx = null)
	    => (await ReadSchemaAsync(con, tableName, tx)).Columns.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Timestamp and rowversion values are generated by the server and cannot be written, so both
	/// builders drop them.
	/// </summary>
	private static bool IsRowVersion(SqlTableSchema schema, string col)
	    => schema.Columns.TryGetValue(col, out var ci) &&
	       (ci.DataType.Equals("timestamp", StringComparison.OrdinalIgnoreCase) || ci.DataType.Equals("rowversion", StringComparison.OrdinalIgnoreCase));

	    /// <summary>
	    /// The connection string is part of the key, so different databases never share an entry.
	    /// An empty cached schema is ignored and the table is read again.
	    /// </summary>
	    private async Task<SqlTableSchema> GetSchemaAsync(SqlConnection con, string table, SqlTransaction? tx)
	    {
	    var cacheKey = $"{con.ConnectionString}||dbo.{table}";
	    if (_schemaCache.TryGetValue(cacheKey, out var cachedEmpty))
	        {
	        if (cachedEmpty.Columns.Count > 0)
	            return cachedEmpty;
	        }

	    var loaded = await ReadSchemaAsync(con, table, tx);
	    if (loaded.Columns.Count > 0)
	        _schemaCache[cacheKey] = loaded;
	    return loaded;
	    }


    /// <summary>
    /// A column name comes from the DataAnnotations [Column] name, else the Postgrest Column
    /// attribute, else the property name. Properties that cannot be both read and written are
    /// skipped, as are those carrying any attribute whose type name is JsonIgnoreAttribute. A
    /// Postgrest PrimaryKey name adds a second key for the same property. If two properties map to
    /// the same name, the later one wins. Concurrent first calls may each build a map, and the last
    /// write is kept.
    /// </summary>
    private static Dictionary<string, PropertyInfo> GetColumnMap<T>()
	    {
	    var type = typeof(T);
	    if (_mapCache.TryGetValue(type, out var cached)) return cached;

	    var dict = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);

	    foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
	        {
	        if (!p.CanRead || !p.CanWrite) continue;
	        if (p.GetCustomAttributes(true).Any(a => a.GetType().Name == "JsonIgnoreAttribute")) continue;

	        var colName =
	            p.GetCustomAttribute<ColumnAttribute>()?.Name;
	        if (string.IsNullOrWhiteSpace(colName))
	            colName = p.GetCustomAttribute<Supabase.Postgrest.Attributes.ColumnAttribute>()?.ColumnName;
	        if (string.IsNullOrWhiteSpace(colName))
	            colName = p.Name;

	        var pkAttr = p.GetCustomAttribute<Supabase.Postgrest.Attributes.PrimaryKeyAttribute>();
	        if (pkAttr != null && !string.IsNullOrWhiteSpace(pkAttr.ColumnName))
	            dict[pkAttr.ColumnName] = p;
	        dict[colName] = p;
	        }
	    _mapCache[type] = dict;
	    return dict;
	    }

	/// <summary>
	/// Reads all columns of dbo plus the table name, with the name passed as a parameter.
	/// HasDefault comes from a matching default constraint. The transaction is set on the command
	/// because SqlClient requires it while the connection has an open local transaction.
	/// </summary>
	private static async Task<SqlTableSchema> ReadSchemaAsync(SqlConnection con, string table, SqlTransaction? tx)
		{
		var schema = new SqlTableSchema { Table = table };
		var sql = @"
SELECT
    c.name AS ColumnName,
    t.name AS DataType,
    c.is_nullable,
    c.is_identity,
    CASE WHEN dc.definition IS NULL THEN 0 ELSE 1 END AS HasDefault,
    c.precision AS NumericPrecision,
    c.scale AS NumericScale
FROM sys.columns c
JOIN sys.types t ON c.user_type_id = t.user_type_id
LEFT JOIN sys.default_constraints dc ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id
WHERE c.object_id = OBJECT_ID('dbo.' + @table);";

		await using var cmd = new SqlCommand(sql, con);
		cmd.Transaction = tx;
		cmd.Parameters.AddWithValue("@table", table);

		// The reads below use ordinals 0 to 6 in SELECT-list order, so reordering the query breaks
		// them.
		await using var r = await cmd.ExecuteReaderAsync();
		while (await r.ReadAsync())
			{
            var col = new SqlColumnSchema
				{
				Name = r.GetString(0),
				DataType = r.GetString(1),
				IsNullable = r.GetBoolean(2),
				IsIdentity = r.GetBoolean(3),
				HasDefault = r.GetInt32(4) == 1,
				NumericPrecision = r.IsDBNull(5) ? (byte)0 : r.GetByte(5),
				NumericScale = r.IsDBNull(6) ? (byte)0 : r.GetByte(6)
				};
			schema.Columns[col.Name] = col;
			}

		return schema;
		}

	/// <summary>
	/// Parameter names are "@" plus the column name, matching AddTypedParameter. The trailing
	/// SELECT returns the new identity as int, or NULL for a table without one.
	/// </summary>
	private static string BuildInsertSql(string table, List<string> cols)
		{
		var colList = string.Join(",\n    ", cols.Select(c => "[" + c + "]"));
		var valList = string.Join(",\n    ", cols.Select(c => "@" + c));

		return $@"
INSERT INTO dbo.[{table}]
(
    {colList}
)
VALUES
(
    {valList}
);
SELECT CAST(SCOPE_IDENTITY() as int);";
		}

	private static string BuildUpdateSql(string table, List<string> setCols, string idCol, string firmaIdCol, bool includeFirmaIdInWhere)
		{
		var sets = string.Join(",\n    ", setCols.Select(c => "[" + c + "] = @" + c));
		var where = includeFirmaIdInWhere
			? $"WHERE [{idCol}] = @{idCol} AND [{firmaIdCol}] = @{firmaIdCol};"
			: $"WHERE [{idCol}] = @{idCol};";

		return $@"
UPDATE dbo.[{table}]
SET
    {sets}
{where}";
		}

    /// <summary>
    /// A decimal bound for a decimal or numeric column gets precision and scale from the schema; a
    /// decimal(18,4) column gives Precision 18 and Scale 4, not values inferred from the number.
    /// Other non-null values let AddWithValue infer the type. A null gets the column's SqlDbType,
    /// because an untyped DBNull is sent as nvarchar and SQL Server rejects that for varbinary.
    /// Size -1 means max length.
    /// </summary>
    internal static void AddTypedParameter(SqlCommand cmd, string col, object? value, SqlTableSchema schema)
    {
        if (value != null)
        {
            // Präzision exakt aus DB-Schema 
            if (value is decimal dec &&
                schema.Columns.TryGetValue(col, out var decMeta) &&
                IsDecimalDataType(decMeta.DataType) &&
                decMeta.NumericPrecision > 0)
            {
                var p = cmd.Parameters.Add("@" + col, System.Data.SqlDbType.Decimal);
                p.Precision = decMeta.NumericPrecision;
                p.Scale = decMeta.NumericScale;
                p.Value = dec;
                return;
            }

            cmd.Parameters.AddWithValue("@" + col, value);
            return;
        }

        if (schema.Columns.TryGetValue(col, out var meta))
        {
            var sqlDbType = MapDataType(meta.DataType);
            var p = cmd.Parameters.Add("@" + col, sqlDbType);

            if (sqlDbType == System.Data.SqlDbType.VarBinary ||
                sqlDbType == System.Data.SqlDbType.NVarChar ||
                sqlDbType == System.Data.SqlDbType.VarChar)
            {
                p.Size = -1;
            }

            if (sqlDbType == System.Data.SqlDbType.Decimal && meta.NumericPrecision > 0)
            {
                p.Precision = meta.NumericPrecision;
                p.Scale = meta.NumericScale;
            }

            p.Value = DBNull.Value;
            return;
        }

        cmd.Parameters.AddWithValue("@" + col, DBNull.Value);
    }

    /// <summary>
    /// Both decimal and numeric count, because SQL Server treats them as the same type.
    /// </summary>
    private static bool IsDecimalDataType(string sqlDataType)
    {
        if (string.IsNullOrEmpty(sqlDataType))
            return false;

        return sqlDataType.Equals("decimal", StringComparison.OrdinalIgnoreCase)
               || sqlDataType.Equals("numeric", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Steps run in order: null, strings unchanged, DateTime clamp, enums to their integral value,
    /// simple types unchanged, and JSON text for other objects bound for text columns. For example,
    /// a List&lt;string&gt; with "a" and "b" bound for an nvarchar column becomes ["a","b"].
    /// Anything else is returned as is for AddWithValue.
    /// </summary>
    private static object? NormalizeValueForSql(string col, object? value, SqlTableSchema schema)
	{
	if (value == null) return null;
	if (value is string) return value;

	if (value is DateTime dt)
		{
		if (dt < new DateTime(1753, 1, 1))
			{
			return new DateTime(1753, 1, 1);
			}
			}

	var type = value.GetType();
	var nonNullableType = Nullable.GetUnderlyingType(type) ?? type;

	if (nonNullableType.IsEnum)
		{
		var underlyingType = Enum.GetUnderlyingType(nonNullableType);
		return Convert.ChangeType(value, underlyingType, CultureInfo.InvariantCulture);
		}

	// Simple, direkt passende SQL-Typen nicht anfassen.
	if (IsSimpleSqlValue(nonNullableType)) return value;

	if (schema.Columns.TryGetValue(col, out var meta) && IsTextType(meta.DataType))
		{
		return System.Text.Json.JsonSerializer.Serialize(value);
		}

	return value;
	}

	/// <summary>
	/// Types missing from this list, such as uint or char, reach the JSON branch of
	/// NormalizeValueForSql when the column is textual.
	/// </summary>
	private static bool IsSimpleSqlValue(Type type)
		=> type == typeof(bool) ||
			type == typeof(byte) ||
			type == typeof(short) ||
			type == typeof(int) ||
			type == typeof(long) ||
			type == typeof(float) ||
			type == typeof(double) ||
			type == typeof(decimal) ||
			type == typeof(Guid) ||
			type == typeof(DateTime) ||
			type == typeof(DateTimeOffset) ||
			type == typeof(TimeSpan) ||
			type == typeof(byte[]);

	/// <summary>
	/// This decides whether a complex value is serialized to JSON; any column type not listed keeps
	/// the raw object.
	/// </summary>
	private static bool IsTextType(string dataType)
		=> dataType.Equals("nvarchar", StringComparison.OrdinalIgnoreCase) ||
		   dataType.Equals("varchar", StringComparison.OrdinalIgnoreCase) ||
		   dataType.Equals("nchar", StringComparison.OrdinalIgnoreCase) ||
		   dataType.Equals("char", StringComparison.OrdinalIgnoreCase) ||
		   dataType.Equals("text", StringComparison.OrdinalIgnoreCase) ||
		   dataType.Equals("ntext", StringComparison.OrdinalIgnoreCase) ||
		   dataType.Equals("json", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Used only to type null parameters. Names without a case, such as nvarchar, nchar, text or
	/// xml, fall back to NVarChar; binary and image become VarBinary and then get Size -1.
	/// </summary>
	private static System.Data.SqlDbType MapDataType(string dataType)
		{
		return dataType.ToLowerInvariant() switch
			{
			"varbinary" or "binary" or "image" => System.Data.SqlDbType.VarBinary,
			"int" => System.Data.SqlDbType.Int,
			"bigint" => System.Data.SqlDbType.BigInt,
			"smallint" => System.Data.SqlDbType.SmallInt,
			"tinyint" => System.Data.SqlDbType.TinyInt,
			"bit" => System.Data.SqlDbType.Bit,
			"datetime2" => System.Data.SqlDbType.DateTime2,
			"datetime" or "smalldatetime" => System.Data.SqlDbType.DateTime,
			"date" => System.Data.SqlDbType.Date,
			"time" => System.Data.SqlDbType.Time,
			"decimal" or "numeric" => System.Data.SqlDbType.Decimal,
			"money" or "smallmoney" => System.Data.SqlDbType.Money,
			"float" => System.Data.SqlDbType.Float,
			"real" => System.Data.SqlDbType.Real,
			"uniqueidentifier" => System.Data.SqlDbType.UniqueIdentifier,
			"char" => System.Data.SqlDbType.Char,
			"varchar" => System.Data.SqlDbType.VarChar,
			_ => System.Data.SqlDbType.NVarChar
			};
		}
	}
