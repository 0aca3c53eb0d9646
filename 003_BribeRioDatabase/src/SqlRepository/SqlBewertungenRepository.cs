/*
 * Stores and reads eBay feedback entries in SQL Server, scoped to a firm id and a user id that are
 * read from delegates on each call. Every public method first calls GetCtx, then opens its own
 * connection from the factory, which the using declaration disposes when the method ends. Inserts
 * and updates get their SQL and parameter binding from a command builder for the named table.
 * Reads map each row to an entry and restore its feedback detail from stored JSON.
 * UpsertBewertungAsync looks up a row by firm and feedback id on the same connection, then either
 * updates that row or inserts a new one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using eBaySvc;
using BribeRio.SharedModels.Web;

namespace BribeRio.Database.SqlRepository
{
    public sealed class SqlBewertungenRepository : IBewertungenRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Called on every operation rather than once in the constructor, so each call uses the
        /// firm and user current at that moment.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        private const string TblBewertungen = "EbayFeedbackEntries";
        private const string TblWebBewertungen = "WebEbayFeedbackEntries";

        /// <summary>
        /// One builder instance is shared by every insert and update this repository runs.
        /// </summary>
        private readonly SqlAutoCommandBuilder _builder = new SqlAutoCommandBuilder();

        public SqlBewertungenRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            var firma_id = _firmaIdProvider();
            var userId = _userIdProvider();
            // A null user id and Guid.Empty are both rejected, so no statement runs without a
            // user; the firm id is passed on without a check.
            if (userId == null || userId == Guid.Empty)
                throw new InvalidOperationException("Kein UserId im Local-Context gesetzt. Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");

            return new SqlAutoCommandBuilder.SqlRepoContext(firma_id, userId.Value);
        }

        public async Task<WebEbayFeedbackEntry> AddBewertungWebAsync(WebEbayFeedbackEntry webItem)
        {
            if (webItem == null) throw new ArgumentNullException(nameof(webItem));
            var ctx = GetCtx();

            // The firm and user are stamped onto the item before the insert plan binds its
            // parameters, so the stored row carries the caller's context; both user property
            // spellings are set.
            SqlModelMapper.TrySet(webItem, "firma_id", ctx.firma_id);
            SqlModelMapper.TrySet(webItem, "User_Id", ctx.UserId);
            SqlModelMapper.TrySet(webItem, "UserId", ctx.UserId);

            using var con = _connectionFactory();
            await con.OpenAsync();

            var plan = await _builder.BuildInsertAsync<WebEbayFeedbackEntry>(con, TblWebBewertungen, null);

            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, webItem, ctx);

            // The scalar result is taken as the new id; if it is null, Convert.ToInt32 yields 0,
            // and that 0 is what gets written back.
            var newIdObj = await cmd.ExecuteScalarAsync();
            SqlModelMapper.TrySet(webItem, "Id", Convert.ToInt32(newIdObj));
            SqlModelMapper.TrySet(webItem, "ID", Convert.ToInt32(newIdObj));
            return webItem;
        }

        public async Task<ObservableCollection<EbayFeedbackEntry>> GetBewertungenAsync()
        {
            var ctx = GetCtx();
            var list = new List<EbayFeedbackEntry>();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Only rows of the current firm are returned, with the highest Id first; rows are not
            // filtered by user.
            cmd.CommandText = @"
SELECT *
FROM dbo.[EbayFeedbackEntries]
WHERE firma_id = @firma_id
ORDER BY Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", ctx.firma_id);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var e = SqlModelMapper.Map<EbayFeedbackEntry>(r);
                var json = SqlModelMapper.GetString(e, "FeedbackDetailJson");
                // Blank JSON is not parsed, so FeedbackDetail keeps whatever value the mapper gave
                // it; the same holds when parsing fails.
                if (!string.IsNullOrWhiteSpace(json))
                {
                    try
                    {
                        var fb = System.Text.Json.JsonSerializer.Deserialize<FeedbackDetailType>(json);
                        SqlModelMapper.TrySet(e, "FeedbackDetail", fb);
                    }
                    catch { /* ignore parse errors */ }
                }
                list.Add(e);
            }

            return new ObservableCollection<EbayFeedbackEntry>(list);
        }

        public async Task UpsertBewertungAsync(FeedbackDetailType feedback)
        {
            if (feedback == null) throw new ArgumentNullException(nameof(feedback));
            var ctx = GetCtx();

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Runs on the already open connection, so the lookup and the following write share one
            // connection.
            var existing = await GetByFeedbackIdAsync(con, ctx.firma_id, feedback.FeedbackID);

            if (existing != null)
            {
                // Update
                SqlModelMapper.TrySet(existing, "FeedbackDetail", feedback);
                SqlModelMapper.TrySet(existing, "FeedbackDetailJson", System.Text.Json.JsonSerializer.Serialize(feedback));
                SqlModelMapper.TrySet(existing, "Aenderungsdatum", DateTime.Now);
                SqlModelMapper.TrySet(existing, "User_Id", ctx.UserId);
                SqlModelMapper.TrySet(existing, "firma_id", ctx.firma_id);

                // Reads Id first, then ID, and falls back to 0, so an entry with neither value is
                // stopped here instead of sending an update with no key.
                var id = Convert.ToInt32(SqlModelMapper.GetValue(existing, "Id") ?? SqlModelMapper.GetValue(existing, "ID") ?? 0);
                if (id <= 0) throw new InvalidOperationException("EbayFeedbackEntry hat keine Id/ID für Update.");

                // The update plan is built with id and firma_id as its key columns, and the row id
                // is passed to FillParams.
                var plan = await _builder.BuildUpdateAsync<EbayFeedbackEntry>(con, TblBewertungen, "id", "firma_id", null);

                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, existing, ctx, id);
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                // Insert
                var entry = new EbayFeedbackEntry();
                SqlModelMapper.TrySet(entry, "firma_id", ctx.firma_id);
                SqlModelMapper.TrySet(entry, "User_Id", ctx.UserId);
                SqlModelMapper.TrySet(entry, "UserId", ctx.UserId);

                SqlModelMapper.TrySet(entry, "FeedbackId", feedback.FeedbackID);
                SqlModelMapper.TrySet(entry, "FeedbackDetail", feedback);
                SqlModelMapper.TrySet(entry, "FeedbackDetailJson", System.Text.Json.JsonSerializer.Serialize(feedback));
                SqlModelMapper.TrySet(entry, "Erstelldatum", DateTime.Now);
                SqlModelMapper.TrySet(entry, "Aenderungsdatum", DateTime.Now);

                var plan = await _builder.BuildInsertAsync<EbayFeedbackEntry>(con, TblBewertungen, null);

                using var cmd = con.CreateCommand();
                cmd.CommandText = plan.Sql;
                plan.FillParams(cmd, entry, ctx);

                var newIdObj = await cmd.ExecuteScalarAsync();
                SqlModelMapper.TrySet(entry, "Id", Convert.ToInt32(newIdObj));
                SqlModelMapper.TrySet(entry, "ID", Convert.ToInt32(newIdObj));
            }
        }

        private static async Task<EbayFeedbackEntry?> GetByFeedbackIdAsync(SqlConnection con, int firma_id, string feedbackId)
        {
            // A blank feedback id never matches, so UpsertBewertungAsync takes the insert path for
            // it.
            if (string.IsNullOrWhiteSpace(feedbackId)) return null;

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT TOP 1 *
FROM dbo.[EbayFeedbackEntries]
WHERE firma_id=@firma_id AND FeedbackId=@fid
ORDER BY Id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", firma_id);
            cmd.Parameters.AddWithValue("@fid", feedbackId.Trim());

            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                return SqlModelMapper.Map<EbayFeedbackEntry>(r);
            }
            return null;
        }
    }
}
