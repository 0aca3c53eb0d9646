/*
 * Stores and reads links between a received email id and an object given by a type string and an
 * id, in a SQL Server table scoped by the firm id that the injected provider returns. Each public
 * method first calls GetCtx, which reads that firm id and insists on a non-empty user id. It then
 * opens its own connection from the factory, runs parameterized commands and disposes the
 * connection when done. AddLinkAsync looks for a row with the same four key values and inserts
 * only when none is found. The two queries map rows through ReadLink, newest first.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace BribeRio.Database.SqlRepository
{
    public sealed class SqlEmailObjektLinkRepository : IEmailObjektLinkRepository
    {
        /// <summary>
        /// Called once per operation, so each method gets a fresh connection that it opens and
        /// disposes itself.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read on every call rather than cached, so a change in the current firm applies to the
        /// next operation.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;
        private const string Tbl = "dbo.email_objekt_link";

        public SqlEmailObjektLinkRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// The firm id is passed on unchecked, so zero or negative values reach the WHERE clauses.
        /// A missing or Guid.Empty user id throws InvalidOperationException before any connection
        /// is opened, and this applies to reads and deletes too.
        /// </summary>
        private (int firmaId, Guid userId) GetCtx()
        {
            int firmaId = _firmaIdProvider();
            Guid? userId = _userIdProvider();
            if (!userId.HasValue || userId.Value == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt.");
            return (firmaId, userId.Value);
        }

        /// <summary>
        /// Rejects non-positive ids and a blank object type before touching the database. A blank
        /// or whitespace link type falls back to "manuell", and a null metaJson is stored as SQL
        /// NULL.
        /// </summary>
        public async Task AddLinkAsync(int emailReceivedId, string objektTyp, int objektId, string linkType = "manuell", string metaJson = null)
        {
            if (emailReceivedId <= 0) throw new ArgumentOutOfRangeException(nameof(emailReceivedId));
            if (string.IsNullOrWhiteSpace(objektTyp)) throw new ArgumentNullException(nameof(objektTyp));
            if (objektId <= 0) throw new ArgumentOutOfRangeException(nameof(objektId));
            if (string.IsNullOrWhiteSpace(linkType)) linkType = "manuell";

            var (firmaId, userId) = GetCtx();

            using (var con = _connectionFactory())
            {
                await con.OpenAsync();

                // The match uses firm, email, object type and object id only. Calling again with a
                // different linkType or metaJson therefore leaves the existing row as it is and
                // returns without error.
                using (var check = con.CreateCommand())
                {
                    check.CommandText = @"
SELECT TOP 1 1 FROM dbo.email_objekt_link
WHERE firma_id=@firma AND email_received_id=@eid AND objekt_typ=@typ AND objekt_id=@oid;";
                    check.Parameters.AddWithValue("@firma", firmaId);
                    check.Parameters.AddWithValue("@eid", emailReceivedId);
                    check.Parameters.AddWithValue("@typ", objektTyp);
                    check.Parameters.AddWithValue("@oid", objektId);

                    var exists = await check.ExecuteScalarAsync();
                    // ExecuteScalarAsync gives null when the SELECT finds no row and 1 when a
                    // matching link already exists.
                    if (exists != null) return;
                }

                using (var cmd = con.CreateCommand())
                {
                    // created_at comes from the server's UTC clock through SYSUTCDATETIME, not
                    // from the client.
                    cmd.CommandText = @"
INSERT INTO dbo.email_objekt_link
(firma_id, email_received_id, objekt_typ, objekt_id, link_type, created_at, created_by_user_id, meta_json)
VALUES
(@firma, @eid, @typ, @oid, @lt, SYSUTCDATETIME(), @user, @meta);";
                    cmd.Parameters.AddWithValue("@firma", firmaId);
                    cmd.Parameters.AddWithValue("@eid", emailReceivedId);
                    cmd.Parameters.AddWithValue("@typ", objektTyp);
                    cmd.Parameters.AddWithValue("@oid", objektId);
                    cmd.Parameters.AddWithValue("@lt", linkType);
                    cmd.Parameters.AddWithValue("@user", (object)userId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@meta", metaJson ?? (object)DBNull.Value);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Arguments are not validated here. The return value is the number of deleted rows, so 0
        /// means nothing matched in the current firm. GetCtx still requires a user id even though
        /// it is discarded.
        /// </summary>
        public async Task<int> RemoveLinkAsync(int emailReceivedId, string objektTyp, int objektId)
        {
            var (firmaId, _) = GetCtx();

            using (var con = _connectionFactory())
            {
                await con.OpenAsync();

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
DELETE FROM dbo.email_objekt_link
WHERE firma_id=@firma AND email_received_id=@eid AND objekt_typ=@typ AND objekt_id=@oid;";
                    cmd.Parameters.AddWithValue("@firma", firmaId);
                    cmd.Parameters.AddWithValue("@eid", emailReceivedId);
                    cmd.Parameters.AddWithValue("@typ", objektTyp);
                    cmd.Parameters.AddWithValue("@oid", objektId);
                    return await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// Returns an empty list, not null, when the email has no links in the current firm.
        /// </summary>
        public async Task<List<EmailObjektLink>> GetForEmailAsync(int emailReceivedId)
        {
            var (firmaId, _) = GetCtx();
            var list = new List<EmailObjektLink>();

            using (var con = _connectionFactory())
            {
                await con.OpenAsync();

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT id, firma_id, email_received_id, objekt_typ, objekt_id, link_type, created_at, created_by_user_id, meta_json
FROM dbo.email_objekt_link WHERE firma_id=@firma AND email_received_id=@eid ORDER BY created_at DESC;";
                    cmd.Parameters.AddWithValue("@firma", firmaId);
                    cmd.Parameters.AddWithValue("@eid", emailReceivedId);

                    // The reader is disposed before the connection that owns it.
                    using (var r = await cmd.ExecuteReaderAsync())
                    {
                        while (await r.ReadAsync())
                            list.Add(ReadLink(r));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Finds every email linked to one object within the current firm, newest first, and
        /// returns an empty list when none exist.
        /// </summary>
        public async Task<List<EmailObjektLink>> GetForObjektAsync(string objektTyp, int objektId)
        {
            var (firmaId, _) = GetCtx();
            var list = new List<EmailObjektLink>();

            using (var con = _connectionFactory())
            {
                await con.OpenAsync();

                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
SELECT id, firma_id, email_received_id, objekt_typ, objekt_id, link_type, created_at, created_by_user_id, meta_json
FROM dbo.email_objekt_link WHERE firma_id=@firma AND objekt_typ=@typ AND objekt_id=@oid ORDER BY created_at DESC;";
                    cmd.Parameters.AddWithValue("@firma", firmaId);
                    cmd.Parameters.AddWithValue("@typ", objektTyp);
                    cmd.Parameters.AddWithValue("@oid", objektId);

                    using (var r = await cmd.ExecuteReaderAsync())
                    {
                        while (await r.ReadAsync())
                            list.Add(ReadLink(r));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Reads columns by position, so it depends on the column order shared by both SELECT
        /// statements. NULL becomes 0 for ints, "" for strings and DateTime.MinValue for the date.
        /// Id, CreatedByUserId and MetaJson stay null instead. Convert.ToInt32 also accepts other
        /// numeric column types, such as a bigint id.
        /// </summary>
        private static EmailObjektLink ReadLink(SqlDataReader r)
        {
            return new EmailObjektLink
            {
                Id = r.IsDBNull(0) ? (int?)null : Convert.ToInt32(r.GetValue(0)),
                FirmaId = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                EmailReceivedId = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
                ObjektTyp = r.IsDBNull(3) ? "" : Convert.ToString(r.GetValue(3)) ?? "",
                ObjektId = r.IsDBNull(4) ? 0 : Convert.ToInt32(r.GetValue(4)),
                LinkType = r.IsDBNull(5) ? "" : Convert.ToString(r.GetValue(5)) ?? "",
                CreatedAt = r.IsDBNull(6) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(6)),
                CreatedByUserId = r.IsDBNull(7) ? (Guid?)null : r.GetGuid(7),
                MetaJson = r.IsDBNull(8) ? null : Convert.ToString(r.GetValue(8))
            };
        }
    }
}
