// Stand-in for the PostgREST server behind the Supabase client: runs each request as one transaction on the local
// PostgreSQL named by the environment variable BRIBERIO_PG (an Npgsql connection string), with the signed-in user as
// JWT user (request.jwt.claim.sub / request.jwt.claims with sub, role and email), and turns PostgreSQL errors into
// PostgREST error JSON.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;
using Supabase.Postgrest.Exceptions;

namespace Supabase.Postgrest
{
    internal static class Pg
    {
        public const string Umgebungsvariable = "BRIBERIO_PG";

        private static readonly Lazy<NpgsqlDataSource> Quelle = new(() =>
        {
            var verbindung = Environment.GetEnvironmentVariable(Umgebungsvariable);
            if (string.IsNullOrWhiteSpace(verbindung))
                throw new InvalidOperationException($"{Umgebungsvariable} ist nicht gesetzt (Npgsql-Verbindungszeichenfolge der lokalen PostgreSQL-Datenbank).");
            var builder = new NpgsqlDataSourceBuilder(verbindung);
            builder.ConnectionStringBuilder.Timezone = "UTC";
            builder.ConnectionStringBuilder.IncludeErrorDetail = true;
            return builder.Build();
        });

        public static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        public static string Fehler(string code, string message, string? details = null, string? hint = null)
            => JsonConvert.SerializeObject(new { code, details, hint, message });

        /// <summary>One request: a transaction carrying the user of the Authorization header as JWT user.</summary>
        public static async Task<TR> Ausfuehren<TR>(Func<Dictionary<string, string>>? kopfzeilen, Func<NpgsqlConnection, Task<TR>> arbeit, CancellationToken ct)
        {
            string sub = "", email = "";
            // The bearer token is accepted only if it is a GUID, which is then used directly as
            // the user id with no signature check, whereas PostgREST verifies a signed JWT.
            // Without a valid token, sub and email stay empty.
            if (kopfzeilen?.Invoke() is { } k && k.TryGetValue("Authorization", out var a) && a.StartsWith("Bearer ")
                && Guid.TryParse(a.Substring(7), out var benutzer))
            {
                sub = benutzer.ToString();
                email = k.GetValueOrDefault("X-Email") ?? "";
            }
            try
            {
                await using var con = await Quelle.Value.OpenConnectionAsync(ct).ConfigureAwait(false);
                await using var tx = await con.BeginTransactionAsync(ct).ConfigureAwait(false);
                // The role goes only into the claims JSON. Unlike PostgREST, which switches to the
                // JWT's role with a local SET ROLE, the work here runs under the connection's own
                // role.
                await Wert(con, "SELECT set_config('request.jwt.claim.sub', $1, true), set_config('request.jwt.claims', $2, true)",
                    sub, JsonConvert.SerializeObject(new { sub, role = "authenticated", email })).ConfigureAwait(false);
                var ergebnis = await arbeit(con).ConfigureAwait(false);
                await tx.CommitAsync(ct).ConfigureAwait(false);
                return ergebnis;
            }
            catch (PostgresException e)
            {
                throw new PostgrestException(Fehler(e.SqlState, e.MessageText, e.Detail, e.Hint));
            }
        }

        /// <summary>Runs SQL with positional parameters ($1, ...) sent untyped, and returns the first value as text.</summary>
        public static async Task<string?> Wert(NpgsqlConnection con, string sql, params object?[] werte)
        {
            await using var cmd = new NpgsqlCommand(sql, con);
            foreach (var w in werte)
                cmd.Parameters.Add(new NpgsqlParameter { Value = w ?? DBNull.Value, NpgsqlDbType = NpgsqlDbType.Unknown });
            var r = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            return r == null || r is DBNull ? null : r.ToString();
        }

        /// <summary>The table's column names; an unknown table gives PGRST205.</summary>
        public static async Task<HashSet<string>> Spalten(NpgsqlConnection con, string schema, string tabelle)
        {
            var liste = await Wert(con, "SELECT json_agg(attname) FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid " +
                "JOIN pg_namespace n ON n.oid = c.relnamespace WHERE n.nspname = $1 AND c.relname = $2 AND a.attnum > 0 AND NOT a.attisdropped",
                schema, tabelle).ConfigureAwait(false);
            if (liste == null)
                throw new PostgrestException(Fehler("PGRST205", $"Could not find the table '{schema}.{tabelle}' in the schema cache"));
            return JsonConvert.DeserializeObject<HashSet<string>>(liste)!;
        }

        /// <summary>
        /// Calls schema.name with the JSON keys as named arguments (converted to the declared types). The result is
        /// PostgREST-shaped: a JSON array for set-returning functions, the JSON value otherwise, "" for void.
        /// </summary>
        public static async Task<string?> Rpc(NpgsqlConnection con, string schema, string name, JObject argumente)
        {
            const string sql = "SELECT json_agg(json_build_object('set', p.proretset, 'leer', p.prorettype = 'void'::regtype, " +
                "'pflicht', p.pronargs - p.pronargdefaults, " +
                "'typen', array(SELECT format_type(t, null) FROM unnest(p.proargtypes::oid[]) WITH ORDINALITY u(t, i) ORDER BY i), " +
                "'namen', array(SELECT x.a FROM unnest(p.proargnames, coalesce(p.proargmodes, array_fill('i'::\"char\", array[coalesce(cardinality(p.proargnames), 0)]))) " +
                "WITH ORDINALITY x(a, m, i) WHERE x.m IN ('i', 'b', 'v') ORDER BY x.i))) " +
                "FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace WHERE n.nspname = $1 AND p.proname = $2";
            var schluessel = argumente.Properties().Select(p => p.Name).ToList();
            var kandidaten = JArray.Parse(await Wert(con, sql, schema, name).ConfigureAwait(false) ?? "[]");
            // The first overload whose argument names fit is taken, whereas PostgREST rejects
            // several fitting overloads as ambiguous (PGRST203).
            var f = kandidaten.FirstOrDefault(k =>
            {
                var namen = k["namen"]!.ToObject<string[]>()!;
                return schluessel.All(namen.Contains) && namen.Take((int)k["pflicht"]!).All(schluessel.Contains);
            });
            if (f == null)
                throw new PostgrestException(Fehler("PGRST202",
                    $"Could not find the function {schema}.{name}({string.Join(", ", schluessel)}) in the schema cache"));
            var fnamen = f["namen"]!.ToObject<List<string>>()!;
            var typen = f["typen"]!.ToObject<List<string>>()!;
            var von = schluessel.Count == 0 ? "" : "json_to_record($1::json) AS _a(" +
                string.Join(", ", schluessel.Select(s => Q(s) + " " + typen[fnamen.IndexOf(s)])) + "), ";
            var aufruf = $"{Q(schema)}.{Q(name)}({string.Join(", ", schluessel.Select(s => $"{Q(s)} := _a.{Q(s)}"))})";
            var befehl = (bool)f["leer"]! ? $"SELECT {aufruf}" + (von == "" ? "" : " FROM " + von.TrimEnd(',', ' '))
                : (bool)f["set"]! ? $"SELECT coalesce(json_agg(_r), '[]')::text FROM {von}{aufruf} _r"
                : $"SELECT to_json(_r)::text FROM {von}{aufruf} _r";
            var ergebnis = await Wert(con, befehl, schluessel.Count == 0 ? Array.Empty<object?>() : new object?[] { argumente.ToString(Formatting.None) })
                .ConfigureAwait(false);
            return (bool)f["leer"]! ? "" : ergebnis ?? "null";
        }
    }
}
