// Stand-in for the Supabase.Postgrest package: Table<T>, the query builder of a [Table] model. Filters, order, paging,
// Set and the terminal calls become parameterised SQL on that table (values sent as untyped text that PostgreSQL
// converts to the column type, as PostgREST does); rows come back as PostgREST JSON, read with the table's settings.
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace Supabase.Postgrest
{
    public class Table<T> : IPostgrestTable<T>, Core.Interfaces.IGettableHeaders where T : BaseModel, new()
    {
        private readonly JsonSerializerSettings _einstellungen;
        private readonly string _schema, _tabelle;
        private readonly List<string> _filter = new(), _ordnung = new();
        private readonly List<object?> _werte = new();
        private readonly Dictionary<string, object?> _setzen = new();
        private string _spalten = "*";
        private int? _limit, _offset;

        public Table(string baseUrl, JsonSerializerSettings serializerSettings, ClientOptions? options = null)
        {
            BaseUrl = baseUrl;
            _einstellungen = serializerSettings;
            _schema = (options ?? new ClientOptions()).Schema;
            _tabelle = typeof(T).GetCustomAttribute<TableAttribute>()?.Name ?? typeof(T).Name;
        }

        public string BaseUrl { get; }
        public Func<Dictionary<string, string>>? GetHeaders { get; set; }
        private string Ziel => $"{Pg.Q(_schema)}.{Pg.Q(_tabelle)}";

        // ---------- Builder ----------

        public IPostgrestTable<T> Where(Expression<Func<T, bool>> predicate) { _filter.Add(Bedingung(predicate.Body)); return this; }
        public IPostgrestTable<T> Filter<TCriterion>(string columnName, Operator op, TCriterion? criterion) { _filter.Add(Term(columnName, op, criterion)); return this; }
        public IPostgrestTable<T> Not<TCriterion>(string columnName, Operator op, TCriterion? criterion) { _filter.Add($"NOT ({Term(columnName, op, criterion)})"); return this; }

        public IPostgrestTable<T> Or(List<IPostgrestQueryFilter> filters)
        {
            _filter.Add("(" + string.Join(" OR ", filters.Select(f => Term(f.Property, f.Op, OrWert(f.Criterion)))) + ")");
            return this;
        }

        public IPostgrestTable<T> Order(Expression<Func<T, object>> keySelector, Ordering ordering, NullPosition nullPosition = NullPosition.First)
            => Order(Spalte(keySelector.Body), ordering, nullPosition);

        public IPostgrestTable<T> Order(string column, Ordering ordering, NullPosition nullPosition = NullPosition.First)
        {
            _ordnung.Add($"{Pg.Q(column)} {(ordering == Ordering.Descending ? "DESC" : "ASC")} NULLS {(nullPosition == NullPosition.Last ? "LAST" : "FIRST")}");
            return this;
        }

        /// <summary>
        /// Limit ignores foreignTableName here, so a limit meant for an embedded table limits the
        /// main rows instead. The library applies such a limit to that foreign table only.
        /// </summary>
        public IPostgrestTable<T> Limit(int limit, string? foreignTableName = null) { _limit = limit; return this; }
        public IPostgrestTable<T> Range(int from, int to) { _offset = from; _limit = to - from + 1; return this; }

        public IPostgrestTable<T> Select(string columnQuery)
        {
            var teile = columnQuery.Split(',').Select(s => s.Trim().Trim('"')).Where(s => s.Length > 0).ToList();
            // If the column list holds * anywhere, every column is read and the other entries are
            // dropped; otherwise each entry is quoted as a plain column name. So embedded
            // resources such as other(*) are never fetched here, unlike the library, which passes
            // the query on for PostgREST to embed them.
            _spalten = teile.Count == 0 || teile.Contains("*") ? "*" : string.Join(", ", teile.Select(Pg.Q));
            return this;
        }

        public IPostgrestTable<T> Set(Expression<Func<T, object>> keySelector, object? value) { _setzen[Spalte(keySelector.Body)] = value; return this; }

        // ---------- Terminal calls ----------

        public Task<ModeledResponse<T>> Get(CancellationToken cancellationToken = default)
        {
            var sql = $"SELECT {_spalten} FROM {Ziel}{WhereSql()}" + (_ordnung.Count > 0 ? " ORDER BY " + string.Join(", ", _ordnung) : "")
                + (_limit.HasValue ? $" LIMIT {_limit}" : "") + (_offset.HasValue ? $" OFFSET {_offset}" : "");
            return Antwort(con => Pg.Wert(con, AlsJson(sql), _werte.ToArray()), true, HttpStatusCode.OK, cancellationToken);
        }

        /// <summary>The row if exactly one matches, otherwise null.</summary>
        public async Task<T?> Single(CancellationToken cancellationToken = default)
        {
            var antwort = await Get(cancellationToken).ConfigureAwait(false);
            return antwort.Models.Count == 1 ? antwort.Models[0] : null;
        }

        /// <summary>
        /// The CountType is ignored, so every count is an exact count(*) over the filtered rows.
        /// The library instead asks PostgREST for the kind of count named.
        /// </summary>
        public async Task<int> Count(CountType type, CancellationToken cancellationToken = default)
            => int.Parse((await Pg.Ausfuehren(GetHeaders, con => Pg.Wert(con, $"SELECT count(*) FROM {Ziel}{WhereSql()}", _werte.ToArray()), cancellationToken)
                .ConfigureAwait(false))!, CultureInfo.InvariantCulture);

        public Task<ModeledResponse<T>> Insert(T model, QueryOptions? options = null, CancellationToken cancellationToken = default)
            => Insert(new List<T> { model }, options, cancellationToken);

        public Task<ModeledResponse<T>> Insert(ICollection<T> models, QueryOptions? options = null, CancellationToken cancellationToken = default)
            => Schreiben(models, false, options, cancellationToken);

        public Task<ModeledResponse<T>> Upsert(T model, QueryOptions? options = null, CancellationToken cancellationToken = default)
            => Upsert(new List<T> { model }, options, cancellationToken);

        public Task<ModeledResponse<T>> Upsert(ICollection<T> models, QueryOptions? options = null, CancellationToken cancellationToken = default)
            => Schreiben(models, true, options, cancellationToken);

        /// <summary>Writes the Set values to the filtered rows.</summary>
        public Task<ModeledResponse<T>> Update(QueryOptions? options = null, CancellationToken cancellationToken = default)
        {
            Zustand(false, true, false);
            return Aendern(JObject.Parse(JsonConvert.SerializeObject(_setzen, _einstellungen)), options, cancellationToken);
        }

        /// <summary>Writes the model to the row of its primary key (and the chain's filters).</summary>
        public Task<ModeledResponse<T>> Update(T model, QueryOptions? options = null, CancellationToken cancellationToken = default)
        {
            // Only the first [PrimaryKey] property becomes a filter, so with a composite key the
            // other key columns do not narrow the update. The library filters on every primary key
            // column of the model.
            var pk = typeof(T).GetProperties().FirstOrDefault(p => p.GetCustomAttribute<PrimaryKeyAttribute>() != null);
            if (pk != null)
                _filter.Add(Term(pk.GetCustomAttribute<PrimaryKeyAttribute>()!.ColumnName, Operator.Equals, pk.GetValue(model)));
            Zustand(false, true, false);
            return Aendern(JObject.Parse(JsonConvert.SerializeObject(model, _einstellungen)), options, cancellationToken);
        }

        public Task Delete(QueryOptions? options = null, CancellationToken cancellationToken = default)
            => Pg.Ausfuehren(GetHeaders, con => Pg.Wert(con, $"DELETE FROM {Ziel}{WhereSql()}", _werte.ToArray()), cancellationToken);

        // ---------- SQL ----------

        private void Zustand(bool insert, bool update, bool upsert)
            => (_einstellungen.ContractResolver as PostgrestContractResolver)?.SetState(insert, update, upsert);

        private async Task<ModeledResponse<T>> Antwort(Func<NpgsqlConnection, Task<string?>> arbeit, bool mitAntwort, HttpStatusCode status, CancellationToken ct)
        {
            var inhalt = await Pg.Ausfuehren(GetHeaders, arbeit, ct).ConfigureAwait(false);
            var antwort = new ModeledResponse<T> { ResponseMessage = new HttpResponseMessage(mitAntwort ? status : HttpStatusCode.NoContent) };
            if (mitAntwort)
            {
                antwort.Content = inhalt ?? "[]";
                antwort.Models = JsonConvert.DeserializeObject<List<T>>(antwort.Content, _einstellungen) ?? new List<T>();
            }
            return antwort;
        }

        /// <summary>Unknown keys in a request body give PGRST204, as PostgREST answers.</summary>
        private async Task Pruefen(NpgsqlConnection con, IEnumerable<string> schluessel)
        {
            var spalten = await Pg.Spalten(con, _schema, _tabelle).ConfigureAwait(false);
            var fremd = schluessel.FirstOrDefault(s => !spalten.Contains(s));
            if (fremd != null)
                throw new Exceptions.PostgrestException(Pg.Fehler("PGRST204", $"Could not find the '{fremd}' column of '{_tabelle}' in the schema cache"));
        }

        private Task<ModeledResponse<T>> Schreiben(ICollection<T> models, bool upsert, QueryOptions? options, CancellationToken ct)
        {
            Zustand(true, false, upsert);
            var zeilen = JArray.Parse(JsonConvert.SerializeObject(models, _einstellungen));
            var schluessel = zeilen.Children<JObject>().SelectMany(z => z.Properties().Select(p => p.Name)).Distinct().ToList();
            var liste = string.Join(", ", schluessel.Select(Pg.Q));
            var sql = schluessel.Count == 0 ? $"INSERT INTO {Ziel} DEFAULT VALUES"
                : $"INSERT INTO {Ziel} ({liste}) SELECT {liste} FROM json_populate_recordset(null::{Ziel}, $1::json)";
            if (upsert)
            {
                var konflikt = options?.OnConflict?.Split(',').Select(s => s.Trim()).ToList()
                    ?? typeof(T).GetProperties().Select(p => p.GetCustomAttribute<PrimaryKeyAttribute>()?.ColumnName).OfType<string>().ToList();
                var rest = schluessel.Except(konflikt).ToList();
                if (konflikt.Count > 0)
                    sql += $" ON CONFLICT ({string.Join(", ", konflikt.Select(Pg.Q))}) DO " + (rest.Count == 0 ? "NOTHING"
                        : "UPDATE SET " + string.Join(", ", rest.Select(s => $"{Pg.Q(s)} = EXCLUDED.{Pg.Q(s)}")));
            }
            return Antwort(async con =>
            {
                await Pruefen(con, schluessel).ConfigureAwait(false);
                return await Pg.Wert(con, AlsJson(sql + " RETURNING *"),
                    schluessel.Count == 0 ? Array.Empty<object?>() : new object?[] { zeilen.ToString(Formatting.None) }).ConfigureAwait(false);
            }, options?.Returning != QueryOptions.ReturnType.Minimal, HttpStatusCode.Created, ct);
        }

        private Task<ModeledResponse<T>> Aendern(JObject koerper, QueryOptions? options, CancellationToken ct)
        {
            var schluessel = koerper.Properties().Select(p => p.Name).ToList();
            var liste = string.Join(", ", schluessel.Select(Pg.Q));
            var n = _werte.Count + 1;
            var werte = _werte.Append(koerper.ToString(Formatting.None)).ToArray();
            var sql = $"UPDATE {Ziel} SET ({liste}) = (SELECT {liste} FROM json_populate_record(null::{Ziel}, ${n}::json)){WhereSql()} RETURNING *";
            return Antwort(async con =>
            {
                await Pruefen(con, schluessel).ConfigureAwait(false);
                return await Pg.Wert(con, AlsJson(sql), werte).ConfigureAwait(false);
            }, options?.Returning != QueryOptions.ReturnType.Minimal, HttpStatusCode.OK, ct);
        }

        /// <summary>The rows of a SELECT or of a writing statement with RETURNING, as a PostgREST JSON array.</summary>
        private static string AlsJson(string sql) => $"WITH _r AS ({sql}) SELECT coalesce(json_agg(_r), '[]')::text FROM _r";

        private string WhereSql() => _filter.Count == 0 ? "" : " WHERE " + string.Join(" AND ", _filter);

        private string Param(object? wert) { _werte.Add(wert); return "$" + _werte.Count; }

        /// <summary>One filter term; the value goes as text as in a PostgREST URL (null with eq/is means IS NULL).</summary>
        private string Term(string spalte, Operator op, object? wert)
        {
            var c = Pg.Q(spalte);
            if (op == Operator.In)
            {
                var teile = ((IEnumerable?)wert ?? Array.Empty<object>()).Cast<object?>().Select(w => Param(Text(w))).ToList();
                return teile.Count == 0 ? "false" : $"{c} IN ({string.Join(", ", teile)})";
            }
            var text = Text(wert);
            if (op == Operator.Is || text == null && op is Operator.Equals or Operator.NotEqual)
            {
                var art = (text ?? "null").ToLowerInvariant() switch { "true" => "TRUE", "false" => "FALSE", "unknown" => "UNKNOWN", _ => "NULL" };
                return $"{c} IS {(op == Operator.NotEqual ? "NOT " : "")}{art}";
            }
            return op switch
            {
                Operator.Like => $"{c} LIKE {Param(text!.Replace('*', '%'))}",
                Operator.ILike => $"{c} ILIKE {Param(text!.Replace('*', '%'))}",
                _ => $"{c} {op switch { Operator.Equals => "=", Operator.NotEqual => "<>", Operator.GreaterThan => ">", Operator.GreaterThanOrEqual => ">=", Operator.LessThan => "<", _ => "<=" }} {Param(text)}",
            };
        }

        /// <summary>A value inside or=(…): surrounding double quotes are dropped and backslash escapes undone.</summary>
        private static object? OrWert(object? wert)
            => wert is string s && s.Length >= 2 && s[0] == '"' && s[^1] == '"'
                ? System.Text.RegularExpressions.Regex.Replace(s[1..^1], @"\\(.)", "$1") : wert;

        private static string? Text(object? wert) => wert switch
        {
            null => null,
            string s => s,
            bool b => b ? "true" : "false",
            Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            DateTimeOffset o => o.ToString("o", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => wert.ToString(),
        };

        // ---------- Expression trees ----------

        /// <summary>Column of x => x.Prop (through conversions): its [Column]/[PrimaryKey] name, else the property name.</summary>
        private static string Spalte(Expression e)
        {
            while (e is UnaryExpression u) e = u.Operand;
            var m = (MemberExpression)e;
            return m.Member.GetCustomAttribute<ColumnAttribute>()?.ColumnName
                ?? m.Member.GetCustomAttribute<PrimaryKeyAttribute>()?.ColumnName ?? m.Member.Name;
        }

        private static bool AmParameter(Expression e)
        {
            while (e is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } u) e = u.Operand;
            return e is MemberExpression { Expression: ParameterExpression };
        }

        private string Bedingung(Expression e)
        {
            switch (e)
            {
                case BinaryExpression { NodeType: ExpressionType.AndAlso } b:
                    return $"({Bedingung(b.Left)} AND {Bedingung(b.Right)})";
                case BinaryExpression b:
                    var (links, rechts) = AmParameter(b.Left) ? (b.Left, b.Right) : (b.Right, b.Left);
                    // Only && and the six comparisons are read here; || and any other binary node
                    // throw NotSupportedException. The library's Where also turns || into an or
                    // filter.
                    var op = b.NodeType switch
                    {
                        ExpressionType.Equal => Operator.Equals, ExpressionType.NotEqual => Operator.NotEqual,
                        ExpressionType.GreaterThan => Operator.GreaterThan, ExpressionType.GreaterThanOrEqual => Operator.GreaterThanOrEqual,
                        ExpressionType.LessThan => Operator.LessThan, ExpressionType.LessThanOrEqual => Operator.LessThanOrEqual,
                        _ => throw new NotSupportedException($"Where: {b.NodeType}"),
                    };
                    if (links != b.Left) // value on the left: mirror the comparison
                        op = op switch { Operator.GreaterThan => Operator.LessThan, Operator.LessThan => Operator.GreaterThan,
                            Operator.GreaterThanOrEqual => Operator.LessThanOrEqual, Operator.LessThanOrEqual => Operator.GreaterThanOrEqual, _ => op };
                    return Term(Spalte(links), op, Auswerten(rechts));
                case UnaryExpression { NodeType: ExpressionType.Not } n:
                    return Term(Spalte(n.Operand), Operator.Equals, false);
                default:
                    return Term(Spalte(e), Operator.Equals, true);
            }
        }

        private static object? Auswerten(Expression e) => e switch
        {
            ConstantExpression c => c.Value,
            MemberExpression { Member: FieldInfo f } m => f.GetValue(m.Expression == null ? null : Auswerten(m.Expression)),
            MemberExpression { Member: PropertyInfo p } m => p.GetValue(m.Expression == null ? null : Auswerten(m.Expression)),
            _ => Expression.Lambda(e).Compile().DynamicInvoke(),
        };
    }
}
