/*
 * Stores and reads company roles in the dbo.FirmaRole table through ADO.NET, scoping every query
 * to a company id. The parameterless methods get that id and a user id from injected provider
 * delegates through GetCtx, while the overloads taking firma_id use the caller's value and need no
 * user id. Inserts and updates use statement plans from SqlAutoCommandBuilder, filled from the
 * role and the context. Each row is mapped by MapFirmaRole, which turns the JSON permission column
 * into a dictionary; writes turn that dictionary back into JSON first.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using static BribeRio.Database.SqlAutoCommandBuilder;

namespace BribeRio.Database.SqlRepository
{
    public class SqlFirmaRoleRepository : IFirmaRoleRepository
    {
        /// <summary>
        /// Called once per operation, so each method opens its own connection and disposes it when
        /// the method returns.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Invoked on every GetCtx call, so the company id is read fresh for each operation rather
        /// than fixed at construction.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        /// <summary>
        /// One builder instance is shared by every insert and update this repository issues.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        public SqlFirmaRoleRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Throws when the user id is null or Guid.Empty, before any connection is opened, so
        /// context-based calls fail without touching the database.
        /// </summary>
        private SqlRepoContext GetCtx()
        {
            int firmaId = _firmaIdProvider();
            var uid = _userIdProvider();
            if (!uid.HasValue || uid.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");

            return new SqlRepoContext(firmaId, uid.Value);
        }

        public async Task<List<FirmaRole>> GetRolesAsync()
        {
            var ctx = GetCtx();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.FirmaRole
WHERE firma_id = @firma_id
ORDER BY Name;";
            // The company filter keeps roles of other companies out of the list, and rows come
            // sorted by Name.
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            var list = new List<FirmaRole>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var role = MapFirmaRole(r);
                list.Add(role);
            }

            return list;
        }

        public async Task<FirmaRole?> GetRoleById(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.FirmaRole
WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            // Filtering on firma_id as well as Id means an id belonging to another company yields
            // null, not that company's role.
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return MapFirmaRole(r);

            return null;
        }

        public async Task<FirmaRole?> GetRoleByNameAsync(string name)
        {
            // Null, empty or whitespace-only names return null without reading the context or
            // opening a connection.
            if (string.IsNullOrWhiteSpace(name))
                return null;

            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.FirmaRole
WHERE firma_id = @firma_id AND Name = @name;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);
            cmd.Parameters.AddWithValue("@name", name);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return MapFirmaRole(r);

            return null;
        }

 

        public async Task<FirmaRole> AddRoleAsync(FirmaRole role)
        {
            if (role == null) throw new ArgumentNullException(nameof(role));

            var ctx = GetCtx();
            // Any FirmaId the caller set is replaced by the context's company id, so the row is
            // written for the current company.
            role.FirmaId = ctx.firma_id;
            // Must run before FillParams so the stored JSON matches the Permissions dictionary;
            // when Permissions is null, the existing JSON is kept.
            role.PermissionsJson = SerializePermissions(role.Permissions, role.PermissionsJson);

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<FirmaRole>(con, "FirmaRole");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, role, ctx);

            var scalar = await cmd.ExecuteScalarAsync();
            // Id is set only when the insert returns a scalar whose text parses as a long;
            // otherwise the role's Id is left as it was.
            if (scalar != null && long.TryParse(scalar.ToString(), out var id))
                role.Id = id;

            return role;
        }

        public async Task<FirmaRole> UpdateRoleAsync(FirmaRole role)
        {
            if (role == null)
                throw new ArgumentNullException(nameof(role));

            var ctx = GetCtx();
            role.FirmaId = ctx.firma_id;
            role.PermissionsJson = SerializePermissions(role.Permissions, role.PermissionsJson);

            using var con = _connectionFactory();
            await con.OpenAsync();

            // The last two arguments name the id and firma_id columns, which the update plan uses
            // with the role id passed to FillParams.
            var plan = await _builder.BuildUpdateAsync<FirmaRole>(con, "FirmaRole", "id", "firma_id");

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;

            // The role's long Id is narrowed to int here.
            plan.FillParams(cmd, role, ctx, Convert.ToInt32(role.Id));

            // The affected row count is ignored, so a role missing for this company still comes
            // back unchanged and without an error.
            await cmd.ExecuteNonQueryAsync();
            return role;
        }

        public async Task<bool> DeleteRoleAsync(int id)
        {
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.FirmaRole
WHERE Id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            var rows = await cmd.ExecuteNonQueryAsync();
            // Returns false when no row matched, including when the id belongs to another company.
            return rows > 0;
        }



        /// <summary>
        /// Expects every column named below in the result set; Id and firma_id are read as 64-bit
        /// integers, and nullable columns become null, except permissions_json.
        /// </summary>
        private static FirmaRole MapFirmaRole(SqlDataReader r)
        {
            var role = new FirmaRole
            {
                Id = r.GetInt64(r.GetOrdinal("Id")),

                FirmaId = r.GetInt64(r.GetOrdinal("firma_id")),

                Name = r.IsDBNull(r.GetOrdinal("Name")) ? null : r.GetString(r.GetOrdinal("Name")),
                Description = r.IsDBNull(r.GetOrdinal("Description")) ? null : r.GetString(r.GetOrdinal("Description")),

                // ✅ Spaltenname muss zu deiner DB passen: is_system (nicht IsSystem)
                IsSystem = r.IsDBNull(r.GetOrdinal("is_system")) ? (bool?)null : r.GetBoolean(r.GetOrdinal("is_system")),

                CreatedAt = r.IsDBNull(r.GetOrdinal("created_at")) ? (DateTime?)null : r.GetDateTime(r.GetOrdinal("created_at")),

                // ✅ JSON-Spalte kommt aus der DB
                PermissionsJson = r.IsDBNull(r.GetOrdinal("permissions_json"))
                    ? "{}"
                    : r.GetString(r.GetOrdinal("permissions_json")),
            };

            // Permissions is always rebuilt from PermissionsJson, so a stored null column ends up
            // as "{}" and an empty dictionary.
            role.Permissions = DeserializePermissions(role.PermissionsJson);
            return role;
        }

        private static readonly System.Text.Json.JsonSerializerOptions JsonOpts =
        new System.Text.Json.JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Null, blank, malformed or non-boolean JSON all give an empty dictionary rather than an
        /// exception. Keys compare ordinally, so "Read" and "read" are different permissions.
        /// </summary>
        private static Dictionary<string, bool> DeserializePermissions(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new Dictionary<string, bool>(StringComparer.Ordinal);

            try
            {
                var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, bool>>(json, JsonOpts);
                // Copying into a new dictionary applies the ordinal comparer whatever the
                // deserializer built.
                return dict != null ? new Dictionary<string, bool>(dict, StringComparer.Ordinal)
                                    : new Dictionary<string, bool>(StringComparer.Ordinal);
            }
            catch
            {
                return new Dictionary<string, bool>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// For example, null perms with existing JSON {"edit":true} return that JSON unchanged;
        /// null perms with no JSON give "{}"; a dictionary {edit: true} gives {"edit":true}.
        /// </summary>
        private static string SerializePermissions(Dictionary<string, bool>? perms, string? fallbackExistingJson)
        {
            if (perms == null)
            {
                // Wenn Permissions nicht gesetzt sind, aber JSON schon vorhanden ist -> nicht überschreiben.
                if (!string.IsNullOrWhiteSpace(fallbackExistingJson))
                    return fallbackExistingJson!;
                return "{}";
            }

            try
            {
                return System.Text.Json.JsonSerializer.Serialize(perms);
            }
            catch
            {
                // If serialization fails, the existing JSON is kept when present, otherwise "{}".
                return string.IsNullOrWhiteSpace(fallbackExistingJson) ? "{}" : fallbackExistingJson!;
            }
        }

        /// <summary>
        /// Takes the company id from the caller rather than the providers, so no user id is needed;
        /// the role id is passed as a long.
        /// </summary>
        public async Task<FirmaRole?> GetRoleByIdAsync(int firma_id, long roleId)
        {


            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.FirmaRole
WHERE Id = @roleId AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@roleId", roleId);
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return MapFirmaRole(r);

            return null;
        }

        /// <summary>
        /// Same query and ordering as the parameterless GetRolesAsync, but for the company id
        /// supplied by the caller.
        /// </summary>
        public async Task<List<FirmaRole>> GetRolesAsync(int firma_id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT *
FROM dbo.FirmaRole
WHERE firma_id = @firma_id
ORDER BY Name;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            var list = new List<FirmaRole>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var role = MapFirmaRole(r);
                list.Add(role);
            }

            return list;
        }

        /// <summary>
        /// Unlike the context-based delete, this reports nothing: a missing row or another
        /// company's id completes silently.
        /// </summary>
        public async Task DeleteRoleAsync(int firma_id, long roleId)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.FirmaRole
WHERE Id = @roleId AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@roleId", roleId);
            cmd.Parameters.AddWithValue("@firma_id", firma_id);

            await cmd.ExecuteNonQueryAsync();
        }



    }
}
